/*
 * Defines the JSON shape of the stock-reconciliation snapshot that ReconcilePushStore writes and
 * reads: warehouse lists and a category order, a summary of counts, view definitions and item
 * rows. JsonProperty fixes the key names. Collections start empty, and LoadLatest refills them
 * when the file held null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DorriTix.Core.Models
{
    /// <summary>
    /// 库存对账看板条目（一行）。
    /// </summary>
    public sealed class ReconcilePushRow
    {
        [JsonProperty("cat")] public string Category { get; set; } = "";
        [JsonProperty("code")] public string Code { get; set; } = "";
        [JsonProperty("product")] public string Product { get; set; } = "";
        [JsonProperty("model")] public string Model { get; set; } = "";
        [JsonProperty("auxAttr")] public string AuxAttr { get; set; } = "";
        /// <summary>
        /// Quantities here are decimal, unlike the double amounts in the purchase-order and
        /// order-line models; Save casts RestockQty to double when copying it into the index.
        /// </summary>
        [JsonProperty("qty")] public decimal Qty { get; set; }
        [JsonProperty("qtyMain")] public decimal QtyMain { get; set; }
        [JsonProperty("sale")] public decimal Sale { get; set; }
        [JsonProperty("rest")] public decimal Rest { get; set; }
        [JsonProperty("restMain")] public decimal RestMain { get; set; }
        [JsonProperty("onway")] public decimal OnWay { get; set; }
        [JsonProperty("restWithTransit")] public decimal RestWithTransit { get; set; }
        [JsonProperty("price")] public decimal Price { get; set; }
        [JsonProperty("orphan")] public bool Orphan { get; set; }
    }

    /// <summary>
    /// On deserialization, missing keys keep the property defaults, so a view stored without scope,
    /// restSign or restField reads back with all, gt0 and rest.
    /// </summary>
    public sealed class ReconcilePushView
    {
        [JsonProperty("key")] public string Key { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("short")] public string Short { get; set; } = "";
        [JsonProperty("desc")] public string Desc { get; set; } = "";
        /// <summary>范围，默认 "all"</summary>
        [JsonProperty("scope")] public string Scope { get; set; } = "all";
        /// <summary>剩余符号，默认 "gt0"</summary>
        [JsonProperty("restSign")] public string RestSign { get; set; } = "gt0";
        /// <summary>剩余取值字段，默认 "rest"</summary>
        [JsonProperty("restField")] public string RestField { get; set; } = "rest";
        [JsonProperty("includeOther")] public bool IncludeOther { get; set; }
        [JsonProperty("columns")] public List<string> Columns { get; set; } = new List<string>();
    }

    /// <summary>
    /// The counts are stored as given and nothing here derives them from Rows, so they match the
    /// rows only if the producer keeps them in step. Save copies ViewCounts key by key into the
    /// index entry.
    /// </summary>
    public sealed class ReconcilePushSummary
    {
        [JsonProperty("totalItems")] public int TotalItems { get; set; }
        [JsonProperty("orphanCount")] public int OrphanCount { get; set; }
        [JsonProperty("restockCount")] public int RestockCount { get; set; }
        [JsonProperty("restockQty")] public decimal RestockQty { get; set; }
        [JsonProperty("noPriceCount")] public int NoPriceCount { get; set; }
        [JsonProperty("viewCounts")] public Dictionary<string, int> ViewCounts { get; set; } = new Dictionary<string, int>();
        [JsonProperty("categoryCounts")] public Dictionary<string, int> CategoryCounts { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// 库存对账（看板「库存数据」）落盘快照。
    /// mainWarehouses = 主仓集合；storeWarehouses = 门店仓集合。
    /// </summary>
    public sealed class ReconcileSnapshot
    {
        [JsonProperty("mainDistinct")] public bool MainDistinct { get; set; }
        [JsonProperty("board")] public string Board { get; set; } = "reconcile";
        [JsonProperty("boardName")] public string BoardName { get; set; } = "库存数据";
        /// <summary>
        /// ReconcilePushStore.Save overwrites this with the next index version, along with Board
        /// and BoardName, so these defaults matter only for snapshots that never pass through it.
        /// </summary>
        [JsonProperty("version")] public int Version { get; set; } = 1;
        /// <summary>
        /// Blank is allowed; Save fills it with local time.
        /// </summary>
        [JsonProperty("generatedAt")] public string GeneratedAt { get; set; } = "";

        /// <summary>数据来源</summary>
        [JsonProperty("source")] public string Source { get; set; } = "示例家居金蝶ERP · 库存综合查询 + 销售合同";

        /// <summary>发布人。</summary>
        [JsonProperty("operator")] public string Operator { get; set; } = "";

        /// <summary>大类顺序</summary>
        [JsonProperty("categoryOrder")] public List<string> CategoryOrder { get; set; } = new List<string>();
        /// <summary>主仓集合</summary>
        [JsonProperty("mainWarehouses")] public List<string> MainWarehouses { get; set; } = new List<string>();
        /// <summary>门店仓集合。</summary>
        [JsonProperty("storeWarehouses")] public List<string> StoreWarehouses { get; set; } = new List<string>();

        [JsonProperty("summary")] public ReconcilePushSummary Summary { get; set; } = new ReconcilePushSummary();
        [JsonProperty("views")] public List<ReconcilePushView> Views { get; set; } = new List<ReconcilePushView>();
        [JsonProperty("rows")] public List<ReconcilePushRow> Rows { get; set; } = new List<ReconcilePushRow>();
    }
}
