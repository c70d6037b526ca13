/*
 * Pages through the purchase-order list query, turns its flat rows (one order head plus one line
 * per row) into PurchaseOrder objects and wraps them in a PurchaseSnapshot with summary totals.
 * CollectAsync builds a QueryRequest for each page, sends it through YdjApiClient, and for each
 * returned row skips repeated lines, merges head fields into the order through FillHead and
 * appends a PurchaseOrderEntry. The first page also supplies the server's row count, bill count
 * and time, the last two read back out of the raw JSON, and may shrink the paging step. After the
 * loop, cancelled orders can be dropped and per-order totals are summed; the result also returns
 * the filter used and the largest modify date seen.
 */
using System.Diagnostics;
using System.Globalization;
using DorriTix.Core.Models;
using DorriTix.Core.Push;
using Newtonsoft.Json.Linq;

namespace DorriTix.Core.Api;

/// <summary>
/// 采购订单采集器。
///
/// 一条订单含表头 + 多条明细行；明细按 fentity_id（或 fbillhead_id|fentity_fseq）去重，
/// 再按 fbillhead_id（缺失时用 fbillno）归并成单。
///
/// 字段含义：
///   fmtrlnumber（物料编码） fmtrlmodel（规格型号）
///   fqty（数量） finstockqty（入库数量）
///   fhqderno / fhqderstatus_txt / fhqderauditdate（总部合同号/状态/终审时间）
///   fcreatorid_fname（制单人）  fpostaffid_fname（采购员）
///   fcancelstatus_txt（Y=作废）   fstatus（C=关闭，同样视为作废）  fstatus_fenumitem（状态文案）
///   fattrinfo_fname（辅助属性）
/// </summary>
public sealed class PurchaseCollector
{
    /// <summary>
    /// Form identifier sent with every page query.
    /// </summary>
    public const string FormId = "ydj_purchaseorder";

    /// <summary>
    /// Head and line columns are requested together, so each returned row holds a full order head
    /// next to one of its lines.
    /// </summary>
    static readonly string[] SelectFields =
    {
        "fbillno", "fbilltypeid", "fbilltypeid_fname", "fcreatorid", "fcreatorid_fname",
        "fdate", "fcreatedate", "fcustomerid", "fcustomerid_fname", "fcustomer", "fcustomer_fname",
        "fpostaffid", "fpostaffid_fname", "fstatus", "fstatus_fenumitem",
        "fhqderno", "fhqderstatus", "fhqderstatus_txt", "fhqderauditdate",
        "fcancelstatus_txt", "fdescription", "fdeliveryplandate", "fdeliverydate", "fmodifydate",
        "fmaterialid", "fmaterialid_fname", "fmtrlnumber", "fmtrlmodel", "fqty", "finstockqty",
        "fattrinfo", "fattrinfo_fname", "fbillhead_id", "fentity_id", "fentity_fseq"
    };

    readonly YdjApiClient _api;
    /// <summary>
    /// A zero or negative value falls back to 5000 when collecting starts.
    /// </summary>
    public int PageSize { get; set; } = 5000;
    /// <summary>
    /// Caps the loop, so at most MaxPages times the step are read, e.g. 200 × 5000 = 1,000,000
    /// rows.
    /// </summary>
    public int MaxPages { get; set; } = 200;

