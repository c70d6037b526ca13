/*
 * Turns fetched stock rows and sales rows into one reconciled list keyed by code and auxiliary
 * attribute, then writes six xlsx workbooks from it. Run calls Aggregate, which works purely in
 * memory, copies its totals into the output result and hands the AllView, MainView and Restock
 * lists to the three writers. Aggregate merges stock per key within the selected warehouses and
 * adds sales totals. It creates orphan entries for sales that have no stock, fills prices through
 * ResolvePrice and assigns categories through Classify. It runs the chair-scope correction and the
 * exclusion filter before any counts or views are taken. BuildStockView is a separate static path
 * that only groups stock per key and warehouse.
 */
using System.Globalization;
using DorriTix.Core.Export;
using DorriTix.Core.Models;

namespace DorriTix.Core.Reconcile;

/// <summary>
/// 库存对账引擎 —— C# port of scripts/stock_reconcile.py + scripts/reconciled_workbooks_to_xlsx.py。
///
/// 数据流：库存明细（聚合 qty、仓位归区）+ 销售出库（聚合销量）→ 按 编码×辅助属性 对齐
/// → 补进价（库存表 → 价目表料号 → 价目表品名）→ 品类取不到时按 品名/规格型号/辅助属性 关键词二次分类
/// → 剔除不入账单品 → 导出 6 张表（模板列宽按品类复刻）。
///
/// Run/Aggregate 纯内存不发请求 —— 方便拿假数据单测。
/// </summary>
public class StockReconcileEngine
{
    /// <summary>品类固定顺序 = 模板工作表顺序。</summary>
    public static readonly string[] CategoryOrder =
    { "床架", "床垫", "床头柜", "沙发", "几类", "餐桌椅", "单椅", "其他" };

    // ================================================================ 品类分类

    /// <summary>
    /// 归品类：带品类拿品类；否则在 品名→规格型号→辅助属性 中自动识别关键字。
    /// 顺序敏感：关键词按固定顺序逐条匹配。
    /// </summary>
    public static string Classify(string? category, string? name, string? spec, string? auxAttr)
    {
        if (!string.IsNullOrWhiteSpace(category))
        {
            // The category field goes through the same keyword matcher as the other fields, so
            // "床架类别" resolves to 床架, while a category that matches nothing does not stop the
            // search.
            var cat = ByKeyword(category);
            if (cat != "其他") return cat;
        }
        // Fields are tried in the order name, spec, auxiliary attribute, and the first hit other
        // than 其他 wins; for example, category "家具" with name "三人位布艺沙发" falls through the category
        // and returns 沙发 from the name.
        foreach (var f in new[] { name, spec, auxAttr })
        {
            if (string.IsNullOrWhiteSpace(f)) continue;
            var cat = ByKeyword(f);
            if (cat != "其他") return cat;
        }
        return "其他";
    }

