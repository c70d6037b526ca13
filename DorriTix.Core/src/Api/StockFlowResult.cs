/*
 * Holds one product's stock document flow after it has been loaded, and recomputes every figure
 * from it whenever the status filter changes. Callers register document types with RegisterType
 * and add bills with AddBill, then call Rescope. Rescope splits AllBills into Bills and Excluded
 * and rebuilds the per-type statistics from Catalog. It then recomputes the quantity totals, the
 * no-purchase shipment figures and the pending-shipment figures. Until Rescope runs again, every
 * derived property reflects the previous filter. BillSearchResult is a plain container for a
 * search by bill number.
 */
using DorriTix.Core.Domain;

namespace DorriTix.Core.Api;

/// <summary>
/// 某产品的单据流水统计结果：采购 / 入库 / 出库 / 订单 四类，按<see cref="StockFlowBill.FormId"/>细分到单据类型。
/// </summary>
public sealed class StockFlowResult
{
    /// <summary>产品候选。</summary>
    public ProductCandidate? Product { get; set; }
    /// <summary>当前筛选状态集。</summary>
    public FlowStatusFilter Filter { get; private set; }

    /// <summary>
    /// Only AddBill appends here, and Rescope only reads it, so switching filters never needs a new
    /// query.
    /// </summary>
    public List<StockFlowBill> AllBills { get; } = new();       // 全量流水（不受筛选影响，换筛选不用重查）
    /// <summary>
    /// Rescope replaces this list with a new one, so a reference taken earlier keeps the old
    /// selection.
    /// </summary>
    public List<StockFlowBill> Bills { get; private set; } = new();      // 已过筛选，按日期倒序
    public List<StockFlowBill> Excluded { get; private set; } = new();   // 被筛掉的
    /// <summary>
    /// The registration order here fixes the order of the four type lists and of the Breakdown
    /// text.
    /// </summary>
    public List<BillTypeStat> Catalog { get; } = new();                 // 全量出现过的单据类型目录
    public List<BillTypeStat> PurchaseTypes { get; private set; } = new();
    public List<BillTypeStat> StockInTypes { get; private set; } = new();
    public List<BillTypeStat> StockOutTypes { get; private set; } = new();
    public List<BillTypeStat> OrderTypes { get; private set; } = new();

    // 用数量汇总：库存变动归集表单无 FBIZQTY/单据查询无金额字段，金额会让订单/入库缺失。
    public double PurchaseQty { get; private set; }
    /// <summary>
    /// Order quantities are kept only per type in OrderTypes, with no total property of their own.
    /// </summary>
    public double StockInQty { get; private set; }
    public double StockOutQty { get; private set; }

    public int RawRowCount { get; set; }
    public int QueryCount { get; set; }
    public TimeSpan Elapsed { get; set; }

    /// <summary>账面结存近似 = 入库 − 出库；负值=在本系统内疑似超出库。</summary>
    public double NetStock => StockInQty - StockOutQty;

    /// <summary>已下未到 = 采购订单量 − 采购入库量；负值=入库多于下单（退货/补货/口径差）。</summary>
    public double PendingInbound => PurchaseQty - StockInQty;

    /// <summary>超出库 = 净结存为负（出库总量大于入库总量）。</summary>
    public bool OverShipped => NetStock < 0;

    /// <summary>缺采购出库量 = 采购出库单里勾选「无采购」的数量。</summary>
    public double UnorderedShipQty { get; private set; }

    /// <summary>缺采购出库单据数 = 有缺采购行的单据张数。</summary>
    public int UnorderedShipBills { get; private set; }

    /// <summary>缺采购出库涉及的上游订单数（源单号去重计数）。</summary>
    public int UnorderedSourceOrders { get; private set; }

    // 各类的单据张数（BillTypeStat.Bills 汇总；状态筛选换了要重算）。
    public int PurchaseBills => PurchaseTypes.Sum(t => t.Bills);
    public int StockInBills => StockInTypes.Sum(t => t.Bills);
    public int StockOutBills => StockOutTypes.Sum(t => t.Bills);
    public int OrderBills => OrderTypes.Sum(t => t.Bills);

