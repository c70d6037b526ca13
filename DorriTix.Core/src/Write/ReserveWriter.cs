/*
 * Tops up stock reservations on sales order lines, one line at a time, by driving the ERP's own
 * reservation dialog over its web API. ExecuteAsync first refreshes every candidate's live
 * quantities in one query, then feeds the candidates to ReserveAsync in paced batches. For each
 * line, ReserveAsync can first move an overdue delivery date to today through a locked edit
 * session. It then re-reads the line, opens the dialog, edits its fdetail rows to reach the target
 * total, submits, and re-reads freserveqty to verify. Every path ends in Finish, which logs the
 * ExecutionRecord and feeds the caller's callbacks. Page ids are cached per order head and reused
 * between the state read, the dialog and the submit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DorriTix.Core.Api;
using DorriTix.Core.Log;
using DorriTix.Core.Models;

namespace DorriTix.Core.Write
{
    /// <summary>
    /// 预留写入器：逐条为销售订单分录补录库存预留。
    ///
    /// 一次完整往返：
    ///   打开编辑会话 → 抓 pageid + 当前 uiData
    ///   → 打开预留对话框（dynamic/stk_reservedialog）
    ///   → 把"目标总量与对话框已预留量的差"写入对话框返回的 fdetail（差为正新增一行方向"增"；
    ///     差为负则下调"未落库"增行）→ 提交 reserveinventory → 回查 freserveqty。
    /// </summary>
    public sealed class ReserveWriter
    {
        // 预留明细行固定用这套可用库存状态。
        private const string StockStatusId = "311858936800219137";
        /// <summary>
        /// The id, number and name go together as one reference object built by RefWithColor for each
        /// appended fdetail row. They are never looked up from the server.
        /// </summary>
        private const string StockStatusNo = "KCZT_SYS_01";
        private const string StockStatusName = "可用";
        /// <summary>
        /// Sent verbatim as parentFormParam when opening the dialog. Its mappings fill the dialog's
        /// fplanqty and fqty from fqty-foutqty+freturnqty, the same formula GetEntryStateAsync uses
        /// for Need. PlanQtyOf later reads that fplanqty back.
        /// </summary>
        private const string ParentFormParam = "{\"activeEntityKey\":\"fentry\",\"fieldMappings\":[{\"id\":\"fmaterialid\",\"name\":\"商品\",\"mapType\":0,\"srcFieldId\":\"fproductid\"},{\"id\":\"fattrinfo\",\"name\":\"辅助属性\",\"mapType\":0,\"srcFieldId\":\"fattrinfo\"},{\"id\":\"fcustomdesc\",\"name\":\"定制说明\",\"mapType\":0,\"srcFieldId\":\"fcustomdes_e\"},{\"id\":\"funitid\",\"name\":\"基本单位\",\"mapType\":0,\"srcFieldId\":\"funitid\"},{\"id\":\"fbizunitid\",\"name\":\"库存单位\",\"mapType\":0,\"srcFieldId\":\"fbizunitid\"},{\"id\":\"fplanqty\",\"name\":\"需求数量\",\"mapType\":1,\"srcFieldId\":\"fqty-foutqty+freturnqty\"},{\"id\":\"fqty\",\"name\":\"计划预留数量\",\"mapType\":1,\"srcFieldId\":\"fqty-foutqty+freturnqty\"},{\"id\":\"fstorehouseid\",\"name\":\"仓库\",\"mapType\":0,\"srcFieldId\":\"fstorehouseid\"},{\"id\":\"fstorelocationid\",\"name\":\"仓位\",\"mapType\":0,\"srcFieldId\":\"fstorelocationid\"},{\"id\":\"fstockstatus\",\"name\":\"库存状态\",\"mapType\":0,\"srcFieldId\":\"fstockstatus\"},{\"id\":\"fmtono\",\"name\":\"物流跟踪号\",\"mapType\":0,\"srcFieldId\":\"fmtono\"}]}";

        /// <summary>
        /// Every HTTP call goes through this client. AppendDetailRow also takes the operator id
        /// from its Uid.
        /// </summary>
        private readonly YdjApiClient _api;
        /// <summary>
        /// Supplies the warehouse reference, the page size, the auto-renew switch and the
        /// reserve-valid days used in messages.
        /// </summary>
        private readonly ToolConfig _cfg;
        /// <summary>
        /// Receives one Record per candidate through Finish, plus the run header and summary text.
        /// </summary>
        private readonly ExecutionLogger _log;
        // ERP 网页端正在占着这笔单据的编辑会话（"不允许打开多次"）时置位 —
        // 剩余需续期的条目立即跳过，而非继续徒劳地请求。
        private bool _editSessionBlocked;
        /// <summary>
        /// Sequence number stamped on each record. ReserveAsync increments it with Interlocked, and
        /// ExecuteAsync resets it to 0 at the start of every run.
        /// </summary>
        private int _seq;

        /// <summary>进度回调（显示层订阅）：输出一行中文摘要。</summary>
        public Action<string> Progress { get; set; }
        /// <summary>逐条执行记录回调（显示层订阅，用于汇总表与日志栏）。</summary>
        public Action<ExecutionRecord> RecordCallback { get; set; }

        /// <summary>
        /// 逐条处理后的回调：参数为（已遍历条数，总条数）。
        /// 显示层可消费该回调来驱动进度条（亦可忽略）。
        /// </summary>
        public Action<int, int> QuantityProgress { get; set; }

        // 单据 PK → 最近一次编辑会话的 pageId。
        private readonly Dictionary<string, string> _pageIdCache = new Dictionary<string, string>(StringComparer.Ordinal);
        // 同一张单据在同一轮补录里只续期一次：逾期条目都指向同一个表头 PK，
        // 成功续期后记入，本轮其余条目直接沿用。
        private readonly HashSet<string> _renewedOrders = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards reads and writes of _renewedOrders.
        /// </summary>
        private readonly object _renewLock = new object();

        /// <summary>
        /// All three dependencies are required. The config is normalized once here, before any
        /// method reads it.
        /// </summary>
        public ReserveWriter(YdjApiClient api, ToolConfig cfg, ExecutionLogger logger)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _log = logger ?? throw new ArgumentNullException(nameof(logger));
            _cfg.Normalize();
        }

        /// <summary>
        /// 对单条候选执行预留补录。
        /// dryRun=true 时只构造请求不发送。
        /// 单条内部异常被捕获入记录，不向上抛。
        ///
        /// 执行链（任一判定不满足即"跳过并记原因"）：
        ///  1) 基础判定（CanReserve / 已了结）→ 2) 预筛缺口 → 3) 开预留对话框 → 4) 改写行
        ///  → 5) 提交 → 6) 回查 freserveqty 校验。
        ///
        /// 写入量取候选的 AllocQty 与实时缺口中的较小者。
        /// </summary>
        public async Task<WriteOutcome> ReserveAsync(ReserveCandidate c, bool dryRun, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            // Pre-filled from the candidate so that even an early skip or failure produces a full
            // log row. Later steps overwrite the PKs, quantities and names with live server
            // values.
            var rec = new ExecutionRecord
            {
                Seq = Interlocked.Increment(ref _seq),
                OrderNo = c.BillNo,
                Customer = c.Customer,
                EntryPk = c.Entry?.EntryId,
                BillHeadPk = c.Entry?.BillHeadId,
                MaterialCode = c.MaterialCode,
                ProductName = c.Entry?.ProductName,
                Attr = c.Attr,
                Warehouse = _cfg.Warehouse,
                ApproveDate = c.ApproveDate,
                TierText = c.TierText,
            };
            // The outcome carries Mode, Ok, NoRequest and Delta back to ExecuteAsync, which counts
            // them in CountOutcome.
            var outcome = new WriteOutcome();

            // Every exception below is turned into a FAIL record by the outer catch, so one bad
            // line never aborts the batch. This includes a cancellation raised inside an API call.
            try
            {
                // —— 可预留区间已过：开启自动续期时先把交货日期改到今天并保存，否则跳过 ——
                if (!c.CanReserve)
                {
                    // With auto-renew on, an overdue line is not skipped. Its order's delivery
                    // date is saved as today first, and the line then continues through the normal
                    // reservation steps.
                    if (_cfg.AutoRenewOldOrders)
                    {
                        // ERP 网页端占用了单据编辑会话：续期路径已不可用，剩余条目直接跳过。
                        if (_editSessionBlocked)
                        {
                            // Marked NoRequest, so ExecuteAsync counts it as pre-skipped and it
                            // takes no batch quota.
                            rec.Mode = "SKIP";
                            rec.Note = "编辑会话被 ERP 网页端占用，已跳过（请关闭网页端/订单编辑页后重跑续期）";
                            outcome.Mode = "SKIP";
                            outcome.NoRequest = true;
                            outcome.Message = rec.Note;
                            return Finish(rec, outcome, sw);
                        }

                        // The head PK is needed to open the edit session. When the candidate lacks
                        // it, FindBillHeadPkAsync looks it up by bill number.
                        var hpk = c.Entry?.BillHeadId;
                        if (string.IsNullOrWhiteSpace(hpk))
                            hpk = await FindBillHeadPkAsync(c.BillNo, ct).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(hpk))
                        {
                            rec.Mode = "FAIL";
                            rec.Note = "找不到订单 " + c.BillNo + " 的表头PK，无法续期";
                            outcome.Mode = "FAIL";
                            outcome.Message = rec.Note;
                            return Finish(rec, outcome, sw);
                        }

                        // 同一张单据只续期一次；续期出错则不记入，下次重试。
                        bool renewedAlready;
                        // Several overdue lines can share one order head. Checking the set first
                        // means only the first of them triggers a save.
                        lock (_renewLock) { renewedAlready = _renewedOrders.Contains(hpk); }
                        if (!renewedAlready)
                        {
                            // RenewOrderDeliveryDateAsync never throws; every failure arrives as
                            // Ok=false with a message. A failed head is not added to the set, so
                            // the next line of the same order retries.
                            var ren = await RenewOrderDeliveryDateAsync(hpk, ct).ConfigureAwait(false);
                            if (ren.Ok)
                            { lock (_renewLock) { _renewedOrders.Add(hpk); } }

                            if (!ren.Ok)
                            {
                                // 会话被 ERP 网页端占着：记明确提示，
                                // 标记本轮续期路径已不可用，剩余条目直接跳过（见上方检查）。
                                if (ren.Message.Contains("不允许打开多次"))
                                {
                                    // The message text comes from OpenEditSessionAsync's
                                    // "打开编辑会话被拒" exception, which is caught in the renewal. Once
                                    // set, the flag makes every later overdue candidate in this
                                    // run take the early SKIP branch above.
                                    _editSessionBlocked = true;
                                    _log?.Info("ERP 网页端占用了「销售合同」编辑会话 —— 其余老单已跳过、未做任何改动，关掉网页端（或订单编辑页）后重跑续期即可", forceFlush: true);
                                }
                                rec.Mode = "FAIL";
                                rec.Note = "老单续期失败：" + ren.Message + "（未提交预留，订单未改动）";
                                outcome.Mode = "FAIL";
                                outcome.Message = rec.Note;
                                return Finish(rec, outcome, sw);
                            }
                            // Only the display dates are recorded here. c.DeliveryDate is not
                            // changed, and processing goes on to the live state read.
                            rec.RenewFrom = c.DeliveryDate;
                            rec.RenewTo = DateTime.Today.ToString("yyyy-MM-dd");
                            rec.Note = "老单续期：交货日期 " + rec.RenewFrom + " → " + rec.RenewTo + "（已保存）";
                        }
                        else
                        {
                            // A later line of an already renewed order records the same from and
                            // to dates without saving again.
                            rec.RenewFrom = c.DeliveryDate;
                            rec.RenewTo = DateTime.Today.ToString("yyyy-MM-dd");
                            rec.Note = "老单续期（本单已在本轮续期过）";
                        }
                    }
                    else
                    {
                        rec.Mode = "SKIP";
                        rec.Note = "不可预留：交货日期 " + c.DeliveryDate + " + " + _cfg.ReserveValidDays + " 天 = " + c.ReserveUntil + "，已早于今天（服务端规则）";
                        outcome.Mode = "SKIP"; outcome.NoRequest = true; outcome.Message = rec.Note;
                        return Finish(rec, outcome, sw);
                    }
                }

                // Uses the candidate's cached close state, which RefreshEntryGapsAsync may have
                // just updated, so no request is needed for this skip.
                if (c.Entry != null && c.Entry.IsDeliveredClosed)
                {
                    rec.Mode = "SKIP";
                    rec.Note = "已了结：流程「" + c.Entry.LinkPro + "」/ 关闭状态「" + c.Entry.CloseStatus + "」，货已出库或整单关闭，不补预留";
                    outcome.Mode = "SKIP"; outcome.NoRequest = true; outcome.Message = rec.Note;
                    return Finish(rec, outcome, sw);
                }

                // —— 预筛：缺口 ≤ 0 表示清单已过期或已被补录 ——
                if (c.Entry != null && c.Entry.Gap <= 1e-9)
                {
                    // Gap comes from the pre-run refresh. A stale or already filled line stops
                    // here without touching the server and counts as pre-skipped.
                    rec.Mode = "SKIP";
                    rec.Note = "预筛：实时缺口 " + N(c.Entry.Gap) + " ≤ 0（清单已过期或已被补录）";
                    outcome.Mode = "SKIP"; outcome.NoRequest = true; outcome.Message = rec.Note;
                    return Finish(rec, outcome, sw);
                }

                // —— 读实时状态（ModifyFull 直取）——
                var st = await GetEntryStateAsync(c.Entry, ct).ConfigureAwait(false);
                // From here on, the live values returned by ModifyFull replace the candidate's
                // snapshot. The PKs matter most, because the dialog and the submit use them.
                rec.BillHeadPk = st.BillHeadPk;
                rec.EntryPk = st.EntryPk;
                rec.NeedBefore = st.Need;
                rec.ReserveBefore = st.ReserveQty;
                rec.GapBefore = st.Gap;
                rec.MaterialCode = st.MaterialCode;
                // Falls back to the candidate's attribute and product name when the live entry's
                // are blank or a placeholder (see AttrOf).
                rec.Attr = string.IsNullOrWhiteSpace(st.Attr) ? c.Attr : st.Attr;
                rec.ProductName = !string.IsNullOrWhiteSpace(st.ProductName) ? st.ProductName : (c.Entry?.ProductName ?? "");

                // This skip is not NoRequest, because the ModifyFull read was already sent, so it
                // uses up batch quota.
                if (st.DeliveredClosed)
                {
                    rec.Mode = "SKIP"; rec.Note = "实时重查判定已了结（货已出库/整单关闭），不补预留";
                    outcome.Mode = "SKIP"; outcome.Message = rec.Note;
                    return Finish(rec, outcome, sw);
                }

                // —— 目标总量 = 已预留量 + 写入量 ——
                var allocQty = Math.Min(c.AllocQty, Math.Max(0.0, st.Gap));
                // allocQty is the candidate's planned quantity, capped by the live gap and floored
                // at 0. Example: AllocQty 5 and live gap 3 give 3; with 2 already reserved, the
                // target total is 5.
                rec.PlannedQty = allocQty;
                outcome.TargetTotal = st.ReserveQty + allocQty;

                // The quantity is zero when the live gap vanished between the refresh and now, or
                // when the candidate planned 0.
                if (allocQty <= 1e-9)
                {
                    rec.Mode = "SKIP";
                    rec.Note = st.Gap <= 1e-9 ? "实时缺口 " + N(st.Gap) + "，已无需求（可能已被补录）" : "建议写入量 0，跳过";
                    outcome.Mode = "SKIP"; outcome.Message = rec.Note;
                    return Finish(rec, outcome, sw);
                }

                // TargetTotal is an absolute amount, not an increment. The dialog edits below are
                // sized against it.
                rec.TargetTotal = st.ReserveQty + allocQty;

                // —— 开预留对话框 ——
                var uiData = await OpenDialogAsync(st.BillHeadPk, st.EntryPk, st.PageId, ct).ConfigureAwait(false);
                // The dialog puts this line's editing area in fentry[0]. Without it there is
                // nothing to edit or submit.
                var fe = FirstEntry(uiData);
                if (fe == null) { rec.Mode = "FAIL"; rec.Note = "预留对话框未返回分录数据（billData 为空）"; outcome.Mode = "FAIL"; outcome.Message = rec.Note; return Finish(rec, outcome, sw); }

                // Signed sum of the dialog's rows. It can exceed the live freserveqty when the
                // server pre-fills rows that are not yet stored.
                rec.DialogSumBefore = SumDetail(uiData);
                // PlanQtyOf returns -1 when the field is absent, which turns the check below off.
                // Otherwise a demand of 0, or a target above demand (say planQty 6 and target 7),
                // is skipped without submitting.
                var planQty = PlanQtyOf(fe);

                // 目标总量 ＞ 需求或需求为 0 ⇒ 判定已了结/无需补录，不提交
                if (planQty >= -1e-9 && (planQty <= 1e-9 || rec.TargetTotal > planQty + 1e-9))
                {
                    rec.Mode = "SKIP";
                    rec.Note = "服务端需求数量 " + N(planQty) + "（fplanqty），目标预留 " + N(rec.TargetTotal) + " 已超需求或需求为 0 —— 判定已了结/无需补录，不提交";
                    outcome.Mode = "SKIP"; outcome.Message = rec.Note;
                    return Finish(rec, outcome, sw);
                }

                // —— delta = 目标总量 − 对话框已预留量 ——
                var delta = rec.TargetTotal - rec.DialogSumBefore;
                // delta is the target minus the dialog sum. Example: target 5 and dialog sum 4
                // give +1, so one increase row of 1 is appended; a dialog sum of 7 gives -2, so 2
                // are trimmed from the pre-filled rows.
                rec.Adjust = delta;

                // The tolerance of 1e-9 treats floating-point noise as zero, so nearly equal sums
                // take the no-change branch.
                if (delta > 1e-9)
                {
                    // 预填行不够 → 追加一条方向"增"的预留行
                    AppendDetailRow(uiData, fe, delta);
                }
                else if (delta < -1e-9)
                {
                    // 差为负：只下调服务端预填的未落库增行（方向"增"且无 freservetrancepkid），
                    // 已落库的预留不动。
                    var need = -delta;
                    // Only unsaved increase rows are trimmed, newest first. The returned amount
                    // may be smaller than asked for.
                    var cut = DownAdjustDetail(fe, need);
                    // Adjust is overwritten with the amount actually trimmed, which can differ
                    // from delta when the rows run short.
                    rec.Adjust = -cut;   // 实际下调量
                    rec.Note = "可用量不足以按需求量预留：把服务端预填的未落库增行下调 " + N(cut) + " 件（目标总量 " + N(rec.TargetTotal) + "）";
                    // When the trim falls short, the dialog total would stay above the target.
                    // Submitting then could over-reserve, so the line is skipped.
                    if (cut < need - 1e-9)
                    {
                        // 可下调的未落库量不足，无法精确收敛到目标 —— 不提交。
                        rec.Mode = "SKIP";
                        rec.Note = "无法把预留量精确调整为 " + N(rec.TargetTotal) + "（可下调的未落库量不足，缺口 " + N(need) + " 件），为避免写多已跳过，请人工在网页端处理";
                        outcome.Mode = "SKIP"; outcome.Message = rec.Note;
                        return Finish(rec, outcome, sw);
                    }
                }
                else
                {
                    // delta == 0：
                    //  - 对话框求和 == 已生效预留 ⇒ 已达目标，跳过；
                    //  - 否则对话框含尚未落库的预填行，原样提交使其落库。
                    if (Math.Abs(rec.DialogSumBefore - st.ReserveQty) <= 1e-9)
                    {
                        // The dialog already equals the stored reservation and the target, so
                        // nothing is left to submit.
                        rec.Mode = "SKIP";
                        rec.Note = "已预留 " + N(st.ReserveQty) + " 已达目标 " + N(rec.TargetTotal) + "，无需提交";
                        outcome.Mode = "SKIP"; outcome.Message = rec.Note;
                        return Finish(rec, outcome, sw);
                    }
                    // Sums are equal to the target but larger than the stored amount. Submitting
                    // the dialog unchanged is what stores the pre-filled rows.
                    rec.Note = "对话框含服务端预填行（求和 " + N(rec.DialogSumBefore) + " ＞ 已生效预留 " + N(st.ReserveQty) + "），原样提交使其落库";
                }

                // —— 干跑：构造完整请求但不发送 ——
                if (dryRun)
                {
                    // A dry run keeps the trim or append already applied to uiData, so the
                    // recorded body is exactly what a real run would post.
                    rec.Mode = "DRY";
                    rec.Note = (string.IsNullOrEmpty(rec.Note) ? "" : rec.Note + " ｜ ") + "干跑：已构造完整请求，未提交";
                    // BuildSubmitBody and SubmitUrl are the same helpers the real path uses, so
                    // dry and real requests differ only in being sent.
                    rec.RequestBody = BuildSubmitBody(st.BillHeadPk, st.EntryPk, uiData).ToString(Newtonsoft.Json.Formatting.None);
                    rec.RequestUrl = SubmitUrl(st.PageId);
                    outcome.Mode = "DRY"; outcome.Ok = true; outcome.Delta = delta;
                    outcome.Message = rec.Note;
                    return Finish(rec, outcome, sw);
                }

                // —— 真实提交 ——
                var raw = await SubmitAsync(st.BillHeadPk, st.EntryPk, st.PageId, uiData, ct).ConfigureAwait(false);
                // URL, body and raw response are logged even when the response fails to parse or
                // the call itself failed.
                rec.RequestUrl = raw.Url;
                rec.RequestBody = raw.Body;
                rec.ResponseBody = raw.ResponseText;
                // Error covers transport failures and unparseable responses. Both become FAIL with
                // no verification read.
                if (raw.Error != null) { rec.Mode = "FAIL"; rec.Note = "提交异常：" + raw.Error.Message; outcome.Mode = "FAIL"; outcome.Message = rec.Note; return Finish(rec, outcome, sw); }

                // isSuccess inside operationResult decides the outcome. A missing object or flag
                // counts as not successful.
                var opRes = raw.Response?["operationResult"] as JObject;
                // The message lists are kept as-is for the log. Warnings matter later, when they
                // decide between REFUSED and a plain verification mismatch.
                rec.Success = opRes?.Value<bool?>("isSuccess") ?? false;
                rec.ServerMessage = StatusMessage(raw.Response);
                var complex = opRes?["complexMessage"] as JObject;
                rec.SuccessMessages = StrList(complex?["successMessages"]);
                rec.WarningMessages = StrList(complex?["warningMessages"]);
                rec.ErrorMessages = StrList(complex?["errorMessages"]);

                // An unsuccessful submit stays WRITE with Ok=false, which CountOutcome counts as
                // Failed.
                rec.Mode = "WRITE";
                outcome.Mode = "WRITE";
                // Ok here means only that the server accepted the submit. Whether the amount
                // landed is decided by the re-read below.
                outcome.Ok = rec.Success == true;
                outcome.Delta = delta;
                outcome.Message = rec.Success == true ? "已提交" : "服务端未返回成功：" + (rec.ErrorMessages.FirstOrDefault() ?? rec.ServerMessage ?? "");

                // The re-read runs only after a reported success, so Verified stays false on every
                // other path.
                if (rec.Success == true)
                {
                    try
                    {
                        // A fresh ModifyFull read also refreshes the cached page id for this
                        // order.
                        var post = await GetEntryStateAsync(c.Entry, ct).ConfigureAwait(false);
                        rec.ReserveAfter = post.ReserveQty;
                        // Verified compares against the absolute target with a 1e-6 tolerance, not
                        // against the requested delta.
                        rec.Verified = Math.Abs(post.ReserveQty - rec.TargetTotal) < 1e-6;
                        // RollbackNeeded is set whenever the stored reservation moved at all,
                        // whether or not it reached the target.
                        rec.RollbackNeeded = Math.Abs(post.ReserveQty - rec.ReserveBefore) > 1e-9;
                        outcome.ReserveAfter = post.ReserveQty;
                        outcome.Verified = rec.Verified;
                        // Unverified with warnings means the server reported success but did not
                        // act. That is recorded as REFUSED with Ok=false; otherwise it stays a
                        // WRITE that CountOutcome tallies as VerifyFailed.
                        if (!rec.Verified)
                        {
                            // 服务端带警告且预留量未达目标：按"业务拒绝"归类。
                            if (rec.WarningMessages.Count > 0)
                            {
                                rec.Mode = "REFUSED";
                                outcome.Mode = "REFUSED"; outcome.Ok = false;
                                rec.Note = "服务端未执行：" + string.Join(" / ", rec.WarningMessages.ToArray());
                            }
                            else
                            {
                                // Without warnings the mismatch is only noted, and the outcome
                                // keeps Ok=true.
                                rec.Note = "回查值 " + N(post.ReserveQty) + " 与目标 " + N(rec.TargetTotal) + " 不一致，请人工核对";
                            }
                        }
                    }
                    catch (Exception ex) { rec.Note = "回查失败：" + ex.Message; }
                }

                // A failed re-read only adds a note and leaves the record as WRITE, unverified.
                return Finish(rec, outcome, sw);
            }
            catch (Exception ex)
            {
                // The exception message becomes the note. Since nothing escapes, ExecuteAsync
                // always gets an outcome back.
                rec.Mode = "FAIL"; rec.Note = ex.Message;
                outcome.Mode = "FAIL"; outcome.Message = ex.Message;
                return Finish(rec, outcome, sw);
            }
        }

        /// <summary>收尾：统计耗时、写日志与回调，给本条记一行进度。</summary>
        private WriteOutcome Finish(ExecutionRecord rec, WriteOutcome outcome, Stopwatch sw)
        {
            // Elapsed time covers the whole candidate, including renewal, dialog and verification
            // calls.
            sw.Stop();
            rec.ElapsedMs = sw.ElapsedMilliseconds;
            // For written or dry rows, Delta is recomputed as target minus the reservation before.
            // That replaces the dialog delta set earlier, so the batch counts net reserved change.
            // Example: before 2 and target 5 give +3 even if the dialog needed only +1.
            var wrote = rec.Mode == "WRITE" || rec.Mode == "DRY";
            var delta = wrote ? rec.TargetTotal - rec.ReserveBefore : 0.0;
            if (wrote) { rec.Delta = delta; outcome.Delta = delta; }
            // The log record comes first, then the callback. During ExecuteAsync that callback
            // appends to BatchResult.Records.
            _log.Record(rec);
            RecordCallback?.Invoke(rec);

            // —— 单条进度行 ——
            var cust = !string.IsNullOrWhiteSpace(rec.Customer) ? rec.Customer : rec.OrderNo;
            var name = string.IsNullOrWhiteSpace(rec.ProductName) ? rec.MaterialCode : rec.ProductName;
            // Names longer than 22 characters are cut to 22 plus an ellipsis to keep the line
            // short.
            if (name != null && name.Length > 22) name = name.Substring(0, 22) + "…";
            // Non-written rows have delta 0 and show "+0". Only the suffix then tells SKIP and
            // REFUSED apart.
            var sign = delta >= 0 ? "+" : "-";
            var suffix = rec.Mode == "WRITE" ? (rec.Verified ? " ✓" : " ★未通过回查")
                       : rec.Mode == "REFUSED" ? " ✘服务端拒绝"
                       : rec.Mode == "SKIP"    ? " ·跳过" : "";
            Tick(string.Format("{0}  {1}  {2} {3}  {4}{5} 件{6}",
                DateTime.Now.ToString("HH:mm:ss"), cust, rec.MaterialCode, name, sign, N(Math.Abs(delta)), suffix));

            return outcome;
        }

        /// <summary>一键补录入口：按批分段 + 调速 + 汇总。</summary>
        public async Task<BatchResult> ExecuteAsync(IList<ReserveCandidate> candidates, bool dryRun,
            int batchSize, int maxTotal, bool continuous, CancellationToken ct)
        {
            // A null list is treated as empty. The run then completes with zero counts and still
            // prints a summary.
            var list = candidates ?? new List<ReserveCandidate>();
            var b = new BatchResult
            {
                StartedAt = DateTime.Now,
                Requested = list.Count,
                CandidateTotal = list.Count,
                BatchSize = batchSize,
                MaxTotal = maxTotal,
                Continuous = continuous,
                SessionDir = _log.SessionDir,
            };
            // Numbering, the edit-session block and the renewed orders restart with every run.
            _seq = 0;
            _editSessionBlocked = false;
            lock (_renewLock) { _renewedOrders.Clear(); }
            // 仓库引用未解析时提交会写成脏数据，直接拦截。
            if (string.IsNullOrWhiteSpace(_cfg.WarehouseId) || string.IsNullOrWhiteSpace(_cfg.Warehouse))
                throw new YdjApiException("仓库引用未解析（warehouseId/仓库名为空）：提交会写成脏数据。请确认仓库下拉已选择，且名称存在于服务端 ydj_storehouse 列表。");
            // A non-positive batch size means one batch covering the whole list, with a minimum of
            // 1.
            var size = batchSize > 0 ? batchSize : Math.Max(1, list.Count);

            Raise($"{(dryRun ? "试运行（不写库）" : "真实写入")} · {b.CandidateTotal} 条候选 · 每批 {size} · {(continuous ? "自动连跑" : "只跑 1 批")}");

            // The records gathered for the summary are exactly this run's; a display subscription
            // set before the run still gets each record and is put back when the run ends.
            var display = RecordCallback;
            RecordCallback = r => { b.Records.Add(r); display?.Invoke(r); };

            // —— 执行前刷新候选的实时数量 ——
            if (list.Count > 0) await RefreshEntryGapsAsync(list, ct).ConfigureAwait(false);

            // processed counts traversed candidates, and quota counts those that sent requests.
            // Batch size and maxTotal both limit quota.
            var processed = 0;
            var quota = 0;   // 配额计数：发起请求的条目数（预筛跳过的 NoRequest 不计）
            try
            {
                while (processed < list.Count)
                {
                    // Cancellation here throws and is caught below, where the run is marked
                    // UserStopped.
                    ct.ThrowIfCancellationRequested();
                    // maxTotal of 0 or less means no cap on the total.
                    if (maxTotal > 0 && quota >= maxTotal)
                    { b.HitMaxTotal = true; Tick($"已达到本次总量上限 {maxTotal} 条，停止（汇总里有剩余条数）"); break; }

                    b.BatchCount++;
                    // quotaStart lets the inner loop measure this batch's request count. Example:
                    // size 10 with 4 pre-skipped lines means the batch walks 14 candidates.
                    var quotaStart = quota;
                    Tick($"第 {b.BatchCount} 批（第 {processed + 1}-{Math.Min(list.Count, processed + size)} 条 / 共 {list.Count} 条）");

                    while (processed < list.Count)
                    {
                        // The inner loop stops when cancelled, when this batch has used its size,
                        // or when the overall cap is reached.
                        if (ct.IsCancellationRequested
                            || (quota - quotaStart) >= size
                            || (maxTotal > 0 && quota >= maxTotal))
                            break;

                        // ReserveAsync does not throw for an individual line, so each candidate
                        // advances processed exactly once.
                        var outcome = await ReserveAsync(list[processed], dryRun, ct).ConfigureAwait(false);
                        processed++;
                        // 预筛跳过的条目没发请求，不占用配额。
                        if (outcome.NoRequest) b.PreSkipped++;
                        else quota++;
                        // Both totals are updated after every item, so the result is consistent
                        // even if the loop is cut short.
                        b.ProcessedTotal = quota;
                        b.TraversedTotal = processed;

                        CountOutcome(b, outcome);
                        // 进度回调（显示层可订阅，用于驱动进度条等）
                        RaiseProgress(processed, list.Count);

                        // 调速：相邻两条之间停一小会
                        if (processed < list.Count)
                            await Task.Delay(150, ct).ConfigureAwait(false);
                    }

                    // The inner loop breaks without throwing on cancellation, so the stop is
                    // recorded here instead.
                    if (ct.IsCancellationRequested)
                    { b.UserStopped = true; break; }

                    if (!continuous)
                    {
                        // In single-batch mode the run ends after one batch, and HitLimit records
                        // whether candidates remain.
                        b.HitLimit = processed < list.Count;
                        if (b.HitLimit) Raise($"本批已跑完，还剩 {list.Count - processed} 条未处理 —— 再点一次【一键补录】继续");
                        break;
                    }

                    if (processed < list.Count)
                    {
                        Tick($"第 {b.BatchCount} 批完成，继续…（{processed}/{list.Count}）");
                        // A 300 ms pause separates batches in continuous mode.
                        await Task.Delay(300, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                b.UserStopped = true;
            }
            finally { RecordCallback = display; }

            b.ProcessedTotal = quota;
            b.TraversedTotal = processed;
            // HitLimit is re-derived here so that a cap or a user stop is not also reported as an
            // unfinished limit.
            if (!b.UserStopped && !b.HitMaxTotal) b.HitLimit = processed < list.Count;

            // —— 汇总（Before/After：仅统计成功提交或试运行的条目）——
            foreach (var r in b.Records)
            {
                // Only successful submits and dry runs add to Before/After. Dry runs use the
                // target as the "after" value, because nothing was re-read.
                if (r.Mode == "WRITE" && r.Success == true) { b.BeforeTotal += r.ReserveBefore; b.AfterTotal += r.ReserveAfter; }
                else if (r.Mode == "DRY") { b.BeforeTotal += r.ReserveBefore; b.AfterTotal += r.TargetTotal; }
            }
            b.FinishedAt = DateTime.Now;

            // The summary's before and after line is worded as "planned" for dry runs.
            var beforeAfter = dryRun ? $"{N(b.BeforeTotal)} 件 → 拟写后 {N(b.AfterTotal)} 件" : $"{N(b.BeforeTotal)} 件 → {N(b.AfterTotal)} 件";
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(dryRun ? "汇总（试运行，未写库）" : "汇总");
            sb.AppendLine($"  写入 {b.Executed} 条 · 净增 {N(b.TotalWritten)} 件（已预留 {beforeAfter}）");
            var skippedMsg = $"  跳过 {b.Skipped} 条";
            // Pre-skipped lines are reported inside the skipped count as already filled, with no
            // request sent.
            if (b.PreSkipped > 0) skippedMsg += $"（其中 {b.PreSkipped} 条已补满，未发请求）";
            skippedMsg += $" · 被拒 {b.Refused} · 失败 {b.Failed}";
            if (b.VerifyFailed > 0) skippedMsg += $" · 回查不符 {b.VerifyFailed}";
            sb.AppendLine(skippedMsg);
            sb.AppendLine($"  耗时 {Spent(b.Elapsed.TotalSeconds)} · " + (dryRun ? "试运行" : "真实写入") + $" · {_cfg.Warehouse}");
            // PendingTotal comes from BatchResult. The reason shown follows the same precedence as
            // the flags: user stop, then cap, then unfinished.
            if (b.PendingTotal > 0)
                sb.AppendLine($"  还剩 {b.PendingTotal} 条未处理（{(b.UserStopped ? "已手动停止" : b.HitMaxTotal ? "达到总量上限" : "未跑完")}），再点一次【一键补录】继续");
            else
                sb.AppendLine("  清单已全部处理完");

            // Block logs without forcing a flush, unlike Raise.
            Block(sb.ToString().TrimEnd());

            return b;
        }

        private static void CountOutcome(BatchResult b, WriteOutcome o)
        {
            switch (o.Mode)
            {
                case "WRITE":
                    // An accepted write adds the absolute net delta to TotalWritten. An unverified
                    // one also counts in VerifyFailed, and a rejected one counts as Failed.
                    if (o.Ok) { b.Executed++; b.TotalWritten += Math.Abs(o.Delta); if (!o.Verified) b.VerifyFailed++; }
                    else b.Failed++;
                    break;
                // Dry runs count as executed with their planned net delta.
                case "DRY": b.Executed++; b.TotalWritten += Math.Abs(o.Delta); break;
                case "SKIP": b.Skipped++; break;
                case "REFUSED": b.Refused++; break;
                // FAIL and any unrecognised mode count as failures.
                default: b.Failed++; break;
            }
        }

        private void RaiseProgress(int processed, int total)
        {
            // The delegate is copied first, and exceptions from the subscriber are swallowed so a
            // display fault cannot stop the batch.
            var cb = QuantityProgress;
            if (cb == null) return;
            try { cb(processed, total); } catch { }
        }

        // ==================================================================
        //  实时状态读取
        // ==================================================================

        /// <summary>
        /// 刷新候选的实时数量（fqty/foutqty/freturnqty/freserveqty 与了结状态）。
        /// 返回有变化的条目数。
        /// </summary>
        public async Task<int> RefreshEntryGapsAsync(IList<ReserveCandidate> candidates, CancellationToken ct)
        {
            // Returns 0 when nothing needs refreshing, and also on query failure. The caller
            // proceeds either way.
            if (candidates == null || candidates.Count == 0) return 0;
            // 候选分录 PK 全部为空时直接跳过，不发全量拉取。
            if (candidates.All(c => string.IsNullOrWhiteSpace(c.Entry?.EntryId)))
            { Raise("  实时缺口刷新：候选无分录 PK，跳过"); return 0; }
            QueryResult qr;
            try
            {
                // One query over approved orders, limited to PageSize rows. Candidates whose entry
                // is not among the returned rows keep their old numbers.
                var q = new QueryRequest { PageCount = _cfg.PageSize };
                q.Where("fstatus.fenumitem", "=", "已审核")
                    .Fields(new[] { "fentry_id", "fbillhead_id", "fqty", "foutqty", "freturnqty", "freserveqty", "flinkpro", "fclosestatus_txt" });
                qr = await _api.QueryAsync("ydj_order", q, ct).ConfigureAwait(false);
            }
            catch (Exception ex) { Raise("  实时缺口刷新失败（忽略，继续按原清单执行）：" + ex.Message); return 0; }

            // byPk maps entry id to row. For duplicate ids the last row wins.
            var byPk = new Dictionary<string, RowData>(StringComparer.Ordinal);
            var closeByBill = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in qr.Rows)
            {
                var epk = row.Str("fentry_id");
                if (!string.IsNullOrEmpty(epk)) byPk[epk] = row;
                var bpk = row.Str("fbillhead_id");
                // 记下每张订单第一个非空的关闭状态，供该单其他分录行回灌。
                var closeTxt = row.Str("fclosestatus_txt");
                // The close status may be filled on only some rows of an order. The first
                // non-empty value per head is kept to backfill its other lines.
                if (!string.IsNullOrEmpty(bpk) && !string.IsNullOrEmpty(closeTxt) && !closeByBill.ContainsKey(bpk))
                    closeByBill[bpk] = closeTxt;
            }

            var changed = 0;
            var drained = 0;   // 刷新后实时缺口已变 0 的候选数
            foreach (var c in candidates)
            {
                var e = c.Entry;
                // Candidates without an entry, or absent from the query result, are left
                // untouched.
                if (e == null || string.IsNullOrEmpty(e.EntryId) || !byPk.TryGetValue(e.EntryId, out var row)) continue;
                var fq = row.Num("fqty");
                var fo = row.Num("foutqty");
                var fr = row.Num("freturnqty");
                var fv = row.Num("freserveqty");
                var lp = row.Str("flinkpro");
                var cls = row.Str("fclosestatus_txt");
                if (string.IsNullOrEmpty(cls)) closeByBill.TryGetValue(row.Str("fbillhead_id"), out cls);
                // 需求或预留任一变动即计为有变化
                if (Math.Abs(fv - e.ReserveQty) > 1e-9 || Math.Abs(fq - fo + fr - e.Need) > 1e-9) changed++;
                // drained counts lines that had a gap before the refresh and have none now, so the
                // pre-screen in ReserveAsync will skip them.
                if (e.Need - e.ReserveQty > 1e-9 && (fq - fo + fr - fv) <= 1e-9) drained++;   // 已无真实缺口 —— 预筛会跳过
                // The live numbers are written back into the candidate's entry, where the
                // pre-screen and the record read them.
                e.Qty = fq; e.OutQty = fo; e.ReturnQty = fr; e.ReserveQty = fv;
                e.LinkPro = lp; e.CloseStatus = cls;
                // Closed or delivered entries get Qty zeroed, so their computed demand no longer
                // shows a gap.
                if (e.IsDeliveredClosed) { e.Qty = 0; drained++; }   // 预筛读 Gap ⇒ 归零跳过
            }
            if (changed > 0 || drained > 0)
                Raise($"  已刷新实时缺口：{changed} 行有变化，其中 {drained} 行已无缺口（将直接跳过）");
            return changed;
        }

        /// <summary>
        /// 读取单个分录的实时状态（fqty/foutqty/freturnqty/freserveqty）。
        /// 使用 ModifyFull 直取订单详情数据。
        /// </summary>
        public async Task<EntryState> GetEntryStateAsync(OrderEntry entry, CancellationToken ct)
        {
            // Used twice per written line: before the dialog to size the target, and after the
            // submit to verify. Both use the same entry.
            if (entry == null) throw new YdjApiException("候选分录为空");
            var hpk = entry.BillHeadId;
            if (string.IsNullOrWhiteSpace(hpk))
            {
                // Without a head PK on the entry, the order is found by bill number. Not finding
                // it throws, which ReserveAsync records as FAIL.
                hpk = await FindBillHeadPkAsync(entry.BillNo, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(hpk)) throw new YdjApiException("找不到订单 " + entry.BillNo);
            }

            // ModifyFull returns the order's uiData and a page id. The page id is cached below for
            // the dialog and the submit.
            var res = await _api.ModifyFullAsync("ydj_order", hpk, ct).ConfigureAwait(false);
            var entries = res.UiData?["fentry"] as JArray;
            if (entries == null || entries.Count == 0) throw new YdjApiException("订单 " + entry.BillNo + " 未返回分录");

            JObject fe = null;
            // The entry is matched by id first, then by trimmed material code. As a last resort
            // the first entry is used, so the returned state can belong to a different line when
            // neither matches.
            if (!string.IsNullOrWhiteSpace(entry.EntryId))
                foreach (var t in entries)
                    if (t is JObject o && Convert.ToString(o["id"]) == entry.EntryId) { fe = o; break; }
            if (fe == null && !string.IsNullOrWhiteSpace(entry.MaterialCode))
                foreach (var t in entries)
                    if (t is JObject o && Convert.ToString(o["fmtrlnumber"]).Trim() == entry.MaterialCode) { fe = o; break; }
            if (fe == null) fe = entries[0] as JObject;

            // Cached page ids let OpenDialogAsync skip a second ModifyFull when it is handed no
            // page id.
            _pageIdCache[hpk] = res.PageId;

            var qty = Num(fe["fqty"]);
            var outq = Num(fe["foutqty"]);
            var ret = Num(fe["freturnqty"]);
            var rsv = Num(fe["freserveqty"]);
            var lp = Convert.ToString(fe["flinkpro"] ?? "");
            // The close state is read at the order head. The text form is preferred and the raw
            // fclosestatus is the fallback.
            var close = Convert.ToString(res.UiData?["fclosestatus_txt"] ?? "");
            if (string.IsNullOrWhiteSpace(close)) close = Convert.ToString(res.UiData?["fclosestatus"] ?? "");
            var dc = IsDeliveredClosed(lp, close, qty, outq, ret);
            // A closed line's qty is forced to 0, making Need = -foutqty + freturnqty. Example:
            // qty 10, out 4, returned 1 gives Need 7 when open and -3 when closed.
            if (dc) qty = 0;

            return new EntryState
            {
                BillHeadPk = hpk,
                OrderNo = entry.BillNo,
                EntryPk = Convert.ToString(fe["id"]),
                PageId = res.PageId,
                MaterialCode = Convert.ToString(fe["fmtrlnumber"]).Trim(),
                Attr = AttrOf(fe["fattrinfo"]),
                ProductName = Convert.ToString(fe["fmaterialid"]?["fname"]),
                Need = qty - outq + ret,
                ReserveQty = rsv,
                DeliveredClosed = dc,
            };
        }

        /// <summary>由单据编号找表头 PK。</summary>
        private async Task<string> FindBillHeadPkAsync(string orderNo, CancellationToken ct)
        {
            // Takes the first row's head id. An empty string means no match, and both callers
            // check for blank.
            var q = new QueryRequest { PageCount = 20 };
            q.Where("fbillno", "=", orderNo).Fields(new[] { "fbillhead_id", "fbillno" });
            var r = await _api.QueryAsync("ydj_order", q, ct).ConfigureAwait(false);
            return r.Rows.Count == 0 ? "" : r.Rows[0].Str("fbillhead_id");
        }

        private async Task<string> GetPageIdAsync(string billHeadPk, CancellationToken ct)
        {
            // A cached id is reused without checking that the page is still open on the server.
            if (_pageIdCache.TryGetValue(billHeadPk, out var cached)) return cached;
            var res = await _api.ModifyFullAsync("ydj_order", billHeadPk, ct).ConfigureAwait(false);
            _pageIdCache[billHeadPk] = res.PageId;
            return res.PageId;
        }

        // —— 老单续期 ——
        // 打开带单据锁的编辑会话取 uiData → 交货日期改今天 → save → close 释放会话。
        private sealed class RenewResult { public bool Ok { get; set; } public string Message { get; set; } }

        private async Task<RenewResult> RenewOrderDeliveryDateAsync(string billHeadPk, CancellationToken ct)
        {
            ModifyResult res = null;
            try
            {
                // The edit session is opened with the bill lock. If the order is already open
                // elsewhere, that throws and is caught below as a failed renewal.
                res = await OpenEditSessionAsync("ydj_order", billHeadPk, ct).ConfigureAwait(false);
                var ui = res.UiData;
                // A null uiData would leave nothing to save, so the renewal stops before posting.
                if (ui == null || ui.Type == JTokenType.Null)
                    return new RenewResult { Ok = false, Message = "编辑会话未返回 uiData" };

                // 原值带时间部分时写日期时间格式，否则只写日期。
                var cur = ui["fdeliverydate"];
                // A stored value longer than ten characters, such as yyyy-MM-dd HH:mm:ss, gets
                // today at midnight in the same shape. A plain date gets a plain date.
                var stamp = cur != null && cur.Type != JTokenType.Null && Convert.ToString(cur).Trim().Length > 10
                    ? DateTime.Today.ToString("yyyy-MM-dd 00:00:00")
                    : DateTime.Today.ToString("yyyy-MM-dd");
                ui["fdeliverydate"] = stamp;

                // The whole edited uiData goes back as a string in billData, under the page id of
                // the session just opened.
                var body = new JObject
                {
                    ["id"] = billHeadPk,
                    ["formId"] = "ydj_order",
                    ["operationNo"] = "save",
                    ["billData"] = ui.ToString(Newtonsoft.Json.Formatting.None),
                };
                var url = "bill/ydj_order?operationno=save&pageid=" + res.PageId + "&formlayoutid=";
                var raw = await _api.PostRawAsync(url, body, ct).ConfigureAwait(false);

                JObject js;
                // A response that is not JSON is treated as a failure rather than thrown.
                try { js = JObject.Parse(raw); }
                catch (Exception e) { return new RenewResult { Ok = false, Message = "续期响应解析失败：" + e.Message }; }

                // —— responseStatus 带 errorCode 即为服务端拒绝 ——
                var rs = js["responseStatus"] as JObject;
                // An errorCode in responseStatus means rejection even if operationResult is
                // absent. The message falls back to the code itself.
                if (rs != null
                    && !string.IsNullOrWhiteSpace(Convert.ToString(rs["errorCode"])))
                    return new RenewResult { Ok = false, Message = "保存被服务端拒绝：" + Convert.ToString(rs["message"] ?? rs["errorCode"]) };

                var op = js["operationResult"] as JObject;
                // Only an explicit isSuccess of true counts. The error messages are preferred over
                // the status message for the returned reason.
                if (op?.Value<bool?>("isSuccess") != true)
                {
                    var errs = string.Join(" / ", StrList(op?["complexMessage"]?["errorMessages"]));
                    var msg = StatusMessage(js);
                    return new RenewResult { Ok = false, Message = string.IsNullOrEmpty(errs) ? msg : errs };
                }
                return new RenewResult { Ok = true, Message = "ok" };
            }
            catch (Exception e) { return new RenewResult { Ok = false, Message = e.Message }; }
            finally
            {
                // The close call releases the bill-locked session once it is open, whether the save
                // succeeded or not. Its failure is ignored.
                if (res != null)
                {
                    try { await _api.PostRawAsync("bill/ydj_order?operationno=close&pageid=" + res.PageId + "&formlayoutid=", new JObject(), CancellationToken.None).ConfigureAwait(false); }
                    catch { }
                }
            }
        }

        private async Task<ModifyResult> OpenEditSessionAsync(string formId, string billHeadPk, CancellationToken ct)
        {
            // Each edit session gets a fresh GUID page id, and every later call for that session
            // must reuse it.
            var pageid = Guid.NewGuid().ToString("D");
            var body = new JObject
            {
                ["selectedRows"] = new JArray { new JObject { ["PKValue"] = billHeadPk } },
                ["simpleData"] = new JObject { ["__UseBillLock__"] = true },
            };
            var url = "bill/" + formId + "?operationno=modify&pageid=" + pageid + "&formlayoutid=";
            var raw = await _api.PostRawAsync(url, body, ct).ConfigureAwait(false);
            JObject js;
            try { js = JObject.Parse(raw); }
            catch (Exception e) { throw new YdjApiException("编辑会话响应解析失败：" + e.Message); }

            // —— responseStatus 带 errorCode（如会话被占用）即为拒绝 ——
            var status = js["responseStatus"] as JObject;
            // This message is what ReserveAsync inspects to decide whether to block all further
            // renewals.
            if (status != null && !string.IsNullOrWhiteSpace(Convert.ToString(status["errorCode"])))
                throw new YdjApiException("打开编辑会话被拒：" + Convert.ToString(status["message"] ?? status["errorCode"]));

            var html = js["operationResult"]?["htmlActions"] as JArray;
            if (html == null || html.Count == 0) throw new YdjApiException("编辑会话无返回内容");
            // uiData sits inside the first html action's fsp. A missing or empty object is taken
            // as no edit access.
            var rawUi = (html[0]["actionParams"]?["fsp"] as JObject)?["uiData"] as JObject ?? new JObject();
            if (rawUi.Type == JTokenType.Null || rawUi.Count == 0)
                throw new YdjApiException("编辑会话未返回 uiData（可能无编辑权限）");
            return new ModifyResult { UiData = rawUi, PageId = pageid, Root = js };
        }

        /// <summary>
        /// 打开预留对话框。返回对话框的 uiData（其中 uiData.fentry[0] 为本分录的预留编辑区）。
        /// 未返回 htmlActions 时抛出带响应摘要的异常。
        /// </summary>
        public async Task<JObject> OpenDialogAsync(string billHeadPk, string entryPk, string pageId, CancellationToken ct)
        {
            // A caller without a page id gets the cached one or a new one from ModifyFull. The
            // submit must later use this same id.
            if (string.IsNullOrWhiteSpace(pageId)) pageId = await GetPageIdAsync(billHeadPk, ct).ConfigureAwait(false);

            // parentBillData is sent as a JSON string, not a nested object, pointing at one order
            // entry.
            var cell = new JArray { new JObject { ["PKValue"] = billHeadPk, ["BillNo"] = "", ["EntryPkValue"] = entryPk, ["EntityKey"] = "fentry" } }.ToString(Newtonsoft.Json.Formatting.None);
            var simpleData = new JObject
            {
                ["parentBillData"] = cell,
                ["parentFormId"] = "ydj_order",
                ["parentFormParam"] = ParentFormParam,
                ["openStyle"] = "modal",
            };
            var body = new JObject { ["simpleData"] = simpleData };
            // The dialog opens with operation "new" on the order's page id, so it is tied to that
            // order page.
            var url = "dynamic/stk_reservedialog?operationno=new&pageid=" + pageId + "&formlayoutid=";

            var raw = await _api.PostRawAsync(url, body, ct).ConfigureAwait(false);
            JObject js;
            try { js = JObject.Parse(raw); }
            catch (Exception e) { throw new YdjApiException("预留对话框响应解析失败：" + e.Message); }

            // Without htmlActions there is no dialog. The exception carries the operation message,
            // the status and the first 300 characters of the response.
            var html = js["operationResult"]?["htmlActions"] as JArray;
            if (html == null || html.Count == 0)
            {
                var msg = Convert.ToString(js["operationResult"]?["msg"] ?? "");
                // 诊断信息：把响应整体（截短）带进异常里
                var status = StatusMessage(js);
                var snippet = js.ToString(Newtonsoft.Json.Formatting.None);
                if (snippet.Length > 300) snippet = snippet.Substring(0, 300) + "…";
                throw new YdjApiException("预留对话框无返回（msg=" + msg + " | status=" + status + " | 响应=" + snippet + "）");
            }
            // A missing uiData yields an empty object. FirstEntry then finds no fentry and
            // ReserveAsync records FAIL.
            var fullUi = (html[0]["actionParams"]?["fsp"] as JObject)?["uiData"] as JObject;
            return fullUi ?? new JObject();
        }

        // ==================================================================
        //  真实提交（dynamic/ydj_order?operationno=reserveinventory）
        // ==================================================================

        /// <summary>提交地址：pageid 为打开对话框所用的同一页面 ID。</summary>
        private static string SubmitUrl(string pageId)
        {
            // The operation runs on the order form under the dialog's page id, not on the dialog
            // form.
            return "dynamic/ydj_order?operationno=reserveinventory&pageid=" + pageId + "&formlayoutid=";
        }

        /// <summary>
        /// 构造提交体：selectedRows 指向本分录；simpleData 含 openStyle / formId / __UseBillLock__ / billData
        /// （billData 为对话框全量 uiData）；param 含预留对象、空说明与空 demandEntry。
        /// </summary>
        public static JObject BuildSubmitBody(string billHeadPk, string entryPk, JObject billData)
        {
            var selectedRows = new JArray { new JObject { ["PKValue"] = billHeadPk, ["BillNo"] = "", ["EntryPkValue"] = entryPk, ["EntityKey"] = "fentry" } };
            // The reservation object comes from the dialog data, defaulting to "ydj_customer". A
            // blank object id is sent as JSON null.
            var objType = Convert.ToString(billData["freserveobjecttype"]?["id"]);
            if (string.IsNullOrWhiteSpace(objType)) objType = "ydj_customer";
            var objId = Convert.ToString(billData["freserveobjectid"]?["id"]);

            // billData holds the dialog's full uiData, including any rows AppendDetailRow or
            // DownAdjustDetail changed, serialized as a string.
            return new JObject
            {
                ["selectedRows"] = selectedRows,
                ["simpleData"] = new JObject
                {
                    ["openStyle"] = "default",
                    ["formId"] = "ydj_order",
                    ["__UseBillLock__"] = true,
                    ["billData"] = billData.ToString(Newtonsoft.Json.Formatting.None),
                },
                ["param"] = new JObject
                {
                    ["reserveObjectType"] = objType,
                    ["reserveObjectId"] = string.IsNullOrWhiteSpace(objId) ? (JToken)null : (JToken)objId,
                    ["description"] = "",
                    ["demandEntry"] = new JArray(),
                },
            };
        }

        /// <summary>
        /// Never throws. Transport and parse errors land in Error, and the request text is captured
        /// before sending so it can always be logged.
        /// </summary>
        private async Task<SubmitAttempt> SubmitAsync(string billHeadPk, string entryPk, string pageId, JObject billData, CancellationToken ct)
        {
            var body = BuildSubmitBody(billHeadPk, entryPk, billData);
            var url = SubmitUrl(pageId);
            var att = new SubmitAttempt { Url = url, Body = body.ToString(Newtonsoft.Json.Formatting.None) };
            try
            {
                att.ResponseText = await _api.PostRawAsync(url, body, ct).ConfigureAwait(false);
                // When the response is not JSON, ResponseText still holds the raw reply.
                try { att.Response = JObject.Parse(att.ResponseText); }
                catch (Exception e) { att.Error = new YdjApiException("提交响应解析失败：" + e.Message); }
            }
            catch (Exception e) { att.Error = e; }
            return att;
        }

        // ==================================================================
        //  fdetail 处理
        // ==================================================================

        /// <summary>对话框所有分录 fdetail 行的有符号量之和（方向"增"为正，其余为负）。</summary>
        public static double SumDetail(JObject uiData) {
            // Sums across every fentry, not just the first. Example: one increase row of 5 and one
            // of direction "1" with 2 give 3.
            var entry = uiData?["fentry"] as JArray;
            if (entry == null) return 0d;
            double d = 0d; foreach (var t in entry) { var fe = t as JObject; var fd = fe?["fdetail"] as JArray; if (fd != null) foreach (var dt in fd) d += SignedQty(dt as JObject); }
            return d;
        }

        /// <summary>单条行的有符号量：方向 id 为 "0"（增）返正，其余返负。</summary>
        private static double SignedQty(JObject fd)
        {
            if (fd == null) return 0d;
            var q = Num(fd["fqty_d"]);
            var dir = Convert.ToString(fd["fdirection_d"]?["id"]);
            // Only id "0" counts as positive, so a row missing its direction is subtracted.
            return dir == "0" ? q : -q;
        }

        /// <summary>取 uiData 的第一个分录行（没有则返回 null）。</summary>
        private static JObject FirstEntry(JObject uiData)
        {
            var entry = uiData?["fentry"] as JArray;
            if (entry == null || entry.Count == 0) return null;
            // A first element that is not an object also yields null.
            return entry[0] as JObject;
        }

        /// <summary>向 fe.fdetail 追加一条预留行（delta 为正时方向"增"，否则"减"）。</summary>
        private void AppendDetailRow(JObject billData, JObject fe, double delta)
        {
            // Creates fdetail when the dialog returned none, so the row always has a home.
            var arr = fe["fdetail"] as JArray;
            if (arr == null) { arr = new JArray(); fe["fdetail"] = arr; }

            // Callers pass only positive deltas, but a negative one builds a "减" row with the
            // absolute quantity.
            var inc = delta > 0;
            var qty = Math.Abs(delta);
            // The empty id and freservetrancepkid mark the row as not yet stored, and
            // ftemptranceid gives it a fresh random id. fbizqty_d and fqty_d carry the same
            // quantity.
            var row = new JObject
            {
                ["id"] = "",
                ["FSeq"] = 0,
                ["fstorehouseid"] = Ref(_cfg.WarehouseId, _cfg.WarehouseNumber, _cfg.Warehouse),
                ["fstockstatus"] = RefWithColor(StockStatusId, StockStatusNo, StockStatusName, ""),
                ["fbizqty_d"] = qty,
                ["fqty_d"] = qty,
                ["freservedateto_d"] = PickReserveDate(fe),
                ["freservedateto_old"] = "",
                ["fdirection_d"] = inc ? Ref("0", "增", "增") : Ref("1", "减", "减"),
                ["fopdesc"] = inc ? Ref("0", "增加预留", "增加预留") : Ref("1", "减少预留", "减少预留"),
                ["freservenote"] = inc ? "新增预留" : "调整预留量",
                ["foptime"] = "",
                ["fopuserid"] = new JObject { ["id"] = _api.Uid ?? "", ["fnumber"] = _cfg.UserName ?? "", ["fname"] = "", ["FName"] = "" },
                ["fmaterialid_d"] = Clone(fe["fmaterialid"]),
                ["fbizunitid_d"] = Clone(fe["fbizunitid"] ?? fe["funitid"]),
                ["funitid_d"] = Clone(fe["funitid"]),
                ["freservetrancepkid"] = "",
                ["ftemptranceid"] = System.Guid.NewGuid().ToString(),
                ["fclosestatus_d"] = "0",
                ["ffromformid"] = Ref("stk_inventorylist", "stk_inventorylist", "即时库存"),
                ["ffrombillno"] = "",
                ["ffrombillpkid"] = "",
            };
            arr.Add(row);
        }

        /// <summary>
        /// 预留到期日：取 fdetail 中第一条非空的 freservedateto_d；没有则取分录的 freservedateto；
        /// 都没有时为当前时间加一年。
        /// </summary>
        private static string PickReserveDate(JObject fe)
        {
            // An existing row's expiry date is reused, so the new row matches them. Example: when
            // the first row is blank and the second has a date, the second's date is used.
            if (fe["fdetail"] is JArray fd)
                foreach (var t in fd)
                {
                    var d = Convert.ToString((t as JObject)?["freservedateto_d"]);
                    if (!string.IsNullOrWhiteSpace(d)) return d;
                }
            var head = Convert.ToString(fe["freservedateto"]);
            // With no date anywhere, the expiry is one year from now with time of day, in local
            // time.
            return string.IsNullOrWhiteSpace(head) ? DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss") : head;
        }

        /// <summary>
        /// 把服务端预填的"未落库"增行（方向"增" 且 freservetrancepkid 为空）自下向上下调，
        /// 合计减少 need；整行归零即删除。
        /// 已落库的增行（pk 非空）与"减"行一律不动。
        /// 返回实际下调总量；不足 need 说明可下调的未落库量不够。
        /// </summary>
        private static double DownAdjustDetail(JObject fe, double need)
        {
            // A missing fdetail or a non-positive need trims nothing and returns 0.
            var fd = fe?["fdetail"] as JArray;
            if (fd == null || need <= 1e-9) return 0d;
            double cut = 0d;
            // 倒序：优先调整最新增的行
            for (int i = fd.Count - 1; i >= 0 && (need - cut) > 1e-9; i--)
            {
                var row = fd[i] as JObject;
                if (row == null) continue;
                var dir = Convert.ToString(row["fdirection_d"]?["id"]);
                var pk = Convert.ToString(row["freservetrancepkid"]);
                // Rows that decrease, or that already carry a stored-transaction PK, are never
                // touched.
                if (dir != "0" || !string.IsNullOrWhiteSpace(pk)) continue;   // 只下调"未落库增行"
                var q = Num(row["fqty_d"]);
                if (q <= 1e-9) continue;
                // Example: need 6 and unsaved rows of 3 then 4 (bottom). The bottom row loses 4
                // and is removed; the 3 row keeps 1. Cut is 6.
                var dc = Math.Min(q, need - cut);
                var left = q - dc;
                if (left <= 1e-9) fd.RemoveAt(i);     // 整行归零即删除
                else { row["fqty_d"] = left; row["fbizqty_d"] = left; }
                cut += dc;
            }
            return cut;
        }

        private static JToken Clone(JToken t)
        {
            // A missing token becomes an empty object. Existing ones are deep-copied so the new
            // row shares no tokens with the entry.
            return t != null ? t.DeepClone() : new JObject();
        }

        /// <summary>
        /// Builds the id, number and name reference shape used by the dialog's reference fields.
        /// </summary>
        private static JObject Ref(string id, string number, string name)
        {
            return new JObject { ["id"] = id, ["fnumber"] = number, ["fname"] = name };
        }

        // 带颜色字段的引用构造
        private static JObject RefWithColor(string id, string number, string name, string color)
        {
            // Same shape as Ref, with an extra fcolor.
            return new JObject { ["id"] = id, ["fnumber"] = number, ["fname"] = name, ["fcolor"] = color };
        }

        // ==================================================================
        //  小工具
        // ==================================================================

        /// <summary>取 responseStatus 中的说明；无 responseStatus 时返回空串。</summary>
        private static string StatusMessage(JObject root)
        {
            if (root == null) return "";
            var st = root["responseStatus"];
            if (st == null || st.Type == JTokenType.Null) return "";
            // An object yields its message, and a scalar status is returned as its text.
            if (st is JObject o) return Convert.ToString(o["message"] ?? "");
            return Convert.ToString(st);
        }

        private static List<string> StrList(JToken t)
        {
            var list = new List<string>();
            // Anything other than an array yields an empty list, so callers can use Count and
            // FirstOrDefault without null checks.
            if (t is JArray arr) foreach (var x in arr) list.Add(Convert.ToString(x));
            return list;
        }

        /// <summary>辅助属性名称：缺失/"None"/"nan"/"{}" 占位当空。</summary>
        private static string AttrOf(JToken t) {
            if (t is not JObject o) return "";
            var a = Convert.ToString(o["fname"]);
            // The placeholder texts "None", "nan" and "{}" are treated as blank so that callers
            // fall back to other values.
            return string.IsNullOrWhiteSpace(a) || a == "None" || a == "nan" || a == "{}" ? "" : a.Trim();
        }

        // 了结判定：复用 Models.OrderEntry
        private static bool IsDeliveredClosed(string linkpro, string close, double qty, double outq, double ret)
            => new OrderEntry { LinkPro = linkpro ?? "", CloseStatus = close ?? "", Qty = qty, OutQty = outq, ReturnQty = ret }.IsDeliveredClosed;

        /// <summary>需求数量字段（优先 fplanqty，其次 fqty）；字段不存在时返回 -1。</summary>
        private static double PlanQtyOf(JObject fe) {
            if (fe == null) return -1;
            // A present fplanqty wins even when it is 0. -1 signals that neither field exists, and
            // ReserveAsync skips its demand check then.
            var p = fe["fplanqty"] ?? fe["fqty"];
            return p == null || p.Type == JTokenType.Null ? -1 : Num(p);
        }

        private static double Num(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return 0;
            // Parsing uses the invariant culture. Unparseable text reads as 0, so a malformed
            // number looks like an empty quantity.
            if (!double.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return 0;
            return v;
        }

        /// <summary>展示值：整数不带小数，小数最多两位。</summary>
        private static string N(double v) => Math.Abs(v - Math.Round(v)) < 1e-9 ? ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);

        // ---- 输出 ----
        private void Raise(string msg) { _log.Info(msg, forceFlush: true); Progress?.Invoke(msg); }
        /// <summary>
        /// Goes to the display only and is not written to the log file.
        /// </summary>
        private void Tick(string msg) { Progress?.Invoke(msg); }
        /// <summary>
        /// Used for the summary. The log write is not force-flushed.
        /// </summary>
        private void Block(string text) { _log.Info(text, forceFlush: false); Progress?.Invoke(text); }
        /// <summary>
        /// Under 60 seconds the rounded seconds are shown, so 59.6 gives "60 秒". Otherwise minutes
        /// and seconds of the rounded total: 125.4 gives "2 分 5 秒", and 119.6 and 120 give "2 分".
        /// </summary>
        private static string Spent(double sec) { if (sec < 60) return ((int)Math.Round(sec)).ToString() + " 秒"; var t = (int)Math.Round(sec); var m = t / 60; var s = t % 60; return s > 0 ? m.ToString() + " 分 " + s.ToString() + " 秒" : m.ToString() + " 分"; }

        /// <summary>
        /// Holds one submit's request and response for logging. Error stays null only when both the
        /// post and the parse succeeded.
        /// </summary>
        private sealed class SubmitAttempt
        {
            public string Url;
            public string Body;
            public string ResponseText;
            public JObject Response;
            public Exception Error;
        }
    }
}