    /// <summary>
    /// Returns a member of CategoryOrder; the checks run top to bottom and the first match wins, so
    /// the order of the if lines is itself the rule set.
    /// </summary>
    private static string ByKeyword(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "其他";
        // Trimming matters only for the exact-name check below; the Contains checks match with or
        // without surrounding spaces.
        s = s.Trim();
        // 完整品类名直接命中（品类字段常直接就是"床架"/"床垫"...）
        foreach (var c in CategoryOrder)
            if (string.Equals(s, c, StringComparison.OrdinalIgnoreCase)) return c;

        // 含"床架类别"的字段直接判床架
        if (s.Contains("床架类别")) return "床架";

        // 床垫 is tested before 床架, so a text naming both, such as "床架配床垫", is classed as 床垫.
        if (s.Contains("床垫") || s.Contains("薄垫")) return "床垫";
        if (s.Contains("床架")) return "床架";
        if (s.Contains("床头柜")) return "床头柜";
        if (s.Contains("沙发")) return "沙发";
        // These seat-position words come before the 脚踏 check on the stool line, so "脚踏位" is
        // classed as 沙发 and only a bare "脚踏" reaches 单椅.
        if (s.Contains("人位") || s.Contains("转角") || s.Contains("中位") || s.Contains("贵妃位") || s.Contains("脚踏位"))
            return "沙发";
        if (s.Contains("茶几") || s.Contains("边几") || s.Contains("角几")) return "几类";
        // Dining words are tested before the generic 椅 line, so "餐椅" lands in 餐桌椅 rather than 单椅.
        if (s.Contains("餐椅") || s.Contains("餐台") || s.Contains("餐桌")) return "餐桌椅";
        if (s.Contains("脚踏") || s.Contains("圆墩") || s.Contains("方墩") || s.Contains("床尾凳")
            || s.Contains("圆凳") || s.Contains("脚凳") || s.Contains("凳子")) return "单椅";
        // Catch-all for seating: any text with 椅, 休闲 or 按摩 that survived the earlier checks
        // becomes 单椅.
        if (s.Contains("椅") || s.Contains("休闲") || s.Contains("按摩")) return "单椅";
        return "其他";
    }

    // ================================================================ 主流程

    /// <summary>对账 + 导出 6 张表。可取消、可报进度。</summary>
    public ReconcileOutputResult Run(ReconcileFetchResult fetch,
        IList<string> mainWarehouses, IList<string> storeWarehouses,
        string outputDir, Action<string>? progress, CancellationToken ct = default)
    {
        // Timing covers both aggregation and file writing; the rounded seconds go into the result
        // and into the final progress line.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new ReconcileOutputResult { OutputDir = outputDir };

        // Aggregate checks the token inside its loops, so a cancelled run throws before any
        // workbook is written.
        var agg = Aggregate(fetch, mainWarehouses, storeWarehouses, progress, ct);
        result.Aggregate = agg;
        result.TotalItems = agg.TotalItems;
        result.OrphanCount = agg.OrphanCount;
        result.NoPriceCount = agg.NoPriceCount;
        result.RestockCount = agg.RestockCount;
        result.RestockQty = agg.RestockQty;
        result.ExcludedCount = agg.ExcludedCount;
        result.ExcludedByRule = agg.ExcludedByRule;
        result.ReclassifiedCount = agg.ReclassifiedCount;
        result.CategoryCounts = agg.CategoryCounts;

        // —— 写 6 张表
        if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
        progress?.Invoke("写出 6 张表…");
        // 文件名带当天日期
        var stamp = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The stamp comes from local time, so runs on the same day produce the same four names,
        // and files 5 and 6 carry no date at all.
        var allNoAuxName = $"1.库存明细{stamp}(含店面).xlsx";
        var allNoAuxPriceless = $"2.库存明细{stamp}(含店面)不带价.xlsx";
        var mainNoAuxName = $"3.库存明细{stamp}(不含店面).xlsx";
        var mainNoAuxPriceless = $"4.库存明细{stamp}(不含店面)不带价.xlsx";

        // Files 1 and 2 use the all-warehouse view and files 3 and 4 the main view; withPrice
        // false drops the 进价 column, and allView picks the width table and the 几类 attribute rule.
        result.Files.Add(WriteCategoryTable(
            Path.Combine(outputDir, allNoAuxName), agg.AllView, true, "主仓+店面仓", allView: true));
        result.Files.Add(WriteCategoryTable(
            Path.Combine(outputDir, allNoAuxPriceless), agg.AllView, false, "主仓+店面仓（不含进价）", allView: true));
        result.Files.Add(WriteCategoryTable(
            Path.Combine(outputDir, mainNoAuxName), agg.MainView, true, "主仓", allView: false));
        result.Files.Add(WriteCategoryTable(
            Path.Combine(outputDir, mainNoAuxPriceless), agg.MainView, false, "主仓（不含进价）", allView: false));
        // The restock and full-detail workbooks are built from AllView only, so the main-warehouse
        // split never changes them.
        result.Files.Add(WriteRestock(Path.Combine(outputDir, "5.主仓+店面仓-补货说明.xlsx"), agg.Restock));
        result.Files.Add(WriteFullDetail(Path.Combine(outputDir, "6.主仓+店面仓-全部产品对比明细.xlsx"), agg.AllView));

        result.ElapsedSeconds = Math.Round(sw.Elapsed.TotalSeconds, 2);
        // Restock lines are reported as 负库存, and the sum of their shortfalls as the suggested
        // quantity.
        progress?.Invoke(string.Format(CultureInfo.InvariantCulture,
            "完成：{0:N0} 个商品条，负库存 {1:N0} 条（建议补 {2:N0} 件），无进价 {3:N0} 条 · 用时 {4:0.0}s",
            result.TotalItems, result.RestockCount, result.RestockQty, result.NoPriceCount, result.ElapsedSeconds));
        return result;
    }

