/*
 * Describes the purchase-order board's JSON shape: a snapshot wraps a summary and a list of
 * orders, and each order holds header fields and line entries, with JsonProperty fixing the keys
 * written to disk. PurchaseOrder.RecalcTotals derives the order totals from its lines, so it must
 * run after entries change if the stored totals are to match them. PurchaseCollectOptions and
 * PurchaseCollectResult carry the incremental cursor into and out of one collection run, and
 * PushSaveResult lists the paths a save produces.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DorriTix.Core.Models
{
    /// <summary>采购订单表体（一行）：款号 / 产品名称 / 规格 / 辅助属性 / 订货量 / 入库量</summary>
    public sealed class PurchaseOrderEntry
    {
        [JsonProperty("code")]
        public string Code { get; set; } = "";

        [JsonProperty("product")]
        public string Product { get; set; } = "";

        [JsonProperty("model")]
        public string Model { get; set; } = "";

        [JsonProperty("auxAttr")]
        public string AuxAttr { get; set; } = "";

        [JsonProperty("qty")]
        public double Qty { get; set; }

        [JsonProperty("instockQty")]
        public double InstockQty { get; set; }
    }

    /// <summary>采购订单单头 + 表体（一单多行）</summary>
    public sealed class PurchaseOrder
    {
        [JsonProperty("billNo")]
        public string BillNo { get; set; } = "";

        [JsonProperty("billType")]
        public string BillType { get; set; } = "";

        [JsonProperty("creator")]
        public string Creator { get; set; } = "";

        [JsonProperty("orderDate")]
        public string OrderDate { get; set; } = "";

        [JsonProperty("customer")]
        public string Customer { get; set; } = "";

        [JsonProperty("buyer")]
        public string Buyer { get; set; } = "";

        [JsonProperty("status")]
        public string Status { get; set; } = "";

        [JsonProperty("cancelled")]
        public bool Cancelled { get; set; }

        [JsonProperty("hqContractNo")]
        public string HqContractNo { get; set; } = "";

        [JsonProperty("hqContractStatus")]
        public string HqContractStatus { get; set; } = "";

        [JsonProperty("hqFinalAuditTime")]
        public string HqFinalAuditTime { get; set; } = "";

        [JsonProperty("remark")]
        public string Remark { get; set; } = "";

        /// <summary>计划交货日期</summary>
        [JsonProperty("deliveryPlanDate")]
        public string DeliveryPlanDate { get; set; } = "";

        /// <summary>交货日期</summary>
        [JsonProperty("deliveryDate")]
        public string DeliveryDate { get; set; } = "";

        /// <summary>ERP 修改日期（增量游标）</summary>
        [JsonProperty("modifyDate")]
        public string ModifyDate { get; set; } = "";

        /// <summary>
        /// A stored value rather than a computed one, so it is only current after RecalcTotals; a
        /// deserialized order keeps whatever total was written.
        /// </summary>
        [JsonProperty("totalQty")]
        public double TotalQty { get; set; }

        [JsonProperty("totalInstockQty")]
        public double TotalInstockQty { get; set; }

        /// <summary>
        /// Starts empty, but an explicit JSON null replaces it with null, which is why EntryCount
        /// and RecalcTotals both guard against a null list.
        /// </summary>
        [JsonProperty("entries")]
        public List<PurchaseOrderEntry> Entries { get; set; } = new List<PurchaseOrderEntry>();

        /// <summary>表头 id（内部备用，不序列化）</summary>
        [JsonIgnore]
        public string HeadId { get; set; } = "";

        /// <summary>
        /// JsonIgnore keeps this derived count out of the file; it reads 0 when Entries is null.
        /// </summary>
        [JsonIgnore]
        public int EntryCount => Entries?.Count ?? 0;

        /// <summary>由表体重算合计</summary>
        public void RecalcTotals()
        {
            // Sums every line's ordered and received quantities; a null list leaves both totals at
            // zero.
            double q = 0, r = 0;
            if (Entries != null)
                foreach (var e in Entries) { q += e.Qty; r += e.InstockQty; }
            // Rounding to four decimals trims floating-point drift from the running sum, e.g. 0.1
            // + 0.2 accumulates to 0.30000000000000004 and is stored as 0.3.
            TotalQty = Math.Round(q, 4);
            TotalInstockQty = Math.Round(r, 4);
        }
    }

    /// <summary>
    /// Holds run-level totals for one snapshot; the server-side counts are separate fields from
    /// billCount and entryCount, so the two pairs can differ.
    /// </summary>
    public sealed class PurchaseSummary
    {
        [JsonProperty("billCount")]
        public int BillCount { get; set; }

        [JsonProperty("entryCount")]
        public int EntryCount { get; set; }

        [JsonProperty("cancelledBills")]
        public int CancelledBills { get; set; }

        [JsonProperty("serverBillCount")]
        public int ServerBillCount { get; set; }

        [JsonProperty("serverRowCount")]
        public int ServerRowCount { get; set; }

        [JsonProperty("totalQty")]
        public double TotalQty { get; set; }

        [JsonProperty("totalInstockQty")]
        public double TotalInstockQty { get; set; }

        [JsonProperty("elapsedSeconds")]
        public double ElapsedSeconds { get; set; }

        [JsonProperty("pages")]
        public int Pages { get; set; }
    }

    /// <summary>
    /// Carries no JsonProperty names, and every path defaults to an empty string rather than null.
    /// </summary>
    public sealed class PushSaveResult
    {
        public string SnapshotPath { get; set; } = "";
        public string LatestPath { get; set; } = "";
        public string OrderCsvPath { get; set; } = "";
        public string EntryCsvPath { get; set; } = "";
        public string IndexPath { get; set; } = "";
        public string ChangePath { get; set; } = "";
        public string Directory { get; set; } = "";
    }

    /// <summary>
    /// The defaults identify the purchase-order board; Version starts at 1, the same starting value
    /// ReconcilePushStore.Save uses for a board with no earlier index entry.
    /// </summary>
    public sealed class PurchaseSnapshot
    {
        [JsonProperty("board")]
        public string Board { get; set; } = "purchase_order";

        [JsonProperty("boardName")]
        public string BoardName { get; set; } = "采购订单";

        [JsonProperty("version")]
        public int Version { get; set; } = 1;

        [JsonProperty("generatedAt")]
        public string GeneratedAt { get; set; } = "";

        [JsonProperty("source")]
        public string Source { get; set; } = "示例家居金蝶ERP · ydj_purchaseorder";

        [JsonProperty("operator")]
        public string Operator { get; set; } = "";

        [JsonProperty("summary")]
        public PurchaseSummary Summary { get; set; } = new PurchaseSummary();

        [JsonProperty("orders")]
        public List<PurchaseOrder> Orders { get; set; } = new List<PurchaseOrder>();
    }

    /// <summary>采集选项：增量水位 / 过滤取消单</summary>
    public sealed class PurchaseCollectOptions
    {
        /// <summary>ERP 修改日期下界（yyyy-MM-dd HH:mm:ss）；为空则全量</summary>
        public string SinceModifyDate { get; set; } = "";

        /// <summary>排除已取消单据</summary>
        public bool ExcludeCancelled { get; set; } = true;

        public string Operator { get; set; } = "";

        /// <summary>
        /// Derived only from SinceModifyDate: any non-blank text, even unparseable text, counts as
        /// incremental, while null, empty or whitespace means a full collection.
        /// </summary>
        public bool IsIncremental => !string.IsNullOrWhiteSpace(SinceModifyDate);
    }

    /// <summary>一次采集的完整结果：快照 + 本次扫描边界</summary>
    public sealed class PurchaseCollectResult
    {
        /// <summary>
        /// Left null by default, unlike the string members, which default to empty.
        /// </summary>
        public PurchaseSnapshot Snapshot { get; set; }
        /// <summary>本次采集是否走了增量</summary>
        public bool IsIncremental { get; set; }
        /// <summary>ERP 服务器当前时间</summary>
        public string ServerNow { get; set; } = "";
        /// <summary>本次拿到的最大修改时间</summary>
        public string MaxModifyDate { get; set; } = "";
        /// <summary>本次采集实际使用的过滤表达式</summary>
        public string FilterString { get; set; } = "";
    }

}
