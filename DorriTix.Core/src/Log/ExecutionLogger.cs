/*
 * Writes the logs of a reservation session. Each ExecutionRecord is appended as single-line
 * camelCase JSON to both the session's records file and the shared all-sessions file. Records of
 * selected kinds also become one fixed-column text line in the session text file. The constructor
 * creates the session folder that every later write depends on. WriteSessionSummary and
 * WriteRollbackCsv produce the end-of-session files. Info and Record append under one lock, and
 * the file writes swallow their exceptions, so a failed log write does not reach the caller.
 */
using DorriTix.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DorriTix.Core.Log
{
    // 执行日志：落地到 日志\ 下，分两份：
    //   ① 每次会话一个文件夹 执行日志_yyyyMMdd_HHmmss\：
    //      - 执行日志.txt     人话逐行
    //      - records.jsonl    结构化逐条
    //      - session.json     本次会话统计
    //      - 待回滚清单.csv   本次执行成功的行，供事后反查
    //   ② 全部执行记录.jsonl  全会话落在一起的总账本（只追加）
    // jsonl = 一行一条 JSON：追加不用读回整个文件，任何工具都能流式读。
    public sealed class ExecutionLogger
    {
        public string LogRoot { get; private set; }    // …\日志
        public string SessionDir { get; private set; } // …\日志\执行日志_yyyyMMdd_HHmmss
        public string AppVersion { get; private set; }
        /// <summary>
        /// These paths are fixed once in the constructor and do not change for the logger's
        /// lifetime.
        /// </summary>
        private readonly string _recordsPath;
        private readonly string _textPath;
        private readonly string _allPath;
        /// <summary>
        /// Shared by Info and Record, so one record's three appends and any text line from another
        /// thread do not interleave.
        /// </summary>
        private readonly object _lock = new object();

        public ExecutionLogger(string baseDir, string appVersion)
        {
            // 日志一律落 baseDir\日志\；baseDir 为空时用程序目录。
            AppVersion = appVersion ?? "";
            // A null, empty or whitespace baseDir falls back to the application base directory.
            string root = string.IsNullOrWhiteSpace(baseDir) ? AppDomain.CurrentDomain.BaseDirectory : baseDir;
            LogRoot = Path.Combine(root, "日志");
            // The folder name has one-second resolution, so two loggers created in the same second
            // share a folder and append to the same files.
            SessionDir = Path.Combine(LogRoot, "执行日志_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(SessionDir);
            _recordsPath = Path.Combine(SessionDir, "records.jsonl");
            _textPath = Path.Combine(SessionDir, "执行日志.txt");
            _allPath = Path.Combine(LogRoot, "全部执行记录.jsonl");
            // The header lines skip the clock prefix; the final empty call writes a bare line
            // break.
            Info("预留补录  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  v" + AppVersion, stamp: false);
            Info("会话目录  " + SessionDir, stamp: false);
            Info("", stamp: false);
        }

        // 人话那一份：一行一条，带时间戳。
        // Each append opens and closes the file, so every line is flushed to disk whatever forceFlush says.
        public void Info(string msg, bool stamp = true, bool forceFlush = true)
        {
            try
            {
                lock (_lock)
                {
                    // A null or empty message writes only a line break, whether stamped or not.
                    // Otherwise, when stamp is true, the clock time and two spaces lead the
                    // message.
                    string line = string.IsNullOrEmpty(msg) ? Environment.NewLine : (stamp ? DateTime.Now.ToString("HH:mm:ss") + "  " + msg : msg) + Environment.NewLine;
                    // The text file uses a BOM-emitting UTF-8 encoding, unlike the JSON line
                    // files.
                    File.AppendAllText(_textPath, line, new UTF8Encoding(true));
                }
            }
            catch { /* 日志失败绝不影响主流程 */ }
        }

        // 结构化那一份：每执行一条就追加落盘，
        // 中途断电/闪退时已执行的记录要在。
        public void Record(ExecutionRecord r)
        {
            if (r == null) return;
            try
            {
                // Only a null Time is filled and an empty string is kept. The passed record itself
                // is changed, so the caller sees the filled time too.
                r.Time = r.Time ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Serializing and building the text line happen outside the lock, so only the file
                // appends wait on other threads.
                string json = JsonConvert.SerializeObject(r, Camel);
                string human = Human(r);
                lock (_lock)
                {
                    // The same JSON line goes to the session file and the shared file. If a later
                    // append throws, the earlier ones stay on disk and the rest are skipped
                    // silently.
                    File.AppendAllText(_recordsPath, json + Environment.NewLine, new UTF8Encoding(false));
                    File.AppendAllText(_allPath, json + Environment.NewLine, new UTF8Encoding(false));
                    if (!string.IsNullOrEmpty(human))
                        File.AppendAllText(_textPath, human + Environment.NewLine, new UTF8Encoding(true));
                }
            }
            catch { }
        }

        /// <summary>
        /// Camel produces the single-line JSON for the line files; Indented is used only for
        /// session.json. Both write camelCase keys, so readers must expect names like materialCode.
        /// </summary>
        static readonly JsonSerializerSettings Camel = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), Formatting = Formatting.None, DateFormatString = "yyyy-MM-dd HH:mm:ss" };
        static readonly JsonSerializerSettings Indented = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), Formatting = Formatting.Indented, DateFormatString = "yyyy-MM-dd HH:mm:ss" };

        // ── 人话行 ──
        //   时间(8) 客户(12,靠左) 物料编码(18,靠左) 物料名称(26,截断) ±数量(5) (辅助属性) 状态
        // 汉字按 2 列宽算；过长的截断保列对齐；状态放最后（成功为空、失败/拒绝/回查不符写明）。
        // 只记写入 / 失败 / 服务端拒绝 / 干跑，以及编辑会话或不可预留相关的记录；
        // 其余只进结构化 records.jsonl。
        static string Human(ExecutionRecord r)
        {
            string note = r.Note ?? "";
            // The flag is true for written, refused, failed and dry-run records, and for any
            // record whose note mentions the edit session or not-reservable text. Every other
            // record gets no text line.
            bool quiet = r.Mode == "WRITE" || r.Mode == "REFUSED" || r.Mode == "FAIL" || r.Mode == "DRY"
                         || note.IndexOf("编辑会话", StringComparison.Ordinal) >= 0
                         || note.IndexOf("不可预留", StringComparison.Ordinal) >= 0;
            if (!quiet) return null;
            string ts = Time8(r.Time);
            // Customer falls back to the trimmed order number, then to a dash.
            string cust = !string.IsNullOrWhiteSpace(r.Customer) ? r.Customer.Trim() : (!string.IsNullOrWhiteSpace(r.OrderNo) ? r.OrderNo.Trim() : "—");
            string code = string.IsNullOrWhiteSpace(r.MaterialCode) ? "—" : r.MaterialCode.Trim();
            string name = ShortName(r.ProductName, 26);
            string attr = ShortAttr(r.Attr);
            var sb = new StringBuilder();
            sb.Append(ts).Append("  ")
              .Append(Pad(cust, 12)).Append("  ")
              .Append(Pad(code, 18)).Append("  ")
              .Append(Pad(name, 26)).Append("  ");
            // Only written and dry-run records show a quantity. For example, Delta -2.5 becomes
            // "-2.5" padded to five columns, and Delta 0 shows "+0".
            if (r.Mode == "WRITE" || r.Mode == "DRY")
            {
                string sign = r.Delta >= 0 ? "+" : "-";
                sb.Append(Pad(sign + N(Math.Abs(r.Delta)), 5));
            }
            else sb.Append(Pad("", 5));
            if (!string.IsNullOrEmpty(attr)) sb.Append("  ").Append(attr);
            string status = StatusText(r);
            if (!string.IsNullOrEmpty(status)) sb.Append("  ").Append(status);
            // TrimEnd drops the trailing padding when no attribute or status follows the quantity
            // column.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Picks a head word from the mode, then appends the reason from the note after a
        /// full-width colon. Dry runs show only the reason. A WRITE shows a head only when the save
        /// succeeded but the check-back did not match. Any other mode, or a matched WRITE, shows
        /// nothing.
        /// </summary>
        static string StatusText(ExecutionRecord r)
        {
            string head;
            if (r.Mode == "DRY") head = "";
            else if (r.Mode == "FAIL") head = "失败";
            else if (r.Mode == "REFUSED") head = "服务端拒绝";
            else if (r.Mode == "WRITE" && r.Success == true && !r.Verified) head = "回查不符";
            else if (r.Mode == "SKIP") head = "跳过";
            else return "";   // 其余（含回查通过的 WRITE）→ 空

            string reason = Reason(r.Note);
            if (string.IsNullOrEmpty(head)) return reason;
            if (!string.IsNullOrEmpty(reason)) return head + "：" + reason;
            return head;
        }

        static string Reason(string note)
        {
            string n = (note ?? "").Trim();
            if (n.Length == 0) return "";
            // Known note phrases map to fixed short texts. They are tested top to bottom, so the
            // first match wins. Notes about dry runs, prefilled rows, unchanged submits,
            // already-filled lines or no-submit cases give no reason.
            if (n.IndexOf("不允许打开多次", StringComparison.Ordinal) >= 0
                || n.IndexOf("编辑会话被 ERP 网页端占用", StringComparison.Ordinal) >= 0) return "编辑会话被网页端占用，先关掉网页端再跑";
            if (n.IndexOf("可用量不足以按需求量预留", StringComparison.Ordinal) >= 0) return "可用量不足，按可用量补";
            if (n.IndexOf("已早于今天", StringComparison.Ordinal) >= 0) return "交货日期已过预留窗口";
            if (n.IndexOf("负预留量", StringComparison.Ordinal) >= 0) return "服务端报负预留量";
            if (n.IndexOf("回查值", StringComparison.Ordinal) >= 0) return "回查值与目标不一致，需人工核对";
            if (n.IndexOf("实时缺口", StringComparison.Ordinal) >= 0) return "缺口已为 0";
            if (n.IndexOf("干跑", StringComparison.Ordinal) >= 0) return "";
            if (n.IndexOf("预填行", StringComparison.Ordinal) >= 0) return "";
            if (n.IndexOf("原样提交", StringComparison.Ordinal) >= 0) return "";
            if (n.IndexOf("已补", StringComparison.Ordinal) >= 0) return "";
            if (n.IndexOf("无需提交", StringComparison.Ordinal) >= 0) return "";
            // An unmatched note loses the two server and submit prefixes and is clipped to 40
            // columns.
            n = n.Replace("服务端未执行：", "").Replace("提交异常：", "").Trim();
            return Clip(n, 40);
        }

        // ── 对齐辅助：汉字(≥0x2E80)按2列宽，其余按1 ──
        static int DispWidth(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int w = 0;
            // Every char at or above U+2E80 counts two columns, so CJK text stays aligned in a
            // monospace view.
            foreach (char ch in s) w += ch >= 0x2E80 ? 2 : 1;
            return w;
        }

        static string Pad(string s, int width)
        {
            s = s ?? "";
            // Overlong text is clipped first, then padded with spaces; for example, "abc" at width
            // 5 gives "abc" plus two spaces.
            if (DispWidth(s) > width) s = Clip(s, width);
            int pad = width - DispWidth(s);
            return pad > 0 ? s + new string(' ', pad) : s;
        }

        static string Clip(string s, int width)
        {
            if (string.IsNullOrEmpty(s) || DispWidth(s) <= width) return s ?? "";
            var sb = new StringBuilder();
            int w = 0;
            foreach (char ch in s)
            {
                int cw = ch >= 0x2E80 ? 2 : 1;
                // Stops one column short of the width to leave room for the ellipsis. The ellipsis
                // counts one column because U+2026 is below U+2E80. For example, "abcdefg" at
                // width 5 gives "abcd…", five columns. A wide char that would land in the last
                // free column is dropped, so the result can be one column short, which Pad then
                // fills.
                if (w + cw > width - 1) break;
                sb.Append(ch);
                w += cw;
            }
            return sb.Append('…').ToString();
        }

        static string ShortName(string name, int width)
        {
            if (string.IsNullOrWhiteSpace(name)) return "—";
            return Clip(name.Trim(), width);
        }

        static string ShortAttr(string attr)
        {
            if (string.IsNullOrWhiteSpace(attr)) return "";
            string a = attr.Trim();
            // An attribute wider than 22 columns is left out of the line entirely rather than
            // clipped.
            if (DispWidth(a) > 22) return "";  // 属性超长就不塞进列，免得把行挤花
            return "(" + a + ")";
        }

        static string Time8(string t)
        {
            // A missing time falls back to the current clock time.
            if (string.IsNullOrWhiteSpace(t)) return DateTime.Now.ToString("HH:mm:ss");
            // 接受 "yyyy-MM-dd HH:mm:ss.fff" → 取 "HH:mm:ss"
            if (t.Length >= 19) return t.Substring(11, 8);
            // Strings of 8 to 18 chars are taken to end with the clock time; shorter ones are
            // returned as they are.
            if (t.Length >= 8) return t.Substring(t.Length - 8);
            return t;
        }

        static string N(double v)
        {
            // Values within 1e-9 of a whole number print without decimals; others keep up to two.
            // For example, 3.0 gives "3" and 2.456 gives "2.46".
            if (Math.Abs(v - Math.Round(v)) < 1e-9) return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // 总结①：session.json
        public void WriteSessionSummary(BatchResult b, ToolConfig cfg, bool dryRun)
        {
            try
            {
                // An anonymous object fixes the summary's key names here. The timestamps are
                // preformatted strings, and only five config fields are written.
                var summary = new
                {
                    appVersion = AppVersion,
                    startedAt = b.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    finishedAt = b.FinishedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    elapsedSeconds = Math.Round(b.Elapsed.TotalSeconds, 1),
                    dryRun,
                    candidateTotal = b.CandidateTotal, processedTotal = b.ProcessedTotal, traversedTotal = b.TraversedTotal,
                    preSkipped = b.PreSkipped, pendingTotal = b.PendingTotal,
                    batchSize = b.BatchSize, batchCount = b.BatchCount, maxTotal = b.MaxTotal,
                    continuous = b.Continuous, hitLimit = b.HitLimit, hitMaxTotal = b.HitMaxTotal, userStopped = b.UserStopped,
                    requested = b.Requested, executed = b.Executed, skipped = b.Skipped,
                    refused = b.Refused, failed = b.Failed, verifyFailed = b.VerifyFailed,
                    totalWritten = b.TotalWritten,
                    beforeTotal = b.BeforeTotal,
                    afterTotal = b.AfterTotal,
                    config = new { baseUrl = cfg.BaseUrl, userName = cfg.UserName, warehouse = cfg.Warehouse, oldOrderDays = cfg.OldOrderDays, excludeBillType = cfg.ExcludeBillType }
                };
                // Overwrites session.json on every call, so the figures from the last call are the
                // ones kept.
                File.WriteAllText(Path.Combine(SessionDir, "session.json"), JsonConvert.SerializeObject(summary, Indented), new UTF8Encoding(false));
            }
            catch { }
        }

        // 总结②：待回滚清单CSV（只含本次成功写入的行，Excel 开 UTF-8 不乱码）
        public string WriteRollbackCsv(IEnumerable<ExecutionRecord> records)
        {
            // Keeps only WRITE records whose Success equals true and that are flagged for
            // rollback; any other Success value is excluded.
            var written = (records ?? Enumerable.Empty<ExecutionRecord>()).Where(r => r.Mode == "WRITE" && r.Success == true && r.RollbackNeeded).ToList();
            // With nothing to list, no file is written. The empty string returned then is the same
            // one returned when writing fails.
            if (written.Count == 0) return "";
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("序号,时间,订单号,表头PK,分录PK,商品编码,商品名称,辅助属性,操作前已预留,本次净增,对预填行调整,写入后总量,回查值,校验");
                foreach (var r in written)
                    sb.AppendLine(string.Join(",", new[] {
                        r.Seq.ToString(CultureInfo.InvariantCulture), r.Time, r.OrderNo, r.BillHeadPk, r.EntryPk, r.MaterialCode, r.ProductName, r.Attr,
                        N(r.ReserveBefore), N(r.Delta), N(r.Adjust), N(r.TargetTotal), N(r.ReserveAfter),
                        r.Verified ? "通过" : "不一致"
                    }.Select(Escape)));
                string p = Path.Combine(SessionDir, "待回滚清单.csv");
                File.WriteAllText(p, sb.ToString(), new UTF8Encoding(true));
                return p;
            }
            catch { return ""; }
        }

        static string Escape(string s)
        {
            s = s ?? "";
            // A field containing a comma, quote or line break is wrapped in quotes with inner
            // quotes doubled, so a"b becomes "a""b". Other fields pass through unchanged.
            if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
