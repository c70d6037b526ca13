/*
 * Builds a reservation plan for sales-order lines that still lack stock. ScanAsync loads the order
 * pool and drops excluded, closed and fully covered lines. It then loads usable stock for the
 * configured warehouse, keyed by material code plus normalized attribute. It can replay
 * reserve-bill histories concurrently to flag order lines whose reservation was manually released
 * or lent out. After that it assigns each candidate a tier and applies the reservable-date rules,
 * and GreedyAllocate shares a private copy of the stock totals among the executable lines.
 * Counters, lists and log lines all accumulate in one ScanResult, and each log line is also passed
 * to the optional Progress callback.
 */
using System.Collections.Concurrent;
using DorriTix.Core.Api;
using DorriTix.Core.Io;
using DorriTix.Core.Models;
using Newtonsoft.Json.Linq;

namespace DorriTix.Core.Scan;

/// <summary>
/// 预留扫描器。
/// </summary>
public class ReserveScanner
{
    /// <summary>订单池查询字段。</summary>
    public static readonly string[] OrderFields =
    {
        "fbillhead_id", "fbillno", "fbilltype.fname", "fcustomerid.fname",
        "fapprovedate", "forderdate", "fcreatedate", "fdeliverydate",
        "fentry_id", "fentry_fseq", "fmtrlnumber", "fproductid.fname",
        "fattrinfo.fname", "fqty", "foutqty", "freturnqty", "freserveqty",
        "fisoutspot", "fpurqty", "fhqpurqty", "fpurinqty", "fstorehouseid.fname",
        "flinkpro", "fclosestatus_txt",
    };

    /// <summary>当前可用量字段。</summary>
    public static readonly string[] StockFields =
    {
        "fmtrlnumber", "fmaterialid.fname", "fattrinfo", "fattrinfo.fname",
        "fstorehouseid.fname", "fstockqty", "fstockusableqty", "fstockreserveqty",
    };

    /// <summary>预留单字段。</summary>
    public static readonly string[] ReserveBillFields =
    {
        "fbillhead_id", "fbillno", "fsourcenumber", "fsourcepkid", "fcreatedate", "fcreatorid_fname",
    };

    /// <summary>
    /// Both dependencies are required; the constructor rejects null for either, so the scan methods
    /// never null-check them.
    /// </summary>
    private readonly YdjApiClient _api;
    private readonly ToolConfig _cfg;

    /// <summary>进度回调。</summary>
    public Action<string>? Progress { get; set; }

