/*
 * Turns an aggregate into the snapshot that is pushed out. Each aggregated item becomes a row with
 * three derived remainders, and the rows are sorted by fixed category order, then remaining
 * quantity. Seven view definitions are attached. A summary holds the aggregate's counts plus a row
 * count per view, computed with the same Match rule a consumer would use to filter rows.
 */
using System.Globalization;
using DorriTix.Core.Models;
using DorriTix.Core.Push;

namespace DorriTix.Core.Reconcile;

/// <summary>
/// 受管快照构建。把「表①-⑦ 的视图定义 + 聚合后的全量行 + 派生统计」
/// 打成 snapshot 对象：
///   rows   = agg.AllView 的全部行，每行派生 rest/restMain/restWithTransit，
///            按品类序、剩余量降序、品名排序
///   categories = [床架,床垫,床头柜,沙发,几类,餐桌椅,单椅,其他]
///   summary 含总行数、孤儿数、补货数、无进价数、品类行数与各视图行数
/// </summary>
public static class ReconcileSnapshotBuilder
{
    public static ReconcileSnapshot Build(ReconcileAggregate agg, string operatorName)
    {
        // Only the aggregate itself is checked. Its null warehouse lists, category counts and a
        // null operator name fall back to empty values below.
        if (agg == null) throw new ArgumentNullException(nameof(agg));
        var snap = new ReconcileSnapshot
        {
            Board = ReconcilePushStore.BoardKey,
            BoardName = ReconcilePushStore.BoardName,
            GeneratedAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
            Operator = operatorName ?? "",
            CategoryOrder = StockReconcileEngine.CategoryOrder.ToList(),
            MainWarehouses = agg.MainWarehouses ?? new List<string>(),
            StoreWarehouses = agg.StoreWarehouses ?? new List<string>(),
            MainDistinct = agg.MainDistinct,
        };

        // ---------- 行 + 派生 ----------
        var rows = new List<ReconcilePushRow>(agg.AllView.Count);
        foreach (var it in agg.AllView)
        {
            // When the aggregate does not keep main-warehouse quantity separately, main quantity
            // equals total quantity, so views t3/t4 count the same rows as t1/t2.
            var qm = agg.MainDistinct ? it.MainQty : it.Qty;
            var row = new ReconcilePushRow
            {
                Category = it.Category ?? "",
                Code = it.Code ?? "",
                Product = it.Product ?? "",
                Model = it.Model ?? "",
                AuxAttr = it.AuxAttr ?? "",
                Qty = it.Qty,
                QtyMain = qm,
                Sale = it.SaleQty,
                Price = it.Price,
                Orphan = it.IsOrphan,
                // 采购在途
                OnWay = it.InTransitQty,
            };
            // Example: Qty 10, Sale 12 gives Rest −2, a row that only t5 (lt0) and t6 (all) count.
            row.Rest = row.Qty - row.Sale;
            row.RestMain = row.QtyMain - row.Sale;
            // 预计剩余（含采购在途）：qty + onway − sale
            row.RestWithTransit = row.Qty + row.OnWay - row.Sale;
            rows.Add(row);
        }
        // Rows sort by category index, then by Rest (not RestMain) descending, with ties broken by
        // ordinal product name. Rows with the same category, Rest and name keep their input order.
        rows = rows
            .OrderBy(x => CatIndex(x.Category))
            .ThenByDescending(x => x.Rest)
            .ThenBy(x => x.Product, StringComparer.Ordinal)
            .ToList();
        snap.Rows = rows;

        // ---------- 视图 ----------
        var colsWithPrice = new List<string> { "product", "model", "auxAttr", "rest", "price" };
        var colsNoPrice = new List<string> { "product", "model", "auxAttr", "rest" };
        snap.Views = new List<ReconcilePushView>
        {
            new ReconcilePushView
            {
                Key = "t1", Name = "主仓+店面仓", Short = "①",
                Desc = "A 区主仓 + B 区店面仓合计；按 7 大品类分组，只列剩余量 > 0 的商品，含进价。",
                Scope = "all", RestSign = "gt0", IncludeOther = false, Columns = colsWithPrice,
            },
            new ReconcilePushView
            {
                Key = "t2", Name = "主仓+店面仓（不含进价）", Short = "②",
                Desc = "同表 ①，去掉进价列 —— 给不该看成本的岗位用。",
                Scope = "all", RestSign = "gt0", IncludeOther = false, Columns = colsNoPrice,
            },
            new ReconcilePushView
            {
                Key = "t3", Name = "仅主仓", Short = "③",
                Desc = "只算 A 区主厂区仓的库存（不含店面仓），剩余量 > 0，含进价。",
                Scope = "main", RestSign = "gt0", IncludeOther = false, Columns = colsWithPrice,
            },
            new ReconcilePushView
            {
                Key = "t4", Name = "仅主仓（不含进价）", Short = "④",
                Desc = "同表 ③，去掉进价列。",
                Scope = "main", RestSign = "gt0", IncludeOther = false, Columns = colsNoPrice,
            },
            new ReconcilePushView
            {
                Key = "t5", Name = "补货说明", Short = "⑤",
                Desc = "全部负库存（库存不够发货的），按品类排序，末列是建议补货量。",
                Scope = "all", RestSign = "lt0", IncludeOther = true,
                Columns = new List<string> { "category", "code", "product", "model", "auxAttr", "qty", "sale", "rest", "restock" },
            },
            new ReconcilePushView
            {
                Key = "t6", Name = "全部产品对比明细", Short = "⑥",
                Desc = "全部商品（含库存为 0 的孤儿行）的库存量 / 销量 / 剩余量 / 进价；末两列是采购在途与预计剩余。",
                Scope = "all", RestSign = "all", IncludeOther = true,
                Columns = new List<string> { "category", "code", "product", "model", "auxAttr", "qty", "sale", "rest", "price", "onway", "restWithTransit" },
            },
            new ReconcilePushView
            {
                // 表⑦ 预计剩余（含采购在途）：restWithTransit = qty + onway − sale > 0 的商品，不含进价。
                Key = "t7", Name = "预计剩余（含采购在途）", Short = "⑦",
                Desc = "现货 + 采购在途 − 待发量；只列预计剩余 > 0 的商品，不含进价。在途是 ERP 已确认的采购在途量，不含未下采购单的需求。",
                Scope = "all", RestSign = "gt0", RestField = "restWithTransit", IncludeOther = false,
                Columns = new List<string> { "product", "model", "auxAttr", "qty", "onway", "sale", "restWithTransit" },
            },
        };

        // ---------- 派生统计 ----------
        var sm = new ReconcilePushSummary
        {
            TotalItems = rows.Count,
            OrphanCount = agg.OrphanCount,
            RestockCount = agg.RestockCount,
            RestockQty = agg.RestockQty,
            NoPriceCount = agg.NoPriceCount,
            CategoryCounts = agg.CategoryCounts ?? new Dictionary<string, int>(),
        };
        // Counts are taken from the final sorted rows, one per view key. A repeated key would keep
        // only the last count.
        foreach (var v in snap.Views)
            sm.ViewCounts[v.Key] = CountFor(rows, v);
        snap.Summary = sm;
        return snap;
    }