    /// <summary>对账（纯内存）：聚合库存与销量、补价、归品类、剔除，产出两张视图与补货清单。</summary>
    public ReconcileAggregate Aggregate(ReconcileFetchResult fetch,
        IList<string> mainWarehouses, IList<string> storeWarehouses,
        Action<string>? progress, CancellationToken ct = default)
    {
        // fetch must be non-null; the two warehouse lists may be null and are then treated as
        // empty.
        if (fetch is null) throw new ArgumentNullException(nameof(fetch));
        var result = new ReconcileAggregate();

        // —— A 区仓/B 区仓：直接来自用户在页面选的库存地（mainWarehouses = A 组，storeWarehouses = B 组）。
        // —— 兜底：两个仓都没勾时退回"计总库存"（避免因为漏勾导致导出空表）
        var mainSet = new HashSet<string>(mainWarehouses ?? new List<string>(), StringComparer.Ordinal);
        var storeSet = new HashSet<string>(storeWarehouses ?? new List<string>(), StringComparer.Ordinal);
        // With both lists empty there is no filter: every stock row counts, but MainQty and
        // StoreQty stay zero because no warehouse is in either set.
        var hasFilter = (mainSet.Count + storeSet.Count) > 0;
        // A 区仓未指定时不算"拆分对比"（双视图同值）
        bool mainDistinct = hasFilter && (mainSet.Count > 0);
        // When only store warehouses are chosen, mainDistinct is false, so MainView repeats the
        // AllView quantities, which then cover only the store warehouses.
        result.MainDistinct = mainDistinct;
        // Sorted copies give stable warehouse lists regardless of the order the caller passed.
        result.MainWarehouses = mainSet.OrderBy(x => x, StringComparer.Ordinal).ToList();
        result.StoreWarehouses = storeSet.OrderBy(x => x, StringComparer.Ordinal).ToList();

        progress?.Invoke(string.Format(CultureInfo.InvariantCulture,
            "开始对账：A 区 {0} 个仓 / B 区 {1} 个仓，库存 {2:N0} 行，销售 {3:N0} 行",
            mainSet.Count, storeSet.Count, fetch.Stock.Count, fetch.Sales.Count));

        // One entry per key; the ordinal comparer keeps keys that differ only in case apart.
        var items = new Dictionary<string, ReconcileItem>(StringComparer.Ordinal);

        foreach (var row in fetch.Stock)
        {
            ct.ThrowIfCancellationRequested();
            bool isMain = mainSet.Contains(row.Warehouse);
            bool isStore = storeSet.Contains(row.Warehouse);
            // 只算用户在页面上勾选的仓（A 区 + B 区）；未勾选的仓一律不入账
            if (hasFilter && !isMain && !isStore)
                continue;

            // The first stock row for a key fixes code, attribute, raw category and price; later
            // rows only add quantities and fill an empty name or model.
            if (!items.TryGetValue(row.Key, out var it))
            {
                it = new ReconcileItem
                {
                    Code = row.Code, Product = row.Product, Model = row.Model, AuxAttr = row.AuxAttr,
                    RawCategory = row.Category,
                    Price = row.DealPrice,
                };
                // A DealPrice of zero or below falls back to FacPrice; ResolvePrice later treats
                // any value that is still not positive as missing.
                if (it.Price <= 0) it.Price = row.FacPrice;   // 库存表兜底
                items[row.Key] = it;
            }
            else
            {
                // 同 key 可能出现在多条库存行里 —— 留一份非空字段
                if (string.IsNullOrEmpty(it.Product)) it.Product = row.Product;
                if (string.IsNullOrEmpty(it.Model)) it.Model = row.Model;
            }

            it.Qty += row.Qty;
            it.UsableQty += row.UsableQty;
            it.ReserveQty += row.ReserveQty;
            it.InTransitQty += row.InTransitQty;
            // A warehouse in both sets adds its rows to MainQty and StoreQty alike; main-warehouse
            // in-transit is kept separately so MainView can swap it in.
            if (isMain) { it.MainQty += row.Qty; it.InTransitMainQty += row.InTransitQty; }
            if (isStore) it.StoreQty += row.Qty;
        }

        // —— 销售聚合（按 编码|辅助属性）
        var salesByKey = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Sales with the same key are summed, and name and model are taken from the first sale row
        // seen for that key.
        var productByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        var modelByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var s in fetch.Sales)
        {
            ct.ThrowIfCancellationRequested();
            // Rows with a blank code are dropped, so they never create orphan items.
            if (string.IsNullOrWhiteSpace(s.Code)) continue;
            var k = s.Key;
            salesByKey.TryGetValue(k, out var q);
            salesByKey[k] = q + s.Qty;
            if (!productByKey.ContainsKey(k)) productByKey[k] = s.Product;
            if (!modelByKey.ContainsKey(k)) modelByKey[k] = s.Model;
        }