    public PurchaseCollector(YdjApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>兼容旧调用：全量 + 可选剔除作废。</summary>
    public async Task<PurchaseSnapshot> CollectAsync(bool excludeCancelled, string operatorName,
        Action<string>? progress, CancellationToken ct = default)
    {
        // Sets only ExcludeCancelled and Operator and keeps just the snapshot, dropping ServerNow,
        // MaxModifyDate and the filter.
        var result = await CollectAsync(new PurchaseCollectOptions
        {
            ExcludeCancelled = excludeCancelled,
            Operator = operatorName
        }, progress, ct).ConfigureAwait(false);
        return result.Snapshot;
    }

    public async Task<PurchaseCollectResult> CollectAsync(PurchaseCollectOptions options,
        Action<string>? progress, CancellationToken ct = default)
    {
        options ??= new PurchaseCollectOptions();
        // Single quotes in the value are doubled so it stays one quoted literal; a full pull sends
        // an empty filter.
        var filter = options.IsIncremental
            ? "fmodifydate >= '" + options.SinceModifyDate.Trim().Replace("'", "''") + "'"
            : "";

        var sw = Stopwatch.StartNew();
        var orders = new List<PurchaseOrder>();
        // Looks up the order for each row by head id or bill number, while the list keeps orders
        // in first-seen order.
        var map = new Dictionary<string, PurchaseOrder>(StringComparer.Ordinal);
        // Holds line keys across all pages, so a line that comes back again on a later page is
        // used once; its Count is also the fetched-line total tested against serverRows.
        var seenEntry = new HashSet<string>(StringComparer.Ordinal);
        // -1 and -1 mean the server gave no count.
        long serverRows = -1;
        int serverBills = -1;
        int pageSize = PageSize <= 0 ? 5000 : PageSize;
        int page = 1;
        int lastPage = 0;
        string serverNow = "";
        string maxModify = "";

        while (page <= MaxPages)
        {
            ct.ThrowIfCancellationRequested();
            var req = new QueryRequest
            {
                PageIndex = page,
                PageCount = pageSize,
                OrderByString = "fentry_id asc",
                FilterString = filter
            };
            req.Fields(SelectFields);

            QueryResult res;
            try
            {
                res = await _api.QueryAsync(FormId, req, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (page > 1 && IsOrderByError(ex))
            {
                req.OrderByString = "";
                res = await _api.QueryAsync(FormId, req, ct).ConfigureAwait(false);
            }

            if (!res.IsSuccess)
                throw new YdjApiException($"第 {page} 页查询失败：{res.Message}");

            // Reported as Pages in the summary.
            lastPage = page;
            if (page == 1)
            {
                // Starts as the page-1 row count and is replaced by Total when that is positive.
                serverRows = res.Rows.Count;
                serverBills = ReadDataDescBills(res.RawJson);
                serverNow = ReadDataDescTime(res.RawJson);
                if (res.Total > 0) serverRows = res.Total;

                // 服务端每页实际返回的行数可能小于 pageCount，
                // 若不据此调整步长，翻页会错位。
                if (res.Count > 0 && res.Count < pageSize)
                {
                    // Example: 5000 requested, 2000 returned, 12000 rows in all, so later pages
                    // are requested with pageCount 2000 and page 2 starts at row 2001 instead of
                    // leaving a gap.
                    if (serverRows < 0 || res.Count < serverRows)
                    {
                        pageSize = res.Count;
                        progress?.Invoke($"服务端每页上限 {pageSize} 行，已自动调整翻页步长");
                    }
                }
            }
            // An empty page ends the loop.
            if (res.Count == 0) break;

            foreach (var row in res.Rows)
            {
                string entryKey = row.Str("fentity_id");
                if (string.IsNullOrWhiteSpace(entryKey))
                    entryKey = row.Str("fbillhead_id") + "|" + row.Str("fentity_fseq");
                // A repeated line is skipped whole, so it neither fills the head nor adds an
                // entry.
                if (!string.IsNullOrWhiteSpace(entryKey) && !seenEntry.Add(entryKey))
                    continue;

                string md = (row.Str("fmodifydate") ?? "").Trim();
                // Ordinal comparison follows time order only while every value has the same
                // fixed-width format.
                if (md.Length > 0 && string.CompareOrdinal(md, maxModify) > 0)
                    maxModify = md;

                string key = row.Str("fbillhead_id");
                if (string.IsNullOrWhiteSpace(key))
                    key = row.Str("fbillno");
                // A row with neither head id nor bill number is dropped, though its line key is
                // already counted in seenEntry.
                if (string.IsNullOrWhiteSpace(key)) continue;

                if (!map.TryGetValue(key, out var o))
                {
                    o = new PurchaseOrder { HeadId = key };
                    map[key] = o;
                    orders.Add(o);
                }
                // Runs for every new line, so head fields left blank by earlier rows can still be
                // filled.
                FillHead(o, row);

                string code = (row.Str("fmtrlnumber") ?? "").Trim();
                string prod = (row.Str("fmaterialid_fname") ?? "").Trim();
                // A row with no material code and no material name adds head data but no entry.
                if (code.Length == 0 && prod.Length == 0) continue;

                o.Entries.Add(new PurchaseOrderEntry
                {
                    Code = code,
                    Product = prod,
                    Model = (row.Str("fmtrlmodel") ?? "").Trim(),
                    Qty = row.Num("fqty"),
                    InstockQty = row.Num("finstockqty"),
                    AuxAttr = (row.Str("fattrinfo_fname") ?? "").Trim()
                });
            }

            progress?.Invoke($"已采集 第 {page} 页：{orders.Count} 张单 / {seenEntry.Count} 行（服务端共 {(serverRows >= 0 ? serverRows.ToString(CultureInfo.InvariantCulture) : "?")} 行{(serverBills >= 0 ? " / " + serverBills + " 单" : "")}）");
            // Stops once the distinct lines reach the server total.
            if (serverRows > 0 && seenEntry.Count >= serverRows) break;
            if (res.Count < pageSize && serverRows < 0) break;
            // A short page ends the loop once the line count has reached the server total.
            if (res.Count < pageSize && seenEntry.Count >= serverRows) break;
            page++;
        }

        // Counted before any filtering, so the summary reports cancelled orders even when they are
        // kept.
        int cancelled = orders.Count(o => o.Cancelled);
        // 增量拉取不做作废剔除。
        if (options.ExcludeCancelled && !options.IsIncremental && cancelled > 0)
        {
            orders = orders.Where(o => !o.Cancelled).ToList();
            progress?.Invoke($"已剔除作废单 {cancelled} 张，剩余 {orders.Count} 张");
        }

        double totalQty = 0, totalInstock = 0;
        int rows = 0;
        foreach (var o in orders)
        {
            // Called on every remaining order before its TotalQty, TotalInstockQty and EntryCount
            // are summed.
            o.RecalcTotals();
            totalQty += o.TotalQty;
            totalInstock += o.TotalInstockQty;
            rows += o.EntryCount;
        }
        sw.Stop();

        var snap = new PurchaseSnapshot
        {
            Board = PushStore.BoardKey,
            BoardName = "采购订单",
            GeneratedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            Operator = options.Operator ?? "",
            Orders = orders,
            Summary = new PurchaseSummary
            {
                BillCount = orders.Count,
                EntryCount = rows,
                CancelledBills = cancelled,
                ServerBillCount = serverBills,
                ServerRowCount = (int)Math.Max(0, serverRows),
                TotalQty = Math.Round(totalQty, 4),
                TotalInstockQty = Math.Round(totalInstock, 4),
                ElapsedSeconds = Math.Round(sw.Elapsed.TotalSeconds, 2),
                Pages = lastPage
            }
        };

        return new PurchaseCollectResult
        {
            Snapshot = snap,
            ServerNow = serverNow,
            MaxModifyDate = maxModify,
            FilterString = filter,
            IsIncremental = options.IsIncremental
        };
    }

    /// <summary>
    /// Each head field keeps the first non-blank value seen across the order's rows; customer uses
    /// fcustomerid_fname and then fcustomer_fname, and order date uses fdate and then fcreatedate.
    /// </summary>
    static void FillHead(PurchaseOrder o, RowData r)
    {
        if (o.BillNo.Length == 0) o.BillNo = (r.Str("fbillno") ?? "").Trim();
        if (o.BillType.Length == 0) o.BillType = (r.Str("fbilltypeid_fname") ?? "").Trim();
        if (o.Creator.Length == 0) o.Creator = (r.Str("fcreatorid_fname") ?? "").Trim();
        if (o.OrderDate.Length == 0) o.OrderDate = DateOnly(r.Str("fdate"), r.Str("fcreatedate"));
        if (o.Customer.Length == 0)
        {
            string cust = (r.Str("fcustomerid_fname") ?? "").Trim();
            if (cust.Length == 0) cust = (r.Str("fcustomer_fname") ?? "").Trim();
            o.Customer = cust;
        }
        if (o.Buyer.Length == 0) o.Buyer = (r.Str("fpostaffid_fname") ?? "").Trim();
        if (o.Status.Length == 0) o.Status = (r.Str("fstatus_fenumitem") ?? "").Trim();
        if (o.HqContractNo.Length == 0) o.HqContractNo = (r.Str("fhqderno") ?? "").Trim();
        if (o.HqContractStatus.Length == 0) o.HqContractStatus = (r.Str("fhqderstatus_txt") ?? "").Trim();
        if (o.HqFinalAuditTime.Length == 0) o.HqFinalAuditTime = (r.Str("fhqderauditdate") ?? "").Trim();
        if (o.ModifyDate.Length == 0) o.ModifyDate = (r.Str("fmodifydate") ?? "").Trim();
        if (o.Remark.Length == 0) o.Remark = (r.Str("fdescription") ?? "").Trim();
        if (o.DeliveryPlanDate.Length == 0) o.DeliveryPlanDate = DateOnly(r.Str("fdeliveryplandate"), "");
        if (o.DeliveryDate.Length == 0) o.DeliveryDate = DateOnly(r.Str("fdeliverydate"), "");
        // Cancelled is only ever set to true, so one row with cancel flag Y or status C marks the
        // whole order.
        if (string.Equals((r.Str("fcancelstatus_txt") ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase))
            o.Cancelled = true;
        if (string.Equals((r.Str("fstatus") ?? "").Trim(), "C", StringComparison.Ordinal))
            o.Cancelled = true;
    }

    /// <summary>
    /// Uses the fallback when date is blank, turns '/' into '-' and keeps the first 10 characters,
    /// so yyyy/MM/dd HH:mm:ss becomes yyyy-MM-dd; shorter text is returned as is.
    /// </summary>
    static string DateOnly(string? date, string fallback)
    {
        string d = string.IsNullOrWhiteSpace(date) ? fallback : date!;
        if (string.IsNullOrWhiteSpace(d)) return "";
        d = d.Trim().Replace('/', '-');
        return d.Length >= 10 ? d.Substring(0, 10) : d;
    }

    /// <summary>
    /// Reparses the raw response for operationResult.srvData.dataDesc.bills; a missing or null
    /// value, bad JSON or a failed int conversion all give -1.
    /// </summary>
    static int ReadDataDescBills(string rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson)) return -1;
        try
        {
            var root = JObject.Parse(rawJson);
            var dd = root["operationResult"]?["srvData"]?["dataDesc"] as JObject;
            if (dd == null) return -1;
            var bills = dd["bills"];
            if (bills == null || bills.Type == JTokenType.Null) return -1;
            return bills.Value<int>();
        }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// Same path as ReadDataDescBills but reads createTime as trimmed text, giving "" when absent
    /// or unparsable.
    /// </summary>
    static string ReadDataDescTime(string rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson)) return "";
        try
        {
            var root = JObject.Parse(rawJson);
            var dd = root["operationResult"]?["srvData"]?["dataDesc"] as JObject;
            if (dd == null) return "";
            var ct = dd["createTime"];
            return ct == null || ct.Type == JTokenType.Null ? "" : ct.ToString().Trim();
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// True when the message contains "order" in any case, the Chinese word for sorting, or "HTTP
    /// 500", so any HTTP 500 on a later page also triggers the one unordered retry.
    /// </summary>
    static bool IsOrderByError(Exception ex)
    {
        string msg = ex?.Message ?? "";
        return msg.IndexOf("order", StringComparison.OrdinalIgnoreCase) >= 0
            || msg.IndexOf("排序", StringComparison.Ordinal) >= 0
            || msg.IndexOf("HTTP 500", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