    /// <summary>订单待发 = 各订单未关闭行的 <see cref="StockFlowRow.PendingShipQty"/> 之和；
    /// 与 <see cref="PendingShipClosedBills"/>、<see cref="PendingShipOverBills"/> 并列 3 个视角。</summary>
    public double PendingShipQty { get; private set; }

    /// <summary>订单待发不为 0 的单据张数。</summary>
    public int PendingShipBills { get; private set; }

    /// <summary>订单待发为**负的**（实际发 &gt; 下单）的单据张数。</summary>
    public int PendingShipOverBills { get; private set; }

    /// <summary>至少一条行已关闭（<see cref="StockFlowRow.OrderClosed"/>）的订单张数。</summary>
    public int PendingShipClosedBills { get; private set; }

    /// <summary>「关闭遗小尾巴」（<see cref="StockFlowRow.OrderClosed"/> 为真而 <see cref="StockFlowRow.PendingShipQty"/> ≠ 0）的行数 —— 不计入待发。</summary>
    public int ClosedResidualRows { get; private set; }

    /// <summary>关闭遗小尾巴的待发数量之和。</summary>
    public double ClosedResidualQty { get; private set; }

    /// <summary>换筛选重算（<see cref="AllBills"/> 全量在手，换筛选不重查 ERP）。</summary>
    public void Rescope(FlowStatusFilter filter)
    {
        Filter = filter;
        var rescoped = new List<StockFlowBill>();
        var excluded = new List<StockFlowBill>();
        foreach (var b in AllBills)
        {
            if (b.InScope(filter)) rescoped.Add(b);
            else excluded.Add(b);
        }
        // Nullable.Compare ranks null below any date, and the swapped arguments make the sort
        // newest-first, so undated bills end up last: dates 3, null, 1 sort to 3, 1, null.
        rescoped.Sort((a, b) => Nullable.Compare(b.Date, a.Date));
        Bills = rescoped;
        Excluded = excluded;

        // Summarize reads Bills, so these calls must come after Bills is reassigned above.
        PurchaseTypes = Summarize(FlowCategory.Purchase);
        StockInTypes = Summarize(FlowCategory.StockIn);
        StockOutTypes = Summarize(FlowCategory.StockOut);
        OrderTypes = Summarize(FlowCategory.Order);
        PurchaseQty = PurchaseTypes.Sum(t => t.Qty);
        StockInQty = StockInTypes.Sum(t => t.Qty);
        StockOutQty = StockOutTypes.Sum(t => t.Qty);

        // 缺采购出库量：仅汇总「勾选无采购」的采购出库单。
        UnorderedShipQty = 0;
        UnorderedShipBills = 0;
        var srcOrders = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in Bills)
        {
            // A bill counts only if its form id is exactly stk_sostockout and NoPurchase is true;
            // null and false are both skipped.
            if (b.FormId != "stk_sostockout" || b.NoPurchase != true) continue;
            UnorderedShipQty += b.Qty;
            UnorderedShipBills++;
            // A null source number becomes empty, and padding is trimmed, so " SO1" and "SO1"
            // count once; the ordinal comparer still treats "so1" as a separate order.
            var src = (b.SourceBillNo ?? "").Trim();
            if (src.Length > 0) srcOrders.Add(src);   // 无源单号的不进去重计数
        }
        UnorderedSourceOrders = srcOrders.Count;