        foreach (var kv in salesByKey)
        {
            if (items.TryGetValue(kv.Key, out var ex))
            {
                // Assigning rather than adding is correct here because salesByKey already holds
                // the full total for the key.
                ex.SaleQty = kv.Value;
            }
            else
            {
                // 孤儿销售：库存表里没有这个 编码×辅助属性
                var parts = kv.Key.Split(new[] { '|' }, 2);
                // The key is split at its first '|' into code and auxiliary attribute; a key
                // without '|' yields an empty attribute. Example: "A100|灰色" gives code A100 and
                // attribute 灰色.
                productByKey.TryGetValue(kv.Key, out var p);
                modelByKey.TryGetValue(kv.Key, out var mo);
                // Orphans are given no stock quantities, price or raw category, so their price
                // comes only from the price book and their category only from the text fields.
                items[kv.Key] = new ReconcileItem
                {
                    Code = parts[0], AuxAttr = parts.Length > 1 ? parts[1] : "",
                    Product = p ?? "", Model = mo ?? "",
                    SaleQty = kv.Value, IsOrphan = true,
                };
            }
        }

        // —— 补价 + 归品类
        var stats = new Dictionary<string, int>(StringComparer.Ordinal);
        var allList = new List<ReconcileItem>(items.Count);
        foreach (var it in items.Values)
        {
            ct.ThrowIfCancellationRequested();
            // The incoming price comes from the first stock row, or is unset for orphans;
            // ResolvePrice keeps it whenever it is positive.
            var price = ResolvePrice(it.Code, it.Product, it.Price, fetch.Prices, out var srcName);
            it.Price = price;
            it.PriceSource = srcName;
            // Counts how many items took each price source, such as 80 from 库存表, 15 from 价目表·料号
            // and 5 from 无; the tally is written back onto the caller's fetch object.
            stats.TryGetValue(srcName, out var c);
            stats[srcName] = c + 1;
            it.Category = Classify(it.RawCategory, it.Product, it.Model, it.AuxAttr);
            allList.Add(it);
        }
        fetch.PriceFillStats = stats;