    private static int CatIndex(string cat)
    {
        var s = Array.IndexOf(StockReconcileEngine.CategoryOrder, cat ?? "");
        // Unknown or null categories get index 8, after 其他 at index 7, so they sort to the very
        // end.
        return s >= 0 ? s : StockReconcileEngine.CategoryOrder.Length;
    }

    /// <summary>某视图的行数：
    /// Scope=main → restMain、否则 rest（RestField=restWithTransit 时用预计剩余）；
    /// RestSign=gt0 → X>0、lt0 → X&lt;0、all → 不筛；
    /// IncludeOther=false 排除「其他」。</summary>
    private static int CountFor(List<ReconcilePushRow> rows, ReconcilePushView v)
        => rows.Count(x => Match(x, v));

    /// <summary>
    /// Checks run in this order: 其他 exclusion, then choice of column, then sign test.
    /// RestField=restWithTransit wins over Scope. Otherwise Scope main uses RestMain and any other
    /// scope uses Rest. A RestSign other than gt0 or lt0 lets every row through.
    /// </summary>
    public static bool Match(ReconcilePushRow r, ReconcilePushView v)
    {
        if (r == null || v == null) return false;
        // 其他 rows, including those moved out of 单椅, are kept only by views with IncludeOther true
        // (t5, t6).
        if (!v.IncludeOther && r.Category == "其他") return false;
        // 筛选列：默认 Scope 决定（main→剩余量 主仓口径 / all→剩余量）；
        // RestField=restWithTransit 时覆盖为预计剩余（含在途）。
        var x = v.RestField == "restWithTransit" ? r.RestWithTransit
            : v.Scope == "main" ? r.RestMain : r.Rest;
        if (v.RestSign == "gt0") return x > 0;
        if (v.RestSign == "lt0") return x < 0;
        return true;
    }
}
