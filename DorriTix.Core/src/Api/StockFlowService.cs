/*
 * Traces one product through a paged document query client, in two entry points.
 * SearchFromBillsAsync turns a keyword into ranked material-code and attribute-name candidates by
 * reading purchase-order entries and the product catalogue. QueryAsync takes one chosen candidate
 * and reads entries of each form in BillTypes by exact material code. It groups them into bills
 * kept to the candidate's attribute name, then MarkUnorderedShipmentsAsync flags sales shipments
 * whose source number has no live purchase order for that code and attribute. The instance holds
 * only the client and three paging settings, so each call's state lives in locals and in the
 * returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorriTix.Core.Domain;

namespace DorriTix.Core.Api
{
    /// <summary>
    /// 物料流水查询：「每种单据类型」走 1 次只读查询，把该物料 fmtrlnumber 在这一类里的
    /// 全部分录捞下来，在内存里按属性 + 状态范围组装成流水。
    ///
    /// 一条追溯查询 ≈ 6 类单据的只读查询（订单 / 采购订单 / 采购入库 / 其他入库 / 销售出库 / 其他出库），
    /// 另加销售出库的采购核对查询。
    /// </summary>
    public sealed class StockFlowService
    {
        /// <summary>商品档案表单。</summary>
        public const string ProductForm = "ydj_product";
        /// <summary>单据类型（表单 + 展示名 + 分类），顺序决定查询顺序与流水内排序。</summary>
        public sealed class BillTypeDef
        {
            /// <summary>
            /// FormId is the form name sent to the query client, and it is copied onto every bill
            /// and row; MarkUnorderedShipmentsAsync later picks shipments by comparing it to the
            /// literal "stk_sostockout".
            /// </summary>
            public string FormId;
            public string Label;
            public FlowCategory Category;

            public BillTypeDef(string formId, string label, FlowCategory cat) { FormId = formId; Label = label; Category = cat; }
        }

        /// <summary>
        /// QueryAsync walks this array front to back, so each entry costs one paged fetch, and
        /// bills are registered and added in this order; a new form needs only an entry here plus
        /// the fields it uses in EntryFields.
        /// </summary>
        public static readonly BillTypeDef[] BillTypes = new[]
        {
            new BillTypeDef("ydj_order",            "销售订单", FlowCategory.Order),
            new BillTypeDef("ydj_purchaseorder",    "采购订单", FlowCategory.Purchase),
            new BillTypeDef("stk_postockin",        "采购入库单", FlowCategory.StockIn),
            new BillTypeDef("stk_otherstockin",     "其他入库单", FlowCategory.StockIn),
            new BillTypeDef("stk_sostockout",       "销售出库单", FlowCategory.StockOut),
            new BillTypeDef("stk_otherstockout",    "其他出库单", FlowCategory.StockOut),
        };

        /// <summary>每类单据最多翻页数（兜底上限）。吞吐 = <see cref="PageSize"/> × 此值，
        /// 默认 5000 × 50 = 25 万分录/类。</summary>
        public int MaxPages { get; set; } = 50;

        /// <summary>每页分录数。</summary>
        public int PageSize { get; set; } = 5000;

        /// <summary>每批 or 条件里拼接的编码数。</summary>
        public int CodeBatch { get; set; } = 50;

        /// <summary>每页带回的字段；fbillhead_id 用来把多行分录聚成一张单。</summary>
        private static readonly string[] EntryFields = new[]
        {
            "fbillno", "fmtrlnumber", "fqty", "fentity_fseq", "fentity_id", "fbillhead_id", "fentry_id", "fentry_fseq",
            "foutqty", "fstatus", "fcancelstatus", "fcancelstatus_txt",
            "fcreatedate", "fcreatorid_fname", "fdescription",
            "fattrinfo", "fattrinfo_fname",
            "fstoreid_fname", "fstore_fname",
            "fconsignee", "fsourcebillno", "fsourcenumber", "fcustomer", "fcustomer_fname", "fcustomerid", "fcustomerid_fname",
            "fsupplierid", "fsupplierid_fname",
            "fclosestatus", "fclosestatus_txt", "fdeliverydate"
        };

        /// <summary>
        /// The only dependency; every read in this class goes through its QueryAsync, one request
        /// per page.
        /// </summary>
        private readonly YdjApiClient _api;

        public StockFlowService(YdjApiClient api)
        {
            // Fails at construction rather than on the first query when no client is given.
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        // ---------------------------------------------------------------------
        // 统一追溯搜索：输入编码/型号/名称/属性等任意关键词
        //
        // 一个关键词同时匹配档案（拿到编码）与采购订单分录，
        // 得到「全部含该关键词的物料 × 属性」候选，挑一个再看完整流水。
        //
        // 查询步骤：
        //   ① 采购订单 fmtrlnumber like %kw%  → 编码/型号命中，直接聚出候选
        //   ② 商品档案  fnumber/fname/fname_py2 like → 名称/拼音缩写命中补编码
        //   ③ 按档案编码回查采购订单
        //   ④ 仍无候选时扫描最近采购分录，按辅助属性客户端匹配
        //   ⑤ 补查名称   fnumber='x' or ...
        // ---------------------------------------------------------------------

        /// <summary>采购订单分录按物料 + 属性聚合的候选分组。</summary>
        private sealed class EntryGroup
        {
            /// <summary>
            /// Code plus AttrName form the grouping key, while AttrId keeps the id of the first row
            /// that created the group, so rows sharing a name but differing in id fall into one
            /// group.
            /// </summary>
            public string Code = "";
            public string AttrId = "";
            public string AttrName = "";
            public string Name = "";          // 档案名，后补
            /// <summary>
            /// Distinct non-cancelled head ids; its count becomes the candidate's PurchaseBills.
            /// </summary>
            public readonly HashSet<string> Heads = new HashSet<string>(StringComparer.Ordinal);
            public double Qty;                // 有效分录（未取消）累计
            /// <summary>
            /// Holds the greatest fcreatedate text by ordinal comparison, starting from "" so the
            /// first non-empty date always wins.
            /// </summary>
            public string LastDate = "";
        }

        /// <summary>
        /// The query sequence is fixed: code match, catalogue match, reverse lookup by catalogue
        /// codes, a fallback scan only when nothing matched, then name lookup. Every query adds to
        /// QueryCount, and a blank keyword returns at once with a Note and no queries.
        /// </summary>
        public async Task<BillSearchResult> SearchFromBillsAsync(string keyword, int maxCandidates = 300,
            Action<string> progress = null, CancellationToken ct = default)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Keyword keeps the user's text trimmed for display, while every filter below uses the
            // sanitized kw.
            var res = new BillSearchResult { Keyword = (keyword ?? "").Trim() };
            string kw = Sanitize(keyword);
            if (string.IsNullOrWhiteSpace(kw))
            {
                sw.Stop(); res.Elapsed = sw.Elapsed; res.Note = "关键词为空";
                return res;
            }

            // Shared by every Ingest call, so an entry returned by both the code match and the
            // reverse lookup is counted and summed once.
            var seen = new HashSet<string>(StringComparer.Ordinal);   // 分录级去重（跨查询）
            var groups = new Dictionary<string, EntryGroup>(StringComparer.Ordinal);
            // Case-insensitive so a name found under "ABC" also serves a group whose code is
            // "abc".
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            void Ingest(IEnumerable<RowData> rows)
            {
                foreach (var r in rows)
                {
                    string dk = r.Str("fentity_id");
                    // Entries without fentity_id fall back to head id and sequence, for example
                    // "H1|2"; if both are blank every such row collapses to the key "|" and only
                    // the first is kept.
                    if (string.IsNullOrWhiteSpace(dk)) dk = r.Str("fbillhead_id") + "|" + r.Str("fentity_fseq");
                    if (!seen.Add(dk)) continue;
                    // Counts each distinct entry seen, including ones later skipped for a blank
                    // code or cancelled status.
                    res.RawRowCount++;
                    var c = (r.Str("fmtrlnumber") ?? "").Trim();
                    if (c.Length == 0) continue;
                    var attr = (r.Str("fattrinfo") ?? "").Trim();
                    var attrName = (r.Str("fattrinfo_fname") ?? "").Trim();
                    string key = c + "\u0001" + attrName;
                    if (!groups.TryGetValue(key, out var g)) { g = new EntryGroup { Code = c, AttrId = attr, AttrName = attrName }; groups[key] = g; }
                    // Cancelled entries still create their group, so a variant whose only entries
                    // are cancelled appears with quantity 0 and no bills.
                    if ((r.Str("fcancelstatus") ?? "") != "1")
                    { g.Qty += r.Num("fqty"); var hid = r.Str("fbillhead_id"); if (!string.IsNullOrWhiteSpace(hid)) g.Heads.Add(hid); var d0 = r.Str("fcreatedate") ?? ""; if (string.CompareOrdinal(d0, g.LastDate) > 0) g.LastDate = d0; }
                }
            }

            // ① 采购订单：直接按编码 / 型号命中
            progress?.Invoke("正在采购订单中匹配编码/型号「" + kw + "」…");
            // Step one: substring match on material code, up to 3 pages of 2000 entries.
            var flt = "fmtrlnumber like '%" + kw + "%'";
            var r1 = await FetchPurchaseEntriesAsync(flt, 2000, 3, ct).ConfigureAwait(false);
            res.QueryCount++; Ingest(r1);

            // ② 商品档案：名称 / 拼音缩写命中
            progress?.Invoke("正在商品档案中匹配名称/属性「" + kw + "」…");
            var prods = await SearchProductsAsync(kw, 300, ct).ConfigureAwait(false);
            res.QueryCount++;
            // SearchProductsAsync never returns more than 300 here, so exactly 300 hits is read as
            // "more may exist".
            if (prods.Count >= 300) res.Truncated = true;
            // The first name seen for a code is kept; later duplicates are ignored.
            foreach (var p in prods)
                if (!string.IsNullOrWhiteSpace(p.Number) && !names.ContainsKey(p.Number)) names[p.Number] = p.Name ?? "";

            // ③ 反查：拿档案编码回查采购订单，
            //    避免编码命中了档案、却漏掉历史上没带型号或写在属性里的订单。
            var codes = prods.Select(h => h.Number).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Codes go out in batches of CodeBatch; for example 120 codes with CodeBatch 50 make
            // three queries of 50, 50 and 20 codes.
            for (int i = 0; i < codes.Count; i += CodeBatch)
            {
                ct.ThrowIfCancellationRequested();
                var batch = codes.Skip(i).Take(CodeBatch).ToList();
                // Each code is sanitized again because catalogue numbers may contain quote or
                // percent characters that would break the literal.
                var orExpr = string.Join(" or ", batch.Select(c => "fmtrlnumber='" + Sanitize(c) + "'"));
                var r3 = await FetchPurchaseEntriesAsync(orExpr, 2000, 2, ct).ConfigureAwait(false);
                res.QueryCount++; Ingest(r3);
                // Math.Min keeps the counter from overshooting on the last batch, showing 100/120
                // and then 120/120.
                if (progress != null) progress("已按档案编码回查采购订单 " + Math.Min(i + CodeBatch, codes.Count) + "/" + codes.Count + "…");
            }

            // ④ 兜底：仍无候选时，改为按辅助属性 fattrinfo_fname 客户端匹配。
            //    典型场景：型号只存在于属性字符串里（GPS-6M w WIFI SKU 20260725150155），
            //    服务端查询命不中，但属性文本含「w WIFI」。
            if (groups.Count == 0)
            {
                // The fallback reads one page of PageSize entries with an empty filter and matches
                // client-side, so it only sees whatever the server returns first.
                progress?.Invoke("正在扫描最近采购分录，按辅助属性匹配「" + kw + "」…");
                var r4 = await FetchPurchaseEntriesAsync("", PageSize, 1, ct).ConfigureAwait(false);
                res.QueryCount++;
                // Both code and attribute name are lowercased invariantly, making the match
                // case-insensitive.
                var kwl = kw.ToLowerInvariant();
                var matched = new List<RowData>();
                foreach (var row in r4)
                {
                    var c = (row.Str("fmtrlnumber") ?? "").ToLowerInvariant();
                    var a = (row.Str("fattrinfo_fname") ?? "").ToLowerInvariant();
                    if (c.Contains(kwl) || a.Contains(kwl)) matched.Add(row);
                }
                Ingest(matched);
                // Note is set only on this path; the other steps leave it unset.
                res.Note = "前两路零命中，已扫描最近 " + r4.Count + " 条采购分录按辅助属性匹配。";
            }

            // ⑤ 补查档案名
            var missing = groups.Values.Select(g => g.Code).Distinct(StringComparer.OrdinalIgnoreCase)
                                .Where(c => !names.ContainsKey(c)).ToList();
            // Only codes still without a name are looked up, in CodeBatch-sized or-lists.
            for (int i = 0; i < missing.Count; i += CodeBatch)
            {
                ct.ThrowIfCancellationRequested();
                var batch = missing.Skip(i).Take(CodeBatch).ToList();
                var filter = string.Join(" or ", batch.Select(c => "fnumber='" + Sanitize(c) + "'"));
                // A single page of at least 20 rows is read, enough for one row per code in a
                // batch of up to CodeBatch codes.
                var req = new QueryRequest { PageIndex = 1, PageCount = Math.Max(20, batch.Count) };
                req.Fields("fnumber", "fname");
                req.FilterString = filter;
                var r = await _api.QueryAsync(ProductForm, req, ct).ConfigureAwait(false);
                res.QueryCount++;
                foreach (var row in r.Rows)
                {
                    var c = row.Str("fnumber");
                    // Keeps the first name per code, so a name already known from the catalogue
                    // search is never overwritten.
                    if (!string.IsNullOrWhiteSpace(c) && !names.ContainsKey(c)) names[c] = row.Str("fname") ?? "";
                }
            }

            // ⑥ 组装候选：先把档案名贴到分组，再按「精确 > 前缀 > 包含」排序，
            //    同级按采购量降序，最后截断
            var kwLower = kw.ToLowerInvariant();
            var list = new List<EntryGroup>(groups.Values);
            // A code with no catalogue name gets "" rather than null.
            foreach (var g in list) g.Name = names.TryGetValue(g.Code, out var n) ? (n ?? "") : "";
            // Order is rank ascending, then purchase quantity descending, then attribute name and
            // attribute id ordinally; for keyword "ab", code "ab" with quantity 5 sorts before
            // "abc" with quantity 100, because rank beats quantity.
            list.Sort((a, b) =>
            {
                int ra = Rank(a, kwLower), rb = Rank(b, kwLower);
                if (ra != rb) return ra.CompareTo(rb);
                int q = b.Qty.CompareTo(a.Qty);
                if (q != 0) return q;
                int n = string.CompareOrdinal(a.AttrName, b.AttrName);
                return n != 0 ? n : string.CompareOrdinal(a.AttrId, b.AttrId);
            });
            // Candidates beyond maxCandidates are dropped after sorting, so the best-ranked ones
            // survive, and Truncated is set.
            if (list.Count > maxCandidates) { list.RemoveRange(maxCandidates, list.Count - maxCandidates); res.Truncated = true; }
            foreach (var g in list)
                res.Candidates.Add(new ProductCandidate
                {
                    Number = g.Code, Name = g.Name, AttrId = g.AttrId, AttrName = g.AttrName,
                    PurchaseBills = g.Heads.Count, PurchaseQty = g.Qty, LastDate = g.LastDate
                });

            sw.Stop(); res.Elapsed = sw.Elapsed;
            return res;
        }

        private static int Rank(EntryGroup g, string kwLower)
        {
            var c = g.Code.ToLowerInvariant();
            if (c == kwLower) return 0;                 // 编码精确命中
            if (c.StartsWith(kwLower, StringComparison.Ordinal)) return 1;  // 编码前缀命中
            if (c.Contains(kwLower)) return 2;          // 编码 / 型号包含关键词
            return 3;                                   // 属性 / 名称包含关键词
        }

        /// <summary>编码 / 型号 / 名称 / 属性 关键词搜索商品档案（<see cref="ProductForm"/>）。
        /// 同时匹配 fnumber（含型号变体）与 fname、fname_py2；一次最多返回 <paramref name="max"/> 条。
        /// </summary>
        public async Task<List<ProductHit>> SearchProductsAsync(string keyword, int max = 300, CancellationToken ct = default)
        {
            // A blank or fully stripped keyword returns an empty list without querying.
            var hits = new List<ProductHit>();
            var kw = Sanitize(keyword);
            if (string.IsNullOrWhiteSpace(kw)) return hits;
            // One page sized between 20 and 2000; with max 5 the page asks for 20 rows and the
            // extra rows are cut at the end.
            var req = new QueryRequest { PageCount = Math.Max(20, Math.Min(max, 2000)) };
            req.Fields("fnumber", "fname", "fname_py2");
            // fnumber like 覆盖型号（如 1.24.0.02_02_01、1.24.0.01 w WIFI）；fname / 拼音缩写覆盖名称 / 属性
            req.FilterString = "fnumber like '%" + kw + "%' or fname like '%" + kw + "%' or fname_py2 like '%" + kw + "%'";
            var r = await _api.QueryAsync(ProductForm, req, ct).ConfigureAwait(false);
            foreach (var row in r.Rows)
            {
                var number = row.Str("fnumber");
                if (string.IsNullOrWhiteSpace(number)) continue;
                // Duplicates are found case-insensitively and the first row for a number wins.
                if (!hits.Any(h => string.Equals(h.Number, number, StringComparison.OrdinalIgnoreCase)))
                    hits.Add(new ProductHit { Number = number, Name = row.Str("fname"), PyCode = row.Str("fname_py2") });
            }
            // Exact code first, then codes starting with the keyword, then the rest, each tier
            // ordered by number ordinally.
            hits.Sort((a, b) =>
            {
                int ra = RankCode(a.Number, kw), rb = RankCode(b.Number, kw);
                if (ra != rb) return ra.CompareTo(rb);
                return string.CompareOrdinal(a.Number, b.Number);
            });
            if (hits.Count > max) hits.RemoveRange(max, hits.Count - max);
            return hits;
        }

        /// <summary>
        /// Case-insensitive, with 2 covering both code substrings and matches by name or initials.
        /// </summary>
        private static int RankCode(string number, string kw)
        {
            if (string.Equals(number, kw, StringComparison.OrdinalIgnoreCase)) return 0;
            if (number.StartsWith(kw, StringComparison.OrdinalIgnoreCase)) return 1;
            return 2;
        }

        /// <summary>
        /// Removes single quotes and percent signs before trimming, so " A'B% " becomes "AB", and
        /// null becomes "".
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("'", "").Replace("%", "").Trim();
        }

        /// <summary>采购订单分录级查询（按给定条件过滤 + fentity_id 去重分页）。
        /// 只查采购订单本身（不跨其他单据类型）。</summary>
        private async Task<List<RowData>> FetchPurchaseEntriesAsync(string filterString, int pageSize, int maxPages, CancellationToken ct)
        {
            // Page size is raised to at least 200 and at least one page is read even if maxPages
            // is 0 or negative.
            var all = new List<RowData>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int size = Math.Max(200, pageSize);
            for (int page = 1; page <= Math.Max(1, maxPages); page++)
            {
                ct.ThrowIfCancellationRequested();
                var req = new QueryRequest { PageIndex = page, PageCount = size };
                req.Fields(SearchFields);
                req.FilterString = filterString;
                var r = await _api.QueryAsync(PurchaseCollector.FormId, req, ct).ConfigureAwait(false);
                if (r.Rows.Count == 0) break;
                int added = 0;
                foreach (var row in r.Rows)
                {
                    string key = row.Str("fentity_id");
                    if (string.IsNullOrWhiteSpace(key)) key = row.Str("fbillhead_id") + "|" + row.Str("fentity_fseq");
                    // The fallback key has the same shape as in Ingest, so pages that repeat rows
                    // add nothing twice.
                    if (seen.Add(key)) { all.Add(row); added++; }
                }
                // A short page means the end; a page with no new entries also stops the loop, so a
                // server that keeps returning the same rows cannot run it to maxPages.
                if (r.Rows.Count < size || added == 0) break;
            }
            return all;
        }
        /// <summary>
        /// The narrower field list for candidate search, covering what Ingest and the attribute
        /// checks read.
        /// </summary>
        private static readonly string[] SearchFields = new[]
        {
            "fbillno", "fmtrlnumber", "fqty", "fattrinfo", "fattrinfo_fname", "fbillhead_id", "fentity_id", "fstatus", "fcancelstatus",
            "fcreatedate"
        };

        /// <summary>查询追溯：按物料编码逐类查询分录，按属性组装流水，再核对销售出库是否已下采购单。
        /// <see cref="MaxPages"/> 是每类单据的分页上限。</summary>
        public async Task<StockFlowResult> QueryAsync(ProductCandidate product, FlowStatusFilter filter,
            Action<string> progress = null, CancellationToken ct = default)
        {
            // A missing candidate or a blank number is rejected before any query is made.
            if (product == null || string.IsNullOrWhiteSpace(product.Number))
                throw new YdjApiException("未指定商品编码");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var res = new StockFlowResult { Product = product };
            string code = Sanitize(product.Number);
            // Rows are kept only when their trimmed fattrinfo_fname equals this exactly; an empty
            // AttrName keeps only rows without an attribute name.
            string attrName = (product.AttrName ?? "").Trim();

            // Forms are queried one after another, and QueryCount grows by one per form, not per
            // page.
            foreach (var def in BillTypes)
            {
                res.RegisterType(def.FormId, def.Label, def.Category);
                progress?.Invoke("正在查询「" + def.Label + "」…");
                var rows = await FetchEntriesAsync(def, code, ct).ConfigureAwait(false);
                var bills = GroupBills(def, rows, attrName);
                res.QueryCount++;
                foreach (var b in bills)
                {
                    // RawRowCount here counts only rows that survived the attribute filter, unlike
                    // the search count.
                    res.RawRowCount += b.Rows.Count;
                    res.AddBill(b);
                }
            }

            // 采购闭环：核对销售出库单的源单号是否已有本物料 + 属性的采购订单
            progress?.Invoke("正在核对销售出库是否已向工厂下本产品的单…");
            // Runs after every form is loaded because it reads AllBills, and before
            // Rescope(filter) is called.
            await MarkUnorderedShipmentsAsync(res, ct).ConfigureAwait(false);

            res.Rescope(filter);
            sw.Stop();
            res.Elapsed = sw.Elapsed;
            return res;
        }

        /// <summary>客户端合规检查：对每张销售出库单，按其源单号查找 fsourcetype='ydj_order' 的
        /// 采购订单，检查是否存在、未被取消且指向本物料本属性。任一不满足 → <see cref="StockFlowBill.NoPurchase"/> = true。
        /// </summary>
        private async Task MarkUnorderedShipmentsAsync(StockFlowResult res, CancellationToken ct)
        {
            // Only bills from the sales-shipment form are checked; with none the method adds no
            // queries.
            var soBills = res.AllBills.Where(b => b.FormId == "stk_sostockout").ToList();
            if (soBills.Count == 0) return;
            var code = Sanitize(res.Product?.Number);
            var attrName = (res.Product?.AttrName ?? "").Trim();

            // ① 按销售出库单的源单号查采购订单：fbillhead_id → fsourcenumber
            var sourceNos = new HashSet<string>(StringComparer.Ordinal);
            // Distinct non-empty source numbers; shipments without one are flagged later without a
            // lookup.
            foreach (var b in soBills)
            {
                var s = (b.SourceBillNo ?? "").Trim();
                if (s.Length > 0) sourceNos.Add(s);
            }
            // Maps purchase-order head id to the sales source number it came from; the first value
            // seen for a head is kept.
            var headToSrc = new Dictionary<string, string>(StringComparer.Ordinal);
            var snList = sourceNos.ToList();
            for (int i = 0; i < snList.Count; i += CodeBatch)
            {
                ct.ThrowIfCancellationRequested();
                var batch = snList.Skip(i).Take(CodeBatch).ToList();
                var orExpr = string.Join(" or ", batch.Select(s => "fsourcenumber='" + Sanitize(s) + "'"));
                var filter = "fsourcetype='ydj_order' and (" + orExpr + ") and fcancelstatus<>'1'";
                // Allows about 8 entries per source number, at least 200, so a batch of 50 asks
                // for 400 rows per page, up to 5 pages.
                var pageSize = Math.Max(200, batch.Count * 8);
                for (int page = 1; page <= 5; page++)
                {
                    var req = new QueryRequest { PageIndex = page, PageCount = pageSize };
                    req.Fields("fsourcenumber", "fcancelstatus", "fbillhead_id");
                    req.FilterString = filter;
                    var r = await _api.QueryAsync(PurchaseCollector.FormId, req, ct).ConfigureAwait(false);
                    res.QueryCount++;
                    if (r.Rows.Count == 0) break;
                    foreach (var row in r.Rows)
                    {
                        // Rows marked cancelled are skipped here as well as excluded in the
                        // filter.
                        if ((row.Str("fcancelstatus") ?? "") == "1") continue;   // 已取消 = 等效未下
                        var src = (row.Str("fsourcenumber") ?? "").Trim();
                        var head = (row.Str("fbillhead_id") ?? "").Trim();
                        if (src.Length == 0 || head.Length == 0) continue;
                        if (!headToSrc.ContainsKey(head)) headToSrc[head] = src;
                    }
                    if (r.Rows.Count < pageSize) break;
                }
            }
            // ② 本物料 + 本属性、未取消的采购订单头 id
            var productHeads = new HashSet<string>(StringComparer.Ordinal);
            // With a blank code no product heads are gathered, so every shipment ends up flagged.
            if (code.Length > 0)
            {
                // Up to 10 pages of 5000 live purchase entries for this exact code.
                var prodRows = await FetchPurchaseEntriesAsync(
                    "fmtrlnumber='" + code + "' and fcancelstatus<>'1'", 5000, 10, ct).ConfigureAwait(false);
                res.QueryCount++;
                foreach (var row in prodRows)
                {
                    if ((row.Str("fcancelstatus") ?? "") == "1") continue;
                    // The same exact attribute-name match QueryAsync uses, so only orders for this
                    // variant count.
                    if ((row.Str("fattrinfo_fname") ?? "").Trim() != attrName) continue;
                    var head = (row.Str("fbillhead_id") ?? "").Trim();
                    if (head.Length > 0) productHeads.Add(head);
                }
            }
            // 汇总：源编号集合 = 本物料采购订单 头 id ∩ 外部业务号
            var poSourceSet = new HashSet<string>(StringComparer.Ordinal);   // 已对该物料下过单的源编号
            // A source number counts as ordered only when a live purchase head both came from it
            // and carries this code and attribute; if head H7 came from "SO1" but holds another
            // product, "SO1" stays out and its shipments are flagged.
            foreach (var kv in headToSrc)
                if (productHeads.Contains(kv.Key)) poSourceSet.Add(kv.Value);

            foreach (var b in soBills)
            {
                var src = (b.SourceBillNo ?? "").Trim();
                // A blank source number always flags the shipment.
                b.NoPurchase = src.Length == 0 || !poSourceSet.Contains(src);
                // 行级标记同步写上
                foreach (var row in b.Rows) { row.NoPurchase = b.NoPurchase; if (b.NoPurchase == true)
                {
                    var r = src.Length == 0 ? "未向工厂下单（无源销售订单）" : "未向工厂下单";
                    // The IndexOf check appends the remark only once, joined with "；" after any
                    // existing text.
                    if ((row.Remark ?? "").IndexOf(r, StringComparison.Ordinal) < 0) row.Remark = string.IsNullOrEmpty(row.Remark) ? r : row.Remark + "；" + r;
                } }
            }
        }

        /// <summary>
        /// Falls back from fentity_id to fentry_id to head id plus sequence, covering forms that
        /// name their entry fields differently.
        /// </summary>
        private static string EntryKey(RowData r)
        {
            string key = r.Str("fentity_id");
            if (!string.IsNullOrWhiteSpace(key)) return key;
            key = r.Str("fentry_id"); if (!string.IsNullOrWhiteSpace(key)) return key;
            return r.Str("fbillhead_id") + "|" + FirstNonEmpty(r.Str("fentity_fseq"), r.Str("fentry_fseq"));
        }

        /// <summary>
        /// Reads entries of one form by exact material code, up to MaxPages pages; a MaxPages of 0
        /// or less reads nothing.
        /// </summary>
        private async Task<List<RowData>> FetchEntriesAsync(BillTypeDef def, string code, CancellationToken ct)
        {
            var all = new List<RowData>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // With the defaults this is 5000 rows per page, up to 250,000 entries per form.
            int pageSize = Math.Max(200, PageSize);
            // 按物料编码精确过滤分录
            string filter = "fmtrlnumber='" + code + "'";
            for (int page = 1; page <= MaxPages; page++)
            {
                ct.ThrowIfCancellationRequested();
                var req = new QueryRequest { PageIndex = page, PageCount = pageSize };
                req.Fields(EntryFields);
                req.FilterString = filter;
                var r = await _api.QueryAsync(def.FormId, req, ct).ConfigureAwait(false);
                if (r.Rows.Count == 0) break;
                foreach (var row in r.Rows)
                    if (seen.Add(EntryKey(row))) all.Add(row);
                // Only a short page ends the loop early; otherwise it stops at MaxPages.
                if (r.Rows.Count < pageSize) break;
            }
            return all;
        }

        /// <summary>
        /// Bills are keyed by head id; entries without one become their own bill keyed "E:" plus
        /// the entry id. The order list keeps bills in the order their first entry arrived.
        /// </summary>
        private static List<StockFlowBill> GroupBills(BillTypeDef def, List<RowData> rows, string attrName)
        {
            var bills = new Dictionary<string, StockFlowBill>(StringComparer.Ordinal);
            var order = new List<StockFlowBill>();
            foreach (var r in rows)
            {
                string head = r.Str("fbillhead_id");
                string ek = FirstNonEmpty(r.Str("fentity_id"), r.Str("fentry_id"));
                if (string.IsNullOrWhiteSpace(head)) head = "E:" + ek;
                StockFlowBill b;
                if (!bills.TryGetValue(head, out b))
                {
                    b = new StockFlowBill { FormId = def.FormId, BillType = def.Label, Category = def.Category, HeadId = head };
                    bills[head] = b;
                    order.Add(b);
                }
                // Header fields come from the first row with a bill number, whatever its
                // attribute, so a bill's header is filled even when that row is filtered out
                // below.
                if (!string.IsNullOrWhiteSpace(r.Str("fbillno")))
                {
                    if (string.IsNullOrWhiteSpace(b.BillNo)) b.BillNo = r.Str("fbillno");
                    if (string.IsNullOrWhiteSpace(b.Status)) b.Status = r.Str("fstatus");
                    if (string.IsNullOrWhiteSpace(b.DateText)) { b.DateText = r.Str("fcreatedate"); b.Date = ParseDate(b.DateText); }
                    if (string.IsNullOrWhiteSpace(b.Creator)) b.Creator = r.Str("fcreatorid_fname");
                    // A blank fcancelstatus falls back to "1" when the text field reads "Y" in any
                    // case.
                    if (string.IsNullOrWhiteSpace(b.Cancelled))
                        b.Cancelled = FirstNonEmpty(r.Str("fcancelstatus"),
                            string.Equals((r.Str("fcancelstatus_txt") ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "1" : "");
                    if (string.IsNullOrWhiteSpace(b.SourceBillNo))
                        b.SourceBillNo = FirstNonEmpty(r.Str("fsourcebillno"), r.Str("fsourcenumber"));
                    if (string.IsNullOrWhiteSpace(b.Consignee))
                        b.Consignee = FirstNonEmpty(r.Str("fconsignee"), r.Str("fcustomer_fname"), r.Str("fcustomerid_fname"), r.Str("fsupplierid_fname"));
                }
                // 按属性过滤（客户端）
                if ((r.Str("fattrinfo_fname") ?? "").Trim() != attrName) continue;
                // Sequence comes from fentity_fseq, else fentry_fseq, and stays 0 when both are
                // absent.
                int seq = (int)r.Num("fentity_fseq"); if (seq == 0) seq = (int)r.Num("fentry_fseq");
                var row = new StockFlowRow
                {
                    FormId = def.FormId, BillType = def.Label, Category = def.Category, HeadId = head, EntryId = ek,
                    Seq = seq, BillNo = r.Str("fbillno"), DateText = r.Str("fcreatedate"),
                    Date = ParseDate(r.Str("fcreatedate")), ItemNumber = r.Str("fmtrlnumber"),
                    Qty = r.Num("fqty"), Attr = r.Str("fattrinfo_fname"), AttrId = (r.Str("fattrinfo") ?? "").Trim(),
                    Status = r.Str("fstatus"), Creator = r.Str("fcreatorid_fname"),
                    Remark = r.Str("fdescription"),
                    Warehouse = FirstNonEmpty(r.Str("fstoreid_fname"), r.Str("fstore_fname")),
                    SourceBillNo = FirstNonEmpty(r.Str("fsourcebillno"), r.Str("fsourcenumber")),
                    Consignee = FirstNonEmpty(r.Str("fconsignee"), r.Str("fcustomer_fname"), r.Str("fcustomerid_fname"), r.Str("fsupplierid_fname"))
                };
                row.StatusText = StockFlowResult.StatusName(row.Status);
                // Order rows also carry shipping progress; 10 ordered with 4 shipped gives 6
                // pending.
                if (def.Category == FlowCategory.Order)
                {
                    row.ShippedQty = r.Num("foutqty");
                    row.PendingShipQty = row.Qty - row.ShippedQty;
                    row.OrderClosed = (r.Str("fclosestatus") ?? "").Trim() == "1";
                    row.CloseStatusText = (r.Str("fclosestatus_txt") ?? "").Trim();
                    // A closed order gets "整单关闭" appended after any existing remark.
                    if (row.OrderClosed) row.Remark = string.IsNullOrWhiteSpace(row.Remark) ? "整单关闭" : row.Remark + "；整单关闭";
                }
                b.Rows.Add(row);
                // Bill quantity sums only the rows of the chosen attribute.
                b.Qty += row.Qty;
            }
            var result = new List<StockFlowBill>();
            foreach (var b in order)
                if (b.Rows.Count > 0)
                {
                    b.StatusText = StockFlowResult.StatusName(b.Status);
                    // Rows are sorted by sequence; rows with equal sequence have no guaranteed
                    // order.
                    b.Rows.Sort((x, y) => x.Seq.CompareTo(y.Seq));
                    // Blank row fields are filled from the bill header, so a row read without a
                    // bill number or date still displays them.
                    foreach (var row in b.Rows) { if (string.IsNullOrWhiteSpace(row.BillNo)) row.BillNo = b.BillNo; if (string.IsNullOrWhiteSpace(row.DateText)) { row.DateText = b.DateText; row.Date = b.Date; } if (string.IsNullOrWhiteSpace(row.Status)) { row.Status = b.Status; row.StatusText = b.StatusText; } if (string.IsNullOrWhiteSpace(row.Creator)) row.Creator = b.Creator; if (string.IsNullOrWhiteSpace(row.SourceBillNo)) row.SourceBillNo = b.SourceBillNo; if (string.IsNullOrWhiteSpace(row.Consignee)) row.Consignee = b.Consignee; }
                    result.Add(b);
                }
            return result;
        }

        /// <summary>
        /// Whitespace counts as empty, and "" comes back when every value is blank, so callers
        /// never get null.
        /// </summary>
        private static string FirstNonEmpty(params string[] vals)
        {
            foreach (var v in vals) if (!string.IsNullOrWhiteSpace(v)) return v;
            return "";
        }

        private static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime dt;
            // Invariant culture is tried first, then the current culture, and text neither can
            // parse gives null.
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParse(s, out dt)) return dt;
            return null;
        }
    }
}