        // —— 品类二次校正：在剔除之前执行
        int reclassified = ReconcileChairScope.Apply(allList, out var chairIssues);
        // Runs after Classify and before the exclusion filter, so whatever it changes is what the
        // exclusion rules and both views see.
        result.ReclassifiedCount = reclassified;
        if (progress is not null && reclassified > 0)
        {
            progress(ReconcileChairScope.Summary(reclassified));
            foreach (var line in chairIssues) progress(line);
        }

        // —— 按规则剔除不入账单品 → 两视图共用
        var excluded = ReconcileExcludeFilter.Apply(allList, out var excludedByRule, out var excludedExamples);
        // Applied to allList before any counts are taken, so TotalItems, OrphanCount, NoPriceCount
        // and both views follow whatever the filter leaves in the list.
        result.ExcludedCount = excluded;
        result.ExcludedByRule = excludedByRule;
        if (progress is not null && excluded > 0)
        {
            progress(ReconcileExcludeFilter.Summary(excluded, excludedByRule));
            foreach (var line in excludedExamples) progress(line);
        }

        result.TotalItems = allList.Count;
        result.OrphanCount = allList.Count(x => x.IsOrphan);
        // After ResolvePrice, a price is either positive or 0, so this counts the items for which
        // no source supplied a positive price.
        result.NoPriceCount = allList.Count(x => x.Price <= 0);

        // —— 两张视图
        result.AllView = allList.Select(x => Clone(x, qty: x.Qty, inTransit: x.InTransitQty)).ToList();
        // Each view gets its own copies, so the two lists can carry different Qty and in-transit
        // values. With mainDistinct the main view swaps in MainQty and InTransitMainQty; SaleQty
        // and every other field stay the same.
        result.MainView = allList.Select(x => Clone(x,
            qty: mainDistinct ? x.MainQty : x.Qty,
            inTransit: mainDistinct ? x.InTransitMainQty : x.InTransitQty)).ToList();

        // —— 负库存（补货）：基于全部视图计算
        result.Restock = result.AllView.Where(x => x.Rest < 0).ToList();
        // RestockQty adds the shortfalls as positive numbers: two lines with Rest -3 and -2 give
        // 5.
        result.RestockCount = result.Restock.Count;
        result.RestockQty = result.Restock.Sum(x => -x.Rest);

        // Uses the same Rest > 0 test as the category workbooks, but 其他 is counted here even
        // though it gets no sheet there.
        foreach (var c in CategoryOrder)
            result.CategoryCounts[c] = result.AllView.Count(x => x.Category == c && x.Rest > 0);