    public ReserveScanner(YdjApiClient api, ToolConfig cfg)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
        // Normalize runs on the caller's config object itself, so the caller sees any values it
        // adjusts.
        _cfg.Normalize();
    }

    /// <summary>执行扫描（只读，不写回）。</summary>
    public async Task<ScanResult> ScanAsync(CancellationToken ct = default)
    {
        var res = new ScanResult { StartedAt = DateTime.Now };

        // ─────── 1) 订单池 ───────
        Log(res, "拉取订单池…");
        // Only approved orders whose close status is normal enter the pool; each returned row is
        // one order entry line, carrying its header fields repeated.
        var orderReq = new QueryRequest { PageCount = _cfg.PageSize }.Where("fstatus.fenumitem", "=", "已审核").Where("fclosestatus_txt", "=", "正常").Fields(OrderFields);
        var orderRes = await _api.QueryAsync("ydj_order", orderReq, ct).ConfigureAwait(false);
        // An empty pool is treated as an error, not as a valid empty scan; the server message is
        // used when present, otherwise the text points to account permissions.
        if (orderRes.Count == 0)
            throw new YdjApiException("订单池查询无数据：" + (string.IsNullOrEmpty(orderRes.Message) ? "请检查账号权限" : orderRes.Message));

        // 去重缓存单头信息（同一 order billId 会出现在很多分录行上，去重取首个非空值）
        var hdrByBillId = new Dictionary<string, HeaderInfo>();
        foreach (var r in orderRes.Rows)
        {
            var bid = r.Str("fbillhead_id");
            if (string.IsNullOrEmpty(bid)) continue;
            if (!hdrByBillId.TryGetValue(bid, out var h))
            {
                h = new HeaderInfo();
                hdrByBillId[bid] = h;
            }
            // Each header field keeps the first non-empty value seen for that bill, so a blank on
            // an early line is filled from a later line of the same bill.
            if (string.IsNullOrEmpty(h.BillNo)) h.BillNo = r.Str("fbillno");
            if (string.IsNullOrEmpty(h.BillType)) h.BillType = r.Str("fbilltype_fname");
            if (string.IsNullOrEmpty(h.Customer)) h.Customer = r.Str("fcustomerid_fname");
            if (string.IsNullOrEmpty(h.ApproveDate)) h.ApproveDate = Cut10(r.Str("fapprovedate"));
            if (string.IsNullOrEmpty(h.DeliveryDate)) h.DeliveryDate = Cut10(r.Str("fdeliverydate"));
            if (string.IsNullOrEmpty(h.CloseStatus)) h.CloseStatus = r.Str("fclosestatus_txt");
        }
        res.BillCount = hdrByBillId.Count;
        res.EntryCount = orderRes.Count;
        Log(res, $"  订单 {hdrByBillId.Count} 单 / 分录 {orderRes.Count} 行");

        // ─────── 2) 建分录候选（V6 / 已退货 / gap<=0 剔除）───────
        var cutoff = DateTime.Now.Date.AddDays(-_cfg.OldOrderDays);
        var candidates = new List<ReserveCandidate>();
        foreach (var r in orderRes.Rows)
        {
            var billId = r.Str("fbillhead_id");
            hdrByBillId.TryGetValue(billId, out var h);
            // Rows with an empty bill id were never cached, so they get a blank header and fall
            // back to their own row values below.
            h ??= new HeaderInfo();

            // The exclusion applies only when ExcludeBillType is configured; a blank setting
            // excludes nothing.
            if (!string.IsNullOrEmpty(_cfg.ExcludeBillType) && h.BillType == _cfg.ExcludeBillType)
            {
                res.SkippedV6Rows++;
                continue;
            }

            var e = new OrderEntry
            {
                BillHeadId = billId,
                BillNo = string.IsNullOrEmpty(h.BillNo) ? r.Str("fbillno") : h.BillNo,
                BillType = h.BillType,
                Customer = h.Customer,
                ApproveDate = string.IsNullOrEmpty(h.ApproveDate) ? Cut10(r.Str("fapprovedate")) : h.ApproveDate,
                EntryId = r.Str("fentry_id"),
                FSeq = (int)r.Num("fentry_fseq"),
                MaterialCode = r.Str("fmtrlnumber").Trim(),
                ProductName = r.Str("fproductid_fname"),
                Attr = NormAttrRow(r),
                Qty = r.Num("fqty"),
                OutQty = r.Num("foutqty"),
                ReturnQty = r.Num("freturnqty"),
                ReserveQty = r.Num("freserveqty"),
                IsOutSpot = IsTrue(r.Str("fisoutspot")),
                PurQty = r.Num("fpurqty"),
                Warehouse = r.Str("fstorehouseid_fname"),
                DeliveryDate = string.IsNullOrEmpty(h.DeliveryDate) ? Cut10(r.Str("fdeliverydate")) : h.DeliveryDate,
                LinkPro = r.Str("flinkpro"),
                CloseStatus = string.IsNullOrEmpty(h.CloseStatus) ? r.Str("fclosestatus_txt") : h.CloseStatus,
            };
            // Lines with no shortfall are dropped before the closed checks, so the
            // skipped-returned and skipped-delivered counters only count lines that still had a
            // positive gap.
            if (e.Gap <= 0) continue;
            if (e.IsReturnedClosed) { res.SkippedReturnedRows++; continue; }
            if (e.IsDeliveredClosed) { res.SkippedDeliveredRows++; continue; }

            candidates.Add(new ReserveCandidate { Entry = e });
        }
        res.GapRows = candidates.Count;
        // cutoff is today's midnight minus OldOrderDays, e.g. OldOrderDays = 30 gives the date 30
        // days back; OldRows counts candidates that IsOld reports as old against that date.
        res.OldRows = candidates.Count(c => c.Entry.IsOld(cutoff));
        Log(res, $"  剔除 V6 {res.SkippedV6Rows} 行 · 已退货 {res.SkippedReturnedRows} 行 · 已出库/已送货/已推出库/整单关闭 {res.SkippedDeliveredRows} 行 · 缺口>0 {res.GapRows} 行（老单 {res.OldRows} 行）");

        // ─────── 3) 当前可用量（每次重拉） ───────
        Log(res, $"拉取「{_cfg.Warehouse}」可用量…");
        // Stock is pulled fresh on every scan, and only rows with usable quantity above zero are
        // requested.
        var stockReq = new QueryRequest { PageCount = _cfg.PageSize }.Where("fstorehouseid.fname", "=", _cfg.Warehouse).Where("fstockusableqty", ">", 0).Fields(StockFields);
        var stockRes = await _api.QueryAsync("rpt_stocksynthesize", stockReq, ct).ConfigureAwait(false);

        // Keys join code and attribute with a separator character, using ordinal comparison, so
        // attribute text must match exactly after normalization.
        var usable = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var r in stockRes.Rows)
        {
            var code = r.Str("fmtrlnumber").Trim();
            var attr = NormAttrRow(r);
            var k = Key(code, attr);
            // Several stock rows can share one code+attribute key; their usable quantities are
            // summed, e.g. rows of 3 and 5 give 8.
            if (!usable.ContainsKey(k)) usable[k] = 0;
            usable[k] += r.Num("fstockusableqty");
        }
        res.StockRowCount = stockRes.Count;
        res.StockKeyCount = usable.Count;
        Log(res, $"  {stockRes.Count} 行 / {usable.Count} 个「编码+属性」");

        // ─────── 4) 释放台账扫描（可关闭） ───────
        var released = new HashSet<ReleaseKey>();
        var borrowed = new HashSet<ReleaseKey>();
        // With the ledger scan off, both sets stay empty, so no candidate is marked Released or
        // IsBorrowed and the OldReleased tier cannot be chosen.
        if (_cfg.ScanReleaseLedger)
        {
            Log(res, "扫释放台账（最慢的一步）…");
            (released, borrowed) = await ScanReleaseLedgerAsync(res, ct).ConfigureAwait(false);
        }
        else
        {
            Log(res, "已跳过释放台账（配置关闭）——档 2 将为空");
        }

        // ─────── 5) 套释放标志 + 档位 ───────
        var today = DateTime.Now.Date;
        foreach (var c in candidates)
        {
            var k = Key(c.MaterialCode, c.Attr);
            // A candidate with no matching stock key gets Usable = 0, which keeps it out of the
            // executables.
            c.Usable = usable.TryGetValue(k, out var u) ? u : 0;
            var rk = new ReleaseKey(c.BillNo, c.MaterialCode, c.Attr);
            c.Released = released.Contains(rk);
            // Released takes precedence: a key found in both sets counts only as released, never
            // as borrowed.
            c.IsBorrowed = !c.Released && borrowed.Contains(rk);
            // DecideTier reads Released, so the flags must be set before this call.
            c.Tier = DecideTier(c, cutoff);
            if (c.Released) res.ReleasedMatchedRows++;
            if (c.IsBorrowed)
            {
                res.BorrowedRows++;
                res.BorrowedQty += c.Gap;
            }

            // 老单已到货但已过「交货日期+N」：预留起算日改用今天——RebasedOld
            var rebased = c.Entry.IsOld(cutoff) && c.Usable > 0
                          && !c.Entry.IsReservable(_cfg.ReserveValidDays, today);
            // Rebasing applies only to old lines that have stock now but fail the reservable check
            // on their normal date; their anchor becomes today, and every other line keeps an
            // empty anchor.
            c.RebasedOld = rebased;
            c.ReserveAnchorDate = rebased ? today.ToString("yyyy-MM-dd") : "";
            // CanReserve and ReserveUntil are recomputed with the rebased flag, so a rebased line
            // can become reservable again.
            c.CanReserve = c.Entry.IsReservable(_cfg.ReserveValidDays, today, rebased);
            c.ReserveUntil = c.Entry.ReserveUntil(_cfg.ReserveValidDays, today, rebased);
            if (rebased) res.RebasedOldRows++;
            if (!c.CanReserve) res.UnreservableRows++;
        }

        foreach (var c in candidates) res.Candidates.Add(c);

        // Executables need stock and must not be lent out; every candidate, executable or not, is
        // already in res.Candidates.
        IEnumerable<ReserveCandidate> basic = candidates.Where(c => c.Usable > 0 && !c.IsBorrowed);
        // The CanReserve filter applies only when OnlyReservable is on and AutoRenewOldOrders is
        // off; with auto-renew on, unreservable lines stay in the list.
        if (_cfg.OnlyReservable && !_cfg.AutoRenewOldOrders)
            basic = basic.Where(c => c.CanReserve);
        foreach (var c in basic) res.Executables.Add(c);

        if (res.RebasedOldRows > 0)
            Log(res, $"  v1.7.8 货后到重新起算：{res.RebasedOldRows} 行（老单+仓库已到货，预留起算日改用今天，不再用过期交货日期；不改动订单）");
        if (res.UnreservableRows > 0)
            Log(res, $"  注意：{res.UnreservableRows} 行「交货日期+{_cfg.ReserveValidDays}天」已过期" +
                     (res.RebasedOldRows > 0 ? "，其中「货后到」的行已重新起算并保留；其余（无货/在途）仍剔除"
                                              : (_cfg.AutoRenewOldOrders ? "，将自动续期（改写订单交货日期为今天）后再预留"
                                                                           : (_cfg.OnlyReservable ? "，服务端不允许预留 —— 已从执行清单剔除" : "，仍保留在清单中"))));
        if (res.BorrowedRows > 0)
            Log(res, $"  借出待还 {res.BorrowedRows} 行 / {res.BorrowedQty:0.##} 件 —— 已被「释放借货」借走，不参与补录");

        // ─────── 6) 4 档分布报告 ───────
        foreach (var t in new[] { Tier.SpotNoPur, Tier.OldReleased, Tier.Either, Tier.NotSpotPur })
        {
            // Borrowed lines are left out of every tier's totals, matching their exclusion from
            // the executables.
            var gapAll = candidates.Where(c => c.Tier == t && !c.IsBorrowed).ToList();
            // Hit rows need stock and, when OnlyReservable is on, CanReserve; this filter does not
            // look at AutoRenewOldOrders.
            var hit = gapAll.Where(c => c.Usable > 0 && (!_cfg.OnlyReservable || c.CanReserve)).ToList();
            res.TierGapRows[t] = gapAll.Count;
            res.TierGapQty[t] = gapAll.Sum(c => c.Gap);
            res.TierHitRows[t] = hit.Count;
            res.TierHitQty[t] = hit.Sum(c => c.Gap);
        }

        // The tier report above still includes NotSpotPur; ExecuteTier4 only changes what
        // GreedyAllocate picks.
        if (!_cfg.ExecuteTier4)
            Log(res, $"档4（在途未到货）未参与执行 —— config.json 里 executeTier4=false");

        // Allocation must come last, because it sorts and consumes res.Executables as built above.
        GreedyAllocate(res, usable);

        res.FinishedAt = DateTime.Now;
        Log(res, $"扫描完成：可执行 {res.Executables.Count} 行 · 可补 {res.AllocatedTotal:0.##} 件（{res.TruncatedRows} 行被可用量截断）");
        return res;
    }

    private async Task<(HashSet<ReleaseKey> released, HashSet<ReleaseKey> borrowed)>
        ScanReleaseLedgerAsync(ScanResult res, CancellationToken ct)
    {
        // Only reserve bills whose source type is the sales order are read; fsourcenumber on each
        // bill later serves as the order bill number in the key.
        var req = new QueryRequest { PageCount = _cfg.PageSize }.Where("fsourcetype", "=", "ydj_order").Fields(ReserveBillFields);
        var first = await _api.QueryAsync("stk_reservebill", req, ct).ConfigureAwait(false);

        // Bills without a header id are dropped, since the id is needed to fetch the full bill.
        var bills = first.Rows
                         .Where(r => !string.IsNullOrWhiteSpace(r.Str("fbillhead_id")))
                         .ToList();
        res.ReleaseBillTotal = bills.Count;
        Log(res, $"  预留单 {bills.Count} 张，并发 {_cfg.MaxParallel} 逐单取明细");

        var bagReleased = new ConcurrentBag<ReleaseKey>();
        var bagBorrowed = new ConcurrentBag<ReleaseKey>();
        // The semaphore caps concurrent detail fetches at MaxParallel, while one task per bill is
        // created up front.
        var sem = new SemaphoreSlim(_cfg.MaxParallel);
        var done = 0;
        var failed = 0;
        var tasks = new List<Task>();

        foreach (var row in bills)
        {
            var pk = row.Str("fbillhead_id");
            var srcNo = row.Str("fsourcenumber");
            tasks.Add(Task.Run(async () =>
            {
                await sem.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Each bill is fetched whole to reach its entry lines and their detail
                    // history.
                    var dto = await _api.ModifyAsync("stk_reservebill", pk, ct).ConfigureAwait(false);
                    // Entries are read from fentity, with fentry as a fallback; a bill with
                    // neither is skipped without counting as a failure.
                    var entries = dto["fentity"] as JArray ?? dto["fentry"] as JArray;
                    if (entries == null) return;
                    foreach (var e in entries)
                    {
                        var fdetail = e["fdetail"] as JArray;
                        if (fdetail == null || fdetail.Count == 0) continue;

                        // 按 foptime 升序回放：增减抵消之后仍 >0 的预留尚在，跳过
                        double net = 0;
                        int manRel = 0, manBorrow = 0;
                        // Details are replayed in foptime order, compared as text.
                        foreach (var d in fdetail.OrderBy(x => Convert.ToString(x["foptime"])))
                        {
                            var dir = RefName(d["fdirection_d"]);
                            var desc = RefName(d["fopdesc"]);
                            var note = Convert.ToString(d["freservenote"] ?? "") ?? "";
                            var q = ToDouble(d["fqty_d"]);
                            // Rows whose direction is 增 add their quantity and every other
                            // direction subtracts it, e.g. +5 then -5 nets to 0, meaning nothing
                            // is still held.
                            net += dir == "增" ? q : -q;
                            if (desc == "手工释放")
                            {
                                if (note.IndexOf("借货", StringComparison.Ordinal) >= 0) manBorrow++;
                                else manRel++;
                            }
                        }
                        // A net above the small tolerance means stock is still reserved for this
                        // entry, so it is neither released nor borrowed.
                        if (net > 0.001) continue;

                        // 分录字段在 fentity（不是 fdetail[].f<mat>）
                        var mat = Str(e["fmtrlnumber"]).Trim();
                        var attr = NormAttrToken(e["fattrinfo"]);
                        // The key uses the bill's source number with the entry's own material and
                        // attribute, matching the ReleaseKey built from each candidate in step 5.
                        var k = new ReleaseKey(srcNo, mat, attr);
                        // A manual release whose note contains 借货 counts as borrowed; any other
                        // manual release counts as released, and released wins if an entry has
                        // both.
                        if (manRel > 0) bagReleased.Add(k);
                        else if (manBorrow > 0) bagBorrowed.Add(k);
                    }
                }
                catch (Exception)
                {
                    // 单张失败不阻断
                    Interlocked.Increment(ref failed);
                }
                finally
                {
                    // The done counter is bumped in finally, so failed bills also count toward
                    // progress.
                    sem.Release();
                    var n = Interlocked.Increment(ref done);
                    // A progress line is logged every 500 finished bills, e.g. at 500 and 1000 of
                    // 1200.
                    if (n % 500 == 0) Log(res, $"  进度 {n}/{bills.Count}");
                }
            }, ct));
        }
        // All fetches finish before the failure count is read and the bags are turned into sets.
        await Task.WhenAll(tasks).ConfigureAwait(false);
        res.ReleaseBillFailed = failed;

        // The bags can hold the same key from several bills; the sets keep one of each for the
        // lookups in step 5.
        var releasedSet = new HashSet<ReleaseKey>();
        foreach (var k in bagReleased) releasedSet.Add(k);
        var borrowedSet = new HashSet<ReleaseKey>();
        foreach (var k in bagBorrowed) borrowedSet.Add(k);
        res.ReleasedKeyCount = releasedSet.Count;
        res.BorrowedKeyCount = borrowedSet.Count;
        Log(res, $"  台账：真撤单 {releasedSet.Count} 组 / 借出待还 {borrowedSet.Count} 组（失败 {failed} 张）");
        return (releasedSet, borrowedSet);
    }

    // 档位判定
    private static Tier DecideTier(ReserveCandidate c, DateTime cutoff)
    {
        // A line with no purchase quantity (PurQty zero or less) counts as not purchased.
        var spot = c.Entry.IsOutSpot;
        var nopur = c.Entry.PurQty <= 0;
        // The checks run in order: a spot line with no purchase is SpotNoPur even if it is old and
        // released.
        if (spot && nopur) return Tier.SpotNoPur;
        // OldReleased needs both an old line and a release found in the ledger.
        if (c.Entry.IsOld(cutoff) && c.Released) return Tier.OldReleased;
        // Non-spot lines with purchase quantity fall to NotSpotPur; the mixed cases end up as
        // Either.
        if (!spot && !nopur) return Tier.NotSpotPur;
        return Tier.Either;
    }

    private void GreedyAllocate(ScanResult res, Dictionary<string, double> usable)
    {
        // The pool is a copy, so allocation never changes the stock totals in the usable
        // dictionary.
        var pool = new Dictionary<string, double>(usable, StringComparer.Ordinal);
        // Lines with stock sort first, then by the Tier enum's numeric value, then by approval
        // date as text with blanks sent last by a high placeholder, and then by bill number;
        // NotSpotPur is picked only when ExecuteTier4 is on.
        var pick = res.Executables.Where(c => _cfg.ExecuteTier4 || c.Tier != Tier.NotSpotPur).OrderByDescending(c => c.Usable > 0).ThenBy(c => c.Tier).ThenBy(c => string.IsNullOrEmpty(c.ApproveDate) ? "9999-99-99" : c.ApproveDate, StringComparer.Ordinal).ThenBy(c => c.BillNo, StringComparer.Ordinal).ToList();

        double total = 0;
        int truncated = 0;
        foreach (var c in pick)
        {
            var k = Key(c.MaterialCode, c.Attr);
            var remain = pool.TryGetValue(k, out var v) ? v : 0;
            // A line whose key is already used up is still recorded in Allocated, with zero
            // quantity and marked truncated.
            if (remain <= 0)
            {
                c.AllocQty = 0;
                c.Truncated = true;
                truncated++;
                res.Allocated.Add(c);
                continue;
            }
            // Worked example: a pool of 10 with three gaps of 6 gives 6, then 4 (truncated), then
            // 0 (truncated).
            var alloc = Math.Min(c.Gap, remain);
            c.AllocQty = alloc;
            pool[k] = remain - alloc;
            total += alloc;
            // The 1e-6 tolerance keeps floating-point rounding from flagging a fully covered line
            // as truncated.
            if (alloc < c.Gap - 1e-6)
            {
                c.Truncated = true;
                truncated++;
            }
            res.Allocated.Add(c);
        }
        res.AllocatedTotal = total;
        res.TruncatedRows = truncated;
    }

    /// <summary>
    /// Every message goes both into the result's log list and to the optional callback.
    /// </summary>
    private void Log(ScanResult res, string msg)
    {
        res.Logs.Add(msg);
        Progress?.Invoke(msg);
    }

    private static string Key(string code, string attr) => code + "\x01" + attr;

    /// <summary>
    /// Keeps the first 10 characters, e.g. a "yyyy-MM-ddTHH:mm:ss" value becomes "yyyy-MM-dd";
    /// shorter text is returned as is, and null becomes empty.
    /// </summary>
    private static string Cut10(string s) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length >= 10 ? s[..10] : s);

    private static bool IsTrue(string v)
    {
        // Only "1", "true", "y" and "yes" count as true, in any case and ignoring outer spaces;
        // null and anything else are false.
        var t = (v ?? "").Trim().ToLowerInvariant();
        return t is "1" or "true" or "y" or "yes";
    }

    /// <summary>判断属性值是否为空（不同端口格式不一致，统一空白/None/nan/{}）。</summary>
    private static bool IsBlankAttr(string? s) =>
        string.IsNullOrWhiteSpace(s) || s == "None" || s == "nan" || s == "{}" || s == "{ }";

    /// <summary>
    /// 取一行里的属性值：先取 fattrinfo_fname，为空时回退到 fattrinfo。
    /// </summary>
    private static string NormAttrRow(RowData r)
    {
        // Blank markers from either field normalize to "", so the order and stock keys agree on
        // "no attribute".
        var v = r.Str("fattrinfo_fname");
        if (IsBlankAttr(v)) v = r.Str("fattrinfo");
        if (IsBlankAttr(v)) v = "";
        return (v ?? "").Trim();
    }

    /// <summary>
    /// 属性值可能是字符串（扁平 _fname）或引用字典 {fnumber,name,...}；统一成 name 文本再规范化。
    /// </summary>
    private static string NormAttrToken(JToken? t)
    {
        // Reference objects resolve to their name text first; "None" and "nan" then become empty.
        var v = RefName(t);
        if (v == "None" || v == "nan") v = "";
        return (v ?? "").Trim();
    }

    /// <summary>
    /// 引用字典取 fname/name/fnumber；其余原样 ToString。
    /// 扁平口的 _fname 有时返回 {}（JSON 空对象），此处必须返回 ""，
    /// 否则会把字面量「{}」写进报表与属性对齐键。
    /// </summary>
    private static string RefName(JToken? t)
    {
        // Null tokens give "", and a JObject with none of fname, name or fnumber also gives "".
        if (t == null || t.Type == JTokenType.Null) return "";
        if (t is JObject o)
        {
            // The lookup order is fname, then name, then fnumber, so the first key present wins.
            var name = o["fname"] ?? o["name"] ?? o["fnumber"];
            return name == null ? "" : name.ToString();
        }
        return t.ToString();
    }

    private static string Str(JToken? t) => RefName(t);

    /// <summary>
    /// Null, missing or unparsable values become 0, so a bad quantity silently counts as nothing in
    /// the net replay.
    /// </summary>
    private static double ToDouble(JToken? t)
    {
        if (t == null || t.Type == JTokenType.Null) return 0;
        // Parsing uses the invariant culture with NumberStyles.Any, so a dot is always the decimal
        // separator whatever the machine locale.
        if (!double.TryParse(t.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            return 0;
        return v;
    }

    /// <summary>单头信息缓存。</summary>
    private sealed class HeaderInfo
    {
        /// <summary>
        /// Each field holds the first non-empty value seen across the bill's lines and stays null
        /// if none had one.
        /// </summary>
        public string? BillNo;
        public string? BillType;
        public string? Customer;
        public string? ApproveDate;
        public string? DeliveryDate;
        public string? CloseStatus;
    }
}
