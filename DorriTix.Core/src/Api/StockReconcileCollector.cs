/*
 * Collects three read-only data sets from the ERP list-query service: stock rows, open
 * sales-contract lines and a purchase price book. Each set goes through FetchPagedAsync, which
 * requests pages until one comes back empty, the known total is reached or MaxPages is hit. It
 * hands each non-empty page to a callback that turns the rows into typed records. FetchAllAsync
 * runs stock, sales and prices in that order, then adds per-code prices from stock rows beside the
 * price book and builds totals and a warehouse list. Progress text goes to an optional callback,
 * and cancellation is checked before each page and each sales group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorriTix.Core.Models;
using Newtonsoft.Json.Linq;

namespace DorriTix.Core.Api
{
    /// <summary>
    /// 库存对账的迷你取数器：三块数据都是只读查询，列清单（非 SQL），跨服务端自动分页直到取完。
    ///   1) 进价口径以【采购价目表 ydj_purchaseprice.fpurprice】为准，
    ///      库存现存量表的 fpurdealprice 只按料号另记一份，作补价的第二道；
    ///      商品档案 ydj_product（编号=fnumber）提供「料名 → 料号」的对照；
    ///   2) 查【销售合同 ydj_order】：「未完结」= 计划 fqty − 发货 foutqty；
    ///   3) 按 fstatus(D提交/C重新审核/E已审核) + fclosestatus_txt(正常/部分关闭) 分组筛选。
    /// </summary>
    public class StockReconcileCollector
    {
        private readonly YdjApiClient _api;
        /// <summary>
        /// Only the excluded bill type for the sales groups is read from this config.
        /// </summary>
        private readonly ToolConfig _cfg;

        /// <summary>列清单查询的最大页数。</summary>
        public int MaxPages { get; set; } = 60;

        /// <summary>每页行数。</summary>
        public int PageSize { get; set; } = 5000;

        /// <summary>
        /// Columns requested from rpt_stocksynthesize. The _fname variants supply the attribute and
        /// warehouse names stored on each row.
        /// </summary>
        private static readonly string[] StockFields = new string[]
        {
            "fmtrlnumber", "fmaterialid", "fmaterialid_fname", "fmtrlmodel", "fcategoryid",
            "fattrinfo", "fattrinfo_fname", "fstorehouseid", "fstorehouseid_fname",
            "fstockqty", "fstockusableqty", "fstockreserveqty", "fstockintransitqty",
            "fpurdealprice", "fpurfacprice", "fcostprice"
        };

        /// <summary>
        /// fqty and foutqty give the unshipped quantity, and the header columns here are what the
        /// head cache fills in.
        /// </summary>
        private static readonly string[] SaleFields = new string[]
        {
            "fbillno", "fbillhead_id", "fentry_id", "fentry_fseq", "fstatus", "fstatus_fenumitem",
            "fclosestatus_txt", "fbilltype", "fbilltype_fname", "fcreatedate", "forderdate",
            "fmtrlnumber", "fproductid", "fproductid_fname", "fmtrlmodel", "fattrinfo", "fattrinfo_fname",
            "fqty", "foutqty"
        };

        private static readonly string[] PriceFields = new string[] { "fbillno", "fnumber", "fname", "fmtrlnumber", "fpurprice" };

        /// <summary>
        /// The product master needs only number and name to build the name-to-code table.
        /// </summary>
        private static readonly string[] ProductFields = new string[] { "fnumber", "fname" };

        public StockReconcileCollector(YdjApiClient api, ToolConfig cfg)
        {
            _api = api;
            _cfg = cfg;
        }

        // ==================== 三块取数 ====================

        /// <summary>
        /// 库存现存量 rpt_stocksynthesize：取全口径所有仓。
        /// 行键用 fmtrlnumber|fattrinfo(辅助属性名)|fstorehouseid(仓库名)——同料号不同辅助属性/仓库是合法多行。
        /// </summary>
        public async Task<List<StockRawRow>> FetchStockAsync(Action<string> progress, CancellationToken ct = default(CancellationToken))
        {
            var rows = new List<StockRawRow>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            await FetchPagedAsync("rpt_stocksynthesize", StockFields, "", (page, total, note) =>
            {
                foreach (var row in page)
                {
                    var d = row;
                    var code = (d.Str("fmtrlnumber") ?? "").Trim();
                    // Rows with no item code are dropped, so every StockRawRow has a non-empty
                    // Code.
                    if (code.Length == 0) continue;
                    string aux = (d.Str("fattrinfo_fname") ?? "").Trim();
                    string wh = (d.Str("fstorehouseid_fname") ?? "").Trim();
                    string uniq = code + "|" + aux + "|" + wh + "|" + rows.Count.ToString(CultureInfo.InvariantCulture);
                    if (!seen.Add(uniq)) continue;
                    rows.Add(new StockRawRow
                    {
                        Code = code,
                        Product = (d.Str("fmaterialid_fname") ?? "").Trim(),
                        Model = (d.Str("fmtrlmodel") ?? "").Trim(),
                        Category = (d.Str("fcategoryid") ?? "").Trim(),
                        AuxAttr = aux,
                        Warehouse = wh,
                        Qty = (decimal)d.Num("fstockqty"),
                        UsableQty = (decimal)d.Num("fstockusableqty"),
                        ReserveQty = (decimal)d.Num("fstockreserveqty"),
                        InTransitQty = (decimal)d.Num("fstockintransitqty"),
                        DealPrice = (decimal)d.Num("fpurdealprice"),
                        FacPrice = (decimal)d.Num("fpurfacprice"),
                        CostPrice = (decimal)d.Num("fcostprice"),
                    });
                }
                // Progress is reported once per page, after that page's rows are added.
                if (progress != null) progress(note);
            }, ct).ConfigureAwait(false);
            return rows;
        }

        /// <summary>
        /// 采购价目（两张表，先价目后档案）：
        ///   ① ydj_purchaseprice（采购价目表）——按料号 fmtrlnumber 记价；
        ///      同料号有重复行时取 MAX fpurprice；
        ///   ② ydj_product 商品档案（编号=fnumber）——料名 → 料号表；拉取失败不影响按料号补价。
        /// </summary>
        public async Task<PriceBook> FetchPriceBookAsync(Action<string> progress, CancellationToken ct = default(CancellationToken))
        {
            var book = new PriceBook();
            if (progress != null) progress("采购价目表 ydj_purchaseprice 拉取中…");
            await FetchPagedAsync("ydj_purchaseprice", PriceFields, "", (page, total, note) =>
            {
                foreach (var row in page)
                {
                    var d = row;
                    var code = (d.Str("fmtrlnumber") ?? "").Trim();
                    decimal price = (decimal)d.Num("fpurprice");
                    // Zero or negative prices are skipped, so they never become or replace a
                    // code's price.
                    if (code.Length == 0 || price <= 0) continue;
                    decimal curMax;
                    // Keeps the highest price per code: rows of 12.5 then 10.0 for one code leave
                    // 12.5, and 10.0 then 12.5 also end at 12.5.
                    if (!book.ByCode.TryGetValue(code, out curMax) || price > curMax) book.ByCode[code] = price;
                }
                if (progress != null) progress(note);
            }, ct).ConfigureAwait(false);

            if (progress != null) progress("商品档案 ydj_product 拉取中（约 5.7 万行）…");
            // A product-master failure is caught here so the prices already stored in ByCode still
            // reach the caller. A cancellation is not caught.
            try
            {
                await FetchPagedAsync(StockFlowService.ProductForm, ProductFields, "", (page, total, note) =>
                {
                    foreach (var row in page)
                    {
                        var d = row;
                        string code = (d.Str("fnumber") ?? "").Trim();
                        string name = (d.Str("fname") ?? "").Trim();
                        // Both number and name must be present. A name shared by several products
                        // collects all their numbers in arrival order.
                        if (code.Length == 0 || name.Length == 0) continue;
                        List<string> codes;
                        if (!book.CodesByName.TryGetValue(name, out codes))
                        {
                            codes = new List<string>(2);
                            book.CodesByName[name] = codes;
                        }
                        codes.Add(code);
                    }
                    if (progress != null) progress(note);
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                if (progress != null) progress("商品档案拉取失败（不影响按料号补价）：" + ex.Message);
            }
            return book;
        }

        // ==================== 通用分页拉取 ====================

        async Task FetchPagedAsync(string formId, string[] fields, string orderBy,
            Action<List<RowData>, long, string> onPage, CancellationToken ct,
            List<WhereClause> where = null)
        {
            int pageSize = PageSize <= 0 ? 5000 : PageSize;
            int page = 1;
            // -1 means the total is not yet known; it is set from page 1.
            long serverRows = -1;
            int totalGot = 0;
            while (page <= MaxPages)
            {
                // Cancellation is checked before each page request, not during one.
                ct.ThrowIfCancellationRequested();
                var req = new QueryRequest { PageIndex = page, PageCount = pageSize, OrderByString = orderBy };
                req.Fields(fields);
                if (where != null && where.Count > 0) req.WhereString.AddRange(where);
                QueryResult res;
                try
                {
                    res = await _api.QueryAsync(formId, req, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (page > 1 && IsOrderByError(ex))
                {
                    // 服务端不认排序参数时，去掉排序重试本页。
                    req.OrderByString = "";
                    // The retry happens once and only from page 2 on. A failure on page 1, or a
                    // second failure here, propagates to the caller.
                    res = await _api.QueryAsync(formId, req, ct).ConfigureAwait(false);
                }
                // A response that arrives but reports failure aborts the whole fetch, with the
                // form id and page number in the message.
                if (!res.IsSuccess)
                    throw new YdjApiException(formId + " 第 " + page + " 页查询失败：" + res.Message);
                // Page 1 fixes the total and the page width. For example, asking for 5000 and
                // getting 2000 of a 57,000 total sets pageSize to 2000, so later pages are
                // requested with the width the server actually serves.
                if (page == 1)
                {
                    // When the server reports no positive total, serverRows stays -1 (unknown),
                    // so only an empty page or MaxPages ends the loop.
                    serverRows = res.Total > 0 ? res.Total : -1;
                    // 首页实际条数比请求的少、且还没到头（或总数未知）时，用首页实际条数作为后续页宽。
                    if (res.Count > 0 && res.Count < pageSize && (serverRows < 0 || res.Count < serverRows))
                        pageSize = res.Count;
                }
                // An empty page ends the loop even when fewer rows than the total have arrived.
                if (res.Count == 0) break;
                totalGot += res.Count;
                onPage(res.Rows, serverRows,
                    string.Format(CultureInfo.InvariantCulture, "{0} 第 {1} 页：本页 {2} 行 / 累计 {3} 行（服务端共 {4} 行）",
                        formId, page, res.Count, totalGot, serverRows >= 0 ? serverRows.ToString("N0", CultureInfo.InvariantCulture) : "?"));
                // Stops once the running count reaches a known positive total. With an unknown
                // total, only an empty page or MaxPages stops the loop.
                if (serverRows > 0 && totalGot >= serverRows) break;
                page++;
            }
        }

        /// <summary>
        /// A sort-parameter error is recognised only by its message containing "order" (any case)
        /// or 排序. Any other failure is not retried.
        /// </summary>
        static bool IsOrderByError(Exception ex)
        {
            string m = ex.Message ?? "";
            // 关键词：排序 / order
            return m.IndexOf("order", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("排序", StringComparison.Ordinal) >= 0;
        }

        // ==================== 组合取数 ====================

        /// <summary>三块一起取，合并成一份可持久化的取数结果。</summary>
        public async Task<ReconcileFetchResult> FetchAllAsync(Action<string> progress, CancellationToken ct = default(CancellationToken))
        {
            var sw = Stopwatch.StartNew();
            var result = new ReconcileFetchResult();

            if (progress != null) progress("① 拉取库存现存量（rpt_stocksynthesize）…");
            // Stock comes first because the per-code stock prices and the warehouse list below are
            // built from it.
            result.Stock = await FetchStockAsync(progress, ct).ConfigureAwait(false);
            result.StockQty = result.Stock.Sum(x => x.Qty);

            if (progress != null) progress("② 拉取销售合同（ydj_order，只取还要发货的）…");
            result.Sales = await FetchSalesInternalAsync(progress, ct).ConfigureAwait(false);
            var salesBills = new HashSet<string>(StringComparer.Ordinal);
            // Counts distinct contracts by header id, using the bill number for lines that have
            // none. For example, three lines of head 101 plus one headless line of bill SO-9 give
            // 2.
            foreach (var s in result.Sales) salesBills.Add(string.IsNullOrEmpty(s.BillHeadId) ? s.BillNo : s.BillHeadId);
            result.SaleBills = salesBills.Count;
            result.SaleQty = result.Sales.Sum(x => x.Qty);

            // ③ 价目表+商品档案：单独 try，失败只提示，不中断取数。
            if (progress != null) progress("③ 拉取采购价目与商品档案（补进价用）…");
            // A price failure (not a cancellation) is caught so stock and sales still return. The
            // loop below then writes into whatever Prices object the result already holds.
            try
            {
                result.Prices = await FetchPriceBookAsync(progress, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                if (progress != null) progress("⚠ 价目表拉取失败，进价将只用库存表自带值：" + ex.Message);
            }
            // 库存行自带的采购价按料号另记一份，作价目表的兜底
            foreach (var s in result.Stock)
            {
                // Each stock row with a positive deal price overwrites its code's entry, so the
                // last such row per code wins: deal prices 8 then 9 for one code leave 9.
                if (s.DealPrice > 0) result.Prices.StockByCode[s.Code] = s.DealPrice;
            }
            // Blank warehouse names are dropped, and the rest are de-duplicated and sorted
            // ordinally.
            result.Warehouses = result.Stock.Select(x => x.Warehouse).Where(w => !string.IsNullOrWhiteSpace(w))
                .Distinct(StringComparer.Ordinal).OrderBy(w => w, StringComparer.Ordinal).ToList();
            // Elapsed time covers all three fetches, rounded to two decimals.
            result.ElapsedSeconds = Math.Round(sw.Elapsed.TotalSeconds, 2);
            if (progress != null)
                progress(string.Format(CultureInfo.InvariantCulture, "取数完成：库存 {0:N0} 行 / 销售 {1:N0} 行（{2} 单）/ 价目 {3:N0} 个料号 · 用时 {4:0.0}s",
                    result.Stock.Count, result.Sales.Count, result.SaleBills, result.Prices.PriceCount, result.ElapsedSeconds));
            return result;
        }

        /// <summary>
        /// 销售合同分组拆查，再按 entryId 去重合并：
        ///   A 正常+已审核：fclosestatus_txt=正常 且 fstatus=E 且 排除指定单据类型（默认 v6 定制柜合同）
        ///   B 已提交：    fstatus=D
        ///   C 重新审核：  fstatus=C
        ///   D 部分关闭+已审核：fclosestatus_txt=部分关闭 且 fstatus=E 且 排除同一单据类型
        /// 同一表头的首行缓存下来；若其表头字段为空，用后续行的表头字段补齐，最后再给缺单号的行补单号。
        /// </summary>
        async Task<List<SaleRawRow>> FetchSalesInternalAsync(Action<string> progress, CancellationToken ct)
        {
            // An empty or whitespace setting falls back to the built-in bill type, so groups A and
            // D always exclude a type.
            string excludeType = _cfg.ExcludeBillType;
            if (string.IsNullOrWhiteSpace(excludeType)) excludeType = "v6定制柜合同";
            // The four groups run one after another. A line matched by more than one group is kept
            // from the first group that returns it.
            var sets = new[]
            {
                ("正常+已审核", new List<WhereClause> {
                    new WhereClause { Id = "fclosestatus_txt", Operator = "=", Value = "正常" },
                    new WhereClause { Id = "fstatus", Operator = "=", Value = "E" },
                    new WhereClause { Id = "fbilltype.fname", Operator = "!=", Value = excludeType }
                }),
                ("已提交", new List<WhereClause> {
                    new WhereClause { Id = "fstatus", Operator = "=", Value = "D" }
                }),
                ("重新审核", new List<WhereClause> {
                    new WhereClause { Id = "fstatus", Operator = "=", Value = "C" }
                }),
                ("部分关闭+已审核", new List<WhereClause> {
                    new WhereClause { Id = "fclosestatus_txt", Operator = "=", Value = "部分关闭" },
                    new WhereClause { Id = "fstatus", Operator = "=", Value = "E" },
                    new WhereClause { Id = "fbilltype.fname", Operator = "!=", Value = excludeType }
                })
            };
            var all = new List<SaleRawRow>();
            // Entry keys are compared ignoring case and shared across all groups and pages, which
            // is what merges the four queries.
            var seenEntry = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // 表头补全：按表头 id 缓存首次出现的行
            var headCache = new Dictionary<string, SaleRawRow>(StringComparer.Ordinal);
            foreach (var set in sets)
            {
                ct.ThrowIfCancellationRequested();
                if (progress != null) progress("   销售合同 · " + set.Item1 + " …");
                // Every group is sorted by entry id. From page 2 on, the sort is dropped if the
                // server rejects it.
                await FetchPagedAsync("ydj_order", SaleFields, "fentry_id asc", (page, total, note) =>
                {
                    foreach (var raw in page)
                    {
                        var d = raw;
                        string head = (d.Str("fbillhead_id") ?? "").Trim();
                        string entry = (d.Str("fentry_id") ?? "").Trim();
                        if (entry.Length == 0) entry = head + "#" + (d.Str("fentry_fseq") ?? "").Trim();
                        if (!seenEntry.Add(entry)) continue; // 同一明细在多次查询/同一查询的多页里会重复出现
                        // While a header's cached first row has no bill number, each new row of
                        // that header overwrites the cached header fields, possibly still with an
                        // empty number.
                        if (head.Length > 0 && headCache.TryGetValue(head, out var cached) && string.IsNullOrEmpty(cached.BillNo))
                        {
                            cached.BillNo = (d.Str("fbillno") ?? "").Trim();
                            cached.Status = (d.Str("fstatus") ?? "").Trim();
                            cached.StatusText = (d.Str("fstatus_fenumitem") ?? "").Trim();
                            cached.CloseStatus = (d.Str("fclosestatus_txt") ?? "").Trim();
                            cached.BillType = (d.Str("fbilltype_fname") ?? "").Trim();
                            cached.OrderDate = (d.Str("forderdate") ?? "").Trim();
                        }
                        // Qty is the open quantity, planned minus shipped and floored at zero:
                        // fqty 10 with foutqty 3 gives 7, and an over-shipped 10 with 12 gives 0.
                        // OutQty keeps the shipped figure.
                        var s = new SaleRawRow
                        {
                            BillNo = (d.Str("fbillno") ?? "").Trim(),
                            BillHeadId = head,
                            EntryId = entry,
                            Status = (d.Str("fstatus") ?? "").Trim(),
                            StatusText = (d.Str("fstatus_fenumitem") ?? "").Trim(),
                            CloseStatus = (d.Str("fclosestatus_txt") ?? "").Trim(),
                            BillType = (d.Str("fbilltype_fname") ?? "").Trim(),
                            OrderDate = (d.Str("forderdate") ?? "").Trim(),
                            Code = (d.Str("fmtrlnumber") ?? "").Trim(),
                            Product = (d.Str("fproductid_fname") ?? "").Trim(),
                            Model = (d.Str("fmtrlmodel") ?? "").Trim(),
                            AuxAttr = (d.Str("fattrinfo_fname") ?? "").Trim(),
                            Qty = Math.Max(0m, (decimal)d.Num("fqty") - (decimal)d.Num("foutqty")),
                            OutQty = (decimal)d.Num("foutqty"),
                        };
                        all.Add(s);
                        // Only the first row per header is cached. It is the same object held in
                        // all, so filling it in also updates that row.
                        if (head.Length > 0 && !headCache.ContainsKey(head)) headCache[head] = s;
                    }
                    if (progress != null) progress("   " + note);
                }, ct, set.Item2).ConfigureAwait(false);
            }
            // After all groups, rows still without a bill number take the one now on their
            // header's cached row, which may itself be empty.
            if (headCache.Count > 0)
            {
                foreach (var s in all)
                {
                    if (string.IsNullOrEmpty(s.BillNo) && !string.IsNullOrEmpty(s.BillHeadId) && headCache.TryGetValue(s.BillHeadId, out var h))
                        s.BillNo = h.BillNo;
                }
            }
            return all;
        }
    }
}