        return result;
    }

    /// <summary>
    /// 补进价优先级：库存表明细的 dealprice（兜底 facPrice）→ 价目表料号 → 价目表品名。
    /// 返回来源名称便于日志里看清补价分布。
    /// </summary>
    private static decimal ResolvePrice(string code, string product, decimal stockPrice,
        PriceBook? book, out string source)
    {
        // A positive stock-row price always wins, so the price book is consulted only for items
        // without one.
        if (stockPrice > 0)
        {
            source = "库存表";
            return stockPrice;
        }
        // The code lookup needs a non-empty code and a positive book price; a zero entry falls
        // through to the name lookup.
        if (book is not null && code.Length > 0 && book.ByCode.TryGetValue(code, out var byCodeHit) && byCodeHit > 0)
        {
            source = "价目表·料号";
            return byCodeHit;
        }
        // The name lookup walks the codes listed under the same product name and takes the first
        // one with a positive price. Example: item A has no price, its name maps to [A, B] and B
        // costs 1200, so the result is 1200 from 价目表·品名.
        if (book is not null && !string.IsNullOrWhiteSpace(product)
            && book.CodesByName.TryGetValue(product, out var codes) && codes is not null)
        {
            foreach (var c in codes)
            {
                // The item's own code is skipped because the code lookup above has already tried
                // it.
                if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) continue;
                if (book.ByCode.TryGetValue(c, out var v) && v > 0)
                {
                    source = "价目表·品名";
                    return v;
                }
            }
        }

        // No source found; the item keeps price 0 and counts toward NoPriceCount.
        source = "无";
        return 0;
    }

    /// <summary>
    /// Copies every field except that qty and inTransit replace Qty and InTransitQty, which is how
    /// the main view gets its warehouse-specific numbers.
    /// </summary>
    private static ReconcileItem Clone(ReconcileItem src, decimal qty, decimal inTransit) => new()
    {
        Code = src.Code, Product = src.Product, Model = src.Model, AuxAttr = src.AuxAttr,
        Category = src.Category, RawCategory = src.RawCategory, Warehouse = src.Warehouse,
        MainQty = src.MainQty, StoreQty = src.StoreQty,
        Qty = qty, UsableQty = src.UsableQty, ReserveQty = src.ReserveQty,
        InTransitQty = inTransit, InTransitMainQty = src.InTransitMainQty,
        SaleQty = src.SaleQty, Price = src.Price, PriceSource = src.PriceSource,
        IsOrphan = src.IsOrphan,
    };

    // ================================================================ 导出

    private static readonly string[] ColsWithPrice =
    { "商品", "规格型号", "辅助属性", "剩余量", "进价" };
    private static readonly string[] ColsNoPrice =
    { "商品", "规格型号", "辅助属性", "剩余量" };

    /// <summary>每品类 [商品, 规格型号, 辅助属性, 剩余量, 进价] 列宽（字符单位）—— 沿用原模板样式。</summary>
    private static readonly double[][] TplWidthAllWithPrice =
    {
        new[] { 81.125, 11.25, 73.75, 6.625, 10.375 },  // 床架
        new[] { 47.25, 11.0, 77.75, 6.625, 10.375 },    // 床垫
        new[] { 57.25, 13.375, 73.0, 6.625, 10.375 },   // 床头柜
        new[] { 88.5, 14.5, 62.375, 6.625, 9.375 },     // 沙发
        new[] { 59.5, 15.625, 56.75, 6.625, 8.375 },    // 几类
        new[] { 69.375, 14.375, 8.375, 6.625, 9.375 },  // 餐桌椅
        new[] { 74.375, 12.875, 73.125, 6.625, 8.375 }, // 单椅
    };
    /// <summary>
    /// Used for the main-warehouse workbooks, while the table above serves the all-warehouse ones;
    /// each has seven rows indexed by the category's position in CategoryOrder, with no row for 其他.
    /// </summary>
    private static readonly double[][] TplWidthMainWithPrice =
    {
        new[] { 83.875, 8.375, 99.0, 6.625, 10.375 },   // 床架
        new[] { 40.0, 11.0, 65.75, 6.625, 10.375 },     // 床垫
        new[] { 57.75, 13.375, 71.375, 6.625, 9.375 },  // 床头柜
        new[] { 72.0, 13.5, 88.75, 6.625, 9.375 },      // 沙发
        new[] { 53.125, 14.0, 99.0, 6.625, 8.375 },     // 几类
        new[] { 58.75, 12.125, 26.0, 6.625, 8.375 },    // 餐桌椅
        new[] { 53.5, 12.375, 58.875, 6.625, 8.375 },   // 单椅
    };

    // 对齐：商品/规格型号/辅助属性 左，剩余量/进价 右（与模板 alignment 一致）
    private static readonly int[] TplAlignWithPrice = { 0, 0, 0, 1, 1 };
    private static readonly int[] TplAlignNoPrice = { 0, 0, 0, 1 };

    /// <summary>
    /// Writes one sheet per category in CategoryOrder, holding only lines with positive Rest sorted
    /// from largest to smallest; 其他 and empty categories get no sheet.
    /// </summary>
    private static string WriteCategoryTable(string path, List<ReconcileItem> rows, bool withPrice, string title, bool allView)
    {
        using var xlsx = new SimpleXlsxWriter();
        int written = 0;
        // Priceless workbooks use the same width tables; BuildCategoryColumns just leaves out the
        // price width.
        var widths = allView ? TplWidthAllWithPrice : TplWidthMainWithPrice;
        foreach (var cat in CategoryOrder)
        {
            if (cat == "其他") continue;   // 不列「其他」
            var group = rows.Where(x => x.Category == cat && x.Rest > 0)
                .OrderByDescending(x => x.Rest).ToList();
            if (group.Count == 0) continue;

            int catIdx = Array.IndexOf(CategoryOrder, cat);
            // The guard keeps the index inside the seven-row width table, falling back to the 床架
            // widths.
            if (catIdx < 0 || catIdx >= widths.Length) catIdx = 0;
            // 主仓视图的「几类」表不带辅助属性列
            var keepAux = !(!allView && cat == "几类");
            // keepAux is false only for 几类 in the main view, where both the attribute column and
            // its width are dropped.
            BuildCategoryColumns(keepAux, withPrice, widths[catIdx],
                out var cols, out var w, out var a);
            xlsx.AddStyledSheet(cat, cols, w, a);
            foreach (var r in group)
            {
                // The AddRow argument list must match the column set BuildCategoryColumns chose
                // for this sheet, or values shift under the wrong headers.
                if (keepAux && withPrice) xlsx.AddRow(r.Product, r.Model, r.AuxAttr, r.Rest, r.Price);
                else if (keepAux) xlsx.AddRow(r.Product, r.Model, r.AuxAttr, r.Rest);
                else if (withPrice) xlsx.AddRow(r.Product, r.Model, r.Rest, r.Price);
                else xlsx.AddRow(r.Product, r.Model, r.Rest);
            }

            written++;
        }

        // When no category has stock left, one empty sheet named after the title is added, so the
        // saved workbook still has a sheet.
        if (written == 0)
        {
            // Uses the 床架 widths with the attribute column kept.
            BuildCategoryColumns(true, withPrice, widths[0], out var cols, out var w, out var a);
            xlsx.AddStyledSheet(title, cols, w, a);
        }

        xlsx.Save(path);
        return path;
    }

    /// <summary>
    /// The four branches mirror the four AddRow forms in WriteCategoryTable; widths are taken from
    /// the five-entry base row by position, skipping index 2 without the attribute and index 4
    /// without the price. Example: no attribute but with price gives widths 0, 1, 3 and 4.
    /// </summary>
    private static void BuildCategoryColumns(bool keepAux, bool withPrice,
        double[] baseW, out string[] headers, out double[] widths, out int[] aligns)
    {
        if (keepAux && withPrice)
        {
            headers = ColsWithPrice;
            widths = new[] { baseW[0], baseW[1], baseW[2], baseW[3], baseW[4] };
            aligns = TplAlignWithPrice;
        }
        else if (keepAux)
        {
            headers = ColsNoPrice;
            widths = new[] { baseW[0], baseW[1], baseW[2], baseW[3] };
            aligns = TplAlignNoPrice;
        }
        else if (withPrice)
        {
            headers = new[] { "商品", "规格型号", "剩余量", "进价" };
            widths = new[] { baseW[0], baseW[1], baseW[3], baseW[4] };
            aligns = new[] { 0, 0, 1, 1 };
        }
        else
        {
            headers = new[] { "商品", "规格型号", "剩余量" };
            widths = new[] { baseW[0], baseW[1], baseW[3] };
            aligns = new[] { 0, 0, 1 };
        }
    }

    /// <summary>
    /// Column order must match the AddRow call in WriteRestock; 库存量 is the Qty from AllView.
    /// </summary>
    private static readonly string[] RestockCols =
    { "品类", "商品编码", "商品", "规格型号", "辅助属性", "库存量", "销量", "剩余量", "建议补货量" };
    private static readonly double[] RestockWidths = { 9, 15, 38, 22, 24, 10, 10, 11, 12 };

    private static string WriteRestock(string path, List<ReconcileItem> restock)
    {
        using var xlsx = new SimpleXlsxWriter();
        xlsx.AddSheet("补货说明", RestockCols, RestockWidths);
        // 其他 sorts last, the others follow CategoryOrder, and within a category the most negative
        // Rest comes first.
        foreach (var r in restock.OrderBy(x => x.Category == "其他" ? 1 : 0)
                                 .ThenBy(x => Array.IndexOf(CategoryOrder, x.Category))
                                 .ThenBy(x => x.Rest))
        {
            // The suggested restock quantity is the shortfall as a positive number; for example,
            // Rest -4 gives 4.
            xlsx.AddRow(r.Category, r.Code, r.Product, r.Model, r.AuxAttr, r.Qty, r.SaleQty, r.Rest, -r.Rest);
        }

        xlsx.Save(path);
        return path;
    }

    private static readonly string[] FullCols =
    { "品类", "商品编码", "商品", "规格型号", "辅助属性", "库存量", "销量", "剩余量", "进价", "采购在途", "预计剩余" };
    private static readonly double[] FullWidths = { 9, 15, 38, 22, 24, 10, 10, 10, 12, 11, 11 };

    private static string WriteFullDetail(string path, List<ReconcileItem> rows)
    {
        using var xlsx = new SimpleXlsxWriter();
        xlsx.AddSheet("全部产品对比明细", FullCols, FullWidths);
        // Lists every line, including zero and negative Rest, grouped in category order with the
        // largest Rest first.
        foreach (var r in rows.OrderBy(x => Array.IndexOf(CategoryOrder, x.Category))
                              .ThenByDescending(x => x.Rest))
        {
            // Values follow FullCols one to one; the last two columns are the in-transit quantity
            // and RestWithTransit.
            xlsx.AddRow(r.Category, r.Code, r.Product, r.Model, r.AuxAttr, r.Qty, r.SaleQty,
                r.Rest, r.Price, r.InTransitQty, r.RestWithTransit);
        }

        xlsx.Save(path);
        return path;
    }

    /// <summary>
    /// 库存视图快速构建（不搭销售出库）：只做 获取明细 → 类别 → 清洗。
    /// </summary>
    public static List<ReconcileItem> BuildStockView(ReconcileFetchResult fetch, IList<string>? warehouses)
    {
        // A null or empty warehouse list means no filter, and every stock row is kept.
        var set = warehouses is null || warehouses.Count == 0
            ? null : new HashSet<string>(warehouses, StringComparer.Ordinal);
        var map = new Dictionary<string, ReconcileItem>(StringComparer.Ordinal);

        foreach (var row in fetch.Stock)
        {
            if (set is not null && !set.Contains(row.Warehouse)) continue;
            // Adding the warehouse to the key keeps one line per item per warehouse instead of
            // merging across warehouses as Aggregate does.
            var key = row.Key + "|" + row.Warehouse;
            if (!map.TryGetValue(key, out var it))
            {
                // Category and names come from the first row for the key; this path applies no
                // price, sales or exclusion step.
                it = new ReconcileItem
                {
                    Code = row.Code, Product = row.Product, Model = row.Model,
                    AuxAttr = row.AuxAttr, RawCategory = row.Category,
                    Warehouse = row.Warehouse,
                    Category = Classify(row.Category, row.Product, row.Model, row.AuxAttr),
                };
                map[key] = it;
            }
            it.Qty += row.Qty;
            it.UsableQty += row.UsableQty;
            it.ReserveQty += row.ReserveQty;
            it.InTransitQty += row.InTransitQty;
        }

        return map.Values.ToList();
    }
}