        // 订单待发（按单据）：未关闭行的待发求和；已关闭行单独计入「关闭」与「关闭遗小尾巴」。
        PendingShipQty = 0;
        PendingShipBills = 0;
        PendingShipOverBills = 0;
        PendingShipClosedBills = 0;
        ClosedResidualRows = 0;
        ClosedResidualQty = 0;
        foreach (var b in Bills)
        {
            if (b.Category != FlowCategory.Order) continue;
            var hasClosed = false;
            double billPending = 0;
            foreach (var r in b.Rows)
            {
                // Closed rows never add to the bill's pending sum; a nonzero remainder on them
                // goes only to the residual counters.
                if (r.OrderClosed)
                {
                    hasClosed = true;
                    // The 1e-9 tolerance treats floating-point noise as zero, so closed rows left
                    // at about 0 are not reported as residuals.
                    if (Math.Abs(r.PendingShipQty) > 1e-9) { ClosedResidualRows++; ClosedResidualQty += r.PendingShipQty; }
                }
                else
                {
                    billPending += r.PendingShipQty;
                }
            }
            // One bill can raise several counters; open rows pending 5 and -8 give billPending -3,
            // which counts in PendingShipBills and PendingShipOverBills and lowers PendingShipQty
            // by 3.
            if (hasClosed) PendingShipClosedBills++;
            if (Math.Abs(billPending) > 1e-9) PendingShipBills++;
            if (billPending < -1e-9) PendingShipOverBills++;
            PendingShipQty += billPending;         // 订单待发基础
        }
    }

    /// <summary>
    /// Builds a new stat for each catalog entry of the category, so a registered type with no bills
    /// in scope still appears with zero bills and zero quantity.
    /// </summary>
    private List<BillTypeStat> Summarize(FlowCategory cat)
    {
        var list = new List<BillTypeStat>();
        foreach (var c in Catalog)
        {
            if (c.Category != cat) continue;
            var stat = new BillTypeStat { FormId = c.FormId, Label = c.Label, Category = c.Category };
            foreach (var b in Bills)
            {
                if (b.FormId != c.FormId) continue;
                stat.Bills++;
                stat.Qty += b.Qty;
            }
            list.Add(stat);
        }
        return list;
    }

    public void RegisterType(string formId, string label, FlowCategory cat) => Catalog.Add(new BillTypeStat { FormId = formId, Label = label, Category = cat });
    /// <summary>
    /// Adding a bill does not update any figure until Rescope is called.
    /// </summary>
    public void AddBill(StockFlowBill bill) => AllBills.Add(bill);

    /// <summary>全部单据的行（换筛选后还在范围内的），按日期倒序。用于表格显示。</summary>
    public List<StockFlowRow> AllRows()
    {
        // Only rows of bills that passed the current filter are included.
        var all = new List<StockFlowRow>();
        foreach (var b in Bills) all.AddRange(b.Rows);
        // Sorted by each row's own date, newest first, with undated rows last.
        all.Sort((a, b) => Nullable.Compare(b.Date, a.Date));
        return all;
    }

    /// <summary>聚合摘要：列出每个单据类型的数量（去掉零行）。类型按 Catalog 的注册顺序。</summary>
    public static string Breakdown(IEnumerable<BillTypeStat> types)
    {
        // A type is kept if it has any bill or a nonzero quantity; types Goods 5 and Returns 0
        // with no bills give "Goods 5".
        var parts = types.Where(t => t.Bills > 0 || Math.Abs(t.Qty) > 1e-9)
                         .Select(t => t.Label + " " + Fmt(t.Qty));
        var s = string.Join(" · ", parts);
        // An empty join means nothing was kept, so a placeholder label is shown instead.
        return s == "" ? "无记录" : s;
    }

    /// <summary>数量按整数显示（12,345）；非整数带 2 位小数。</summary>
    public static string Fmt(double v) =>
        Math.Abs(v - Math.Round(v)) < 1e-9
            ? ((long)Math.Round(v)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>单据状态单字母编码 → 中文。A=暂存 B=创建 C=已变更 D=已提交 E=已审核；空 → 未知；其他 → 按原样展示。</summary>
    public static string StatusName(string code) => code switch
    {
        "A" => "暂存",
        "B" => "创建",
        "C" => "已变更",
        "D" => "已提交",
        "E" => "已审核",
        "" => "未知",
        _ => code,
    };

    /// <summary>
    /// Any value other than the two named ones gets the "all" label.
    /// </summary>
    public static string FilterName(FlowStatusFilter f) => f switch
    {
        FlowStatusFilter.AuditedOnly => "仅已审核",
        FlowStatusFilter.AuditedAndSubmitted => "含已提交",
        _ => "全部",
    };
}

/// <summary>
/// Carries the results of a bill-number search, plus query counts, elapsed time and a truncation
/// flag; it computes nothing itself.
/// </summary>
public sealed class BillSearchResult
{
    /// <summary>单据编号的搜索关键词（已 trim）。</summary>
    public string Keyword { get; set; } = "";
    public List<ProductCandidate> Candidates { get; } = new();
    public int RawRowCount { get; set; }
    public int QueryCount { get; set; }
    public TimeSpan Elapsed { get; set; }
    public bool Truncated { get; set; }
    public string Note { get; set; } = "";
}
