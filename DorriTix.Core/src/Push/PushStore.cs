/*
 * Keeps the local purchase-order snapshot and its side files in an output folder under the
 * application directory. LoadFull reads the full snapshot, and MergeInto folds changed orders into
 * it by bill number. Save then bumps the version stored in _index.json and rewrites the full and
 * latest JSON with identical content. It also writes an optional timestamped change file and two
 * CSV exports before rewriting the board's index record. SavePortalState later replaces only the
 * portal entry of that record, and Save carries that entry forward so a save does not lose the
 * last push result.
 */
using DorriTix.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DorriTix.Core.Push
{
    public static class PushStore
    {
        /// <summary>
        /// This is the key of this board's record inside the index's boards object, and it is also
        /// written into the snapshot's Board field.
        /// </summary>
        public const string BoardKey = "purchase_order";
        /// <summary>
        /// The column order must match the cells array in WriteOrderCsv; headers are joined as-is,
        /// without escaping.
        /// </summary>
        private static readonly string[] OrderHeaders =
        {
            "单据编号", "单据类型", "创建人", "订单日期", "客户", "采购员", "数据状态", "总部合同号",
            "总部合同状态", "总部终审时间", "预计交货日期", "交货日期", "分录数", "采购数量合计", "采购入库量合计",
            "已作废", "最后修改时间", "备注"
        };

        /// <summary>
        /// The column order must match the cells array in WriteEntryCsv.
        /// </summary>
        private static readonly string[] EntryHeaders =
        {
            "单据编号", "商品编码", "商品", "规格型号", "采购数量", "采购入库量", "辅助属性"
        };

        public static string RootDir(string appDir)
        {
            // A null appDir falls back to the process base directory.
            return Path.Combine(appDir ?? AppDomain.CurrentDomain.BaseDirectory, "输出", "数据推送");
        }

        public static string FullPath(string appDir)
        {
            return Path.Combine(RootDir(appDir), "采购订单_全量.json");
        }

        public static string LatestPath(string appDir)
        {
            return Path.Combine(RootDir(appDir), "采购订单_最新.json");
        }

        public static PurchaseSnapshot LoadFull(string appDir)
        {
            string p = FullPath(appDir);
            // A missing file yields an empty snapshot, and so does a file whose JSON is null. A
            // file that exists but fails to parse lets the exception reach the caller.
            if (!File.Exists(p)) return new PurchaseSnapshot();
            try
            {
                var snap = JsonConvert.DeserializeObject<PurchaseSnapshot>(File.ReadAllText(p));
                if (snap == null) return new PurchaseSnapshot();
                // Null lists and summaries are replaced so that callers and MergeInto can iterate
                // without null checks.
                snap.Orders = snap.Orders ?? new List<PurchaseOrder>();
                snap.Summary = snap.Summary ?? new PurchaseSummary();
                return snap;
            }
            catch
            {
                throw;
            }
        }

        public static JObject LoadBoardState(string appDir)
        {
            JObject idx = LoadIndex(RootDir(appDir));
            // Returns null when the index holds no record for this board.
            return (idx["boards"]?[BoardKey]) as JObject;
        }

        public static JObject LoadPurchaseState(string appDir) => LoadBoardState(appDir);

        public static string LoadWatermark(string appDir)
        {
            var st = LoadBoardState(appDir);
            var w = st?["watermark"];
            // An absent or JSON-null watermark returns an empty string; anything else is returned
            // as trimmed text, so a number comes back in its string form.
            if (w == null || w.Type == JTokenType.Null) return "";
            return w.ToString().Trim();
        }

        public static JObject LoadIndex(string dir)
        {
            string path = Path.Combine(dir, "_index.json");
            // A missing or unparsable index counts as empty, so Save then starts again at version
            // 1 with no carried portal entry.
            if (!File.Exists(path)) return new JObject { ["boards"] = new JObject() };
            try
            {
                var jo = JObject.Parse(File.ReadAllText(path));
                if (jo["boards"] == null) jo["boards"] = new JObject();
                return jo;
            }
            catch
            {
                return new JObject { ["boards"] = new JObject() };
            }
        }

        public static MergeStats MergeInto(PurchaseSnapshot full, PurchaseSnapshot changed, bool excludeCancelled)
        {
            var st = new MergeStats();
            if (full == null) throw new ArgumentNullException(nameof(full));
            // full is required. A null changed snapshot or a null order list returns zero counts
            // and skips summary recalculation.
            if (changed == null || changed.Orders == null) return st;
            if (full.Orders == null) full.Orders = new List<PurchaseOrder>();

            // Keys are compared ordinally, so bill numbers that differ only in case stay distinct.
            // Duplicate keys in full keep the later order, and keyless orders in full are dropped
            // from the rebuilt list.
            var map = new Dictionary<string, PurchaseOrder>(StringComparer.Ordinal);
            foreach (var o in full.Orders)
            {
                string k = Key(o);
                if (k.Length == 0) continue;
                map[k] = o;
            }

            foreach (var o in changed.Orders)
            {
                string k = Key(o);
                if (k.Length == 0) continue;
                bool existed = map.ContainsKey(k);
                // With excludeCancelled, a cancelled changed order removes its stored match,
                // counted as Removed, and is never added. For example, full A,B plus changed B
                // (cancelled) and C gives A,C with Removed 1 and Added 1.
                if (excludeCancelled && o.Cancelled)
                {
                    if (existed) { map.Remove(k); st.Removed++; }
                    continue;
                }
                // A changed order replaces the stored one whole, not field by field.
                map[k] = o;
                if (existed) st.Updated++; else st.Added++;
            }

            // Orders are sorted newest first by OrderDate compared as ordinal strings, with ties
            // broken by BillNo descending. Null dates become empty strings and so sort after any
            // date.
            full.Orders = map.Values
                .OrderByDescending(o => o.OrderDate ?? "", StringComparer.Ordinal)
                .ThenByDescending(o => o.BillNo ?? "", StringComparer.Ordinal)
                .ToList();
            RecalcSummary(full);
            return st;
        }

        private static string Key(PurchaseOrder o)
        {
            if (o == null) return "";
            var no = (o.BillNo ?? "").Trim();
            // Uses the trimmed bill number, or else the trimmed HeadId. An empty result makes
            // MergeInto skip the order.
            if (no.Length == 0) no = (o.HeadId ?? "").Trim();
            return no;
        }

        public static void RecalcSummary(PurchaseSnapshot snap)
        {
            if (snap == null) return;
            snap.Summary = snap.Summary ?? new PurchaseSummary();
            snap.Orders = snap.Orders ?? new List<PurchaseOrder>();

            double totalQty = 0, totalInstock = 0;
            int entryCount = 0, cancelled = 0;
            foreach (var o in snap.Orders)
            {
                // Each order recomputes its own totals first, so the summary follows the current
                // entries rather than previously stored totals.
                o.RecalcTotals();
                totalQty += o.TotalQty;
                totalInstock += o.TotalInstockQty;
                entryCount += o.EntryCount;
                if (o.Cancelled) cancelled++;
            }
            // ServerBillCount is not touched here; it keeps whatever value the snapshot already
            // had.
            snap.Summary.BillCount = snap.Orders.Count;
            snap.Summary.EntryCount = entryCount;
            snap.Summary.CancelledBills = cancelled;
            // The sums are rounded to 4 decimals after adding, so 0.1 + 0.2 is stored as 0.3.
            snap.Summary.TotalQty = Math.Round(totalQty, 4);
            snap.Summary.TotalInstockQty = Math.Round(totalInstock, 4);
        }

        public static PushSaveResult Save(
            PurchaseSnapshot full,
            PurchaseSnapshot changed,
            MergeStats stats,
            string watermark,
            string mode,
            string appDir)
        {
            if (full == null) throw new ArgumentNullException(nameof(full));
            string root = RootDir(appDir);
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);

            // This local-time stamp, down to the second, is used only in the change file name. A
            // second save within the same second overwrites that file.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var idx = LoadIndex(root);
            JObject boards = idx["boards"] as JObject;
            JObject old = (boards?[BoardKey]) as JObject;
            int oldVer = 1;
            if (old != null)
            {
                var vTok = old["version"];
                // The version is one more than the index's stored version, or 1 when there is no
                // record or no version; stored 7 gives 8. It replaces any version already set on
                // full.
                if (vTok != null && vTok.Type != JTokenType.Null) oldVer = vTok.Value<int>() + 1;
            }

            full.Version = oldVer;
            full.Board = BoardKey;
            full.BoardName = "采购订单";
            // An existing GeneratedAt is kept, and the change file and the index's lastRunAt reuse
            // it.
            if (string.IsNullOrWhiteSpace(full.GeneratedAt))
                full.GeneratedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            RecalcSummary(full);

            // The full and latest files get the same compact JSON, while the change file below is
            // indented.
            string fullJson = JsonConvert.SerializeObject(full, Formatting.None);
            string fullPath = FullPath(appDir);
            string latestPath = LatestPath(appDir);
            WriteAtomic(fullPath, fullJson);
            WriteAtomic(latestPath, fullJson);

            string changePath = "";
            // The change file is written only when changed has orders; otherwise changePath stays
            // empty and the index's change field is empty too.
            if (changed != null && changed.Orders != null && changed.Orders.Count > 0)
            {
                changePath = Path.Combine(root, "采购订单_变更_" + stamp + ".json");
                var chg = new PurchaseSnapshot
                {
                    Board = BoardKey,
                    BoardName = "采购订单",
                    Version = oldVer,
                    GeneratedAt = full.GeneratedAt,
                    Source = full.Source,
                    Operator = full.Operator,
                    Summary = changed.Summary ?? new PurchaseSummary(),
                    Orders = changed.Orders
                };
                WriteAtomic(changePath, JsonConvert.SerializeObject(chg, Formatting.Indented));
            }

            string csvOrder = Path.Combine(root, "采购订单_最新_订单.csv");
            string csvEntry = Path.Combine(root, "采购订单_最新_明细.csv");
            // Both CSVs are regenerated from full on every save, not appended to.
            WriteOrderCsv(csvOrder, full);
            WriteEntryCsv(csvEntry, full);

            var boardsObj = boards as JObject;
            if (boardsObj == null)
            {
                boardsObj = new JObject();
                idx["boards"] = boardsObj;
            }
            // The previous portal sync record is carried over so that rewriting the board record
            // keeps the last push result.
            var oldPortal = (old?["portal"]) as JObject;
            // changedEntries is taken from changed.Summary as supplied, not recomputed. A null
            // stats object gives zero added, updated and removed counts.
            var rec = new JObject
            {
                ["boardName"] = "采购订单",
                ["version"] = full.Version,
                ["lastRunAt"] = full.GeneratedAt,
                ["mode"] = mode ?? "full",
                ["watermark"] = watermark ?? "",
                ["billCount"] = full.Summary.BillCount,
                ["entryCount"] = full.Summary.EntryCount,
                ["cancelledBills"] = full.Summary.CancelledBills,
                ["totalQty"] = full.Summary.TotalQty,
                ["totalInstockQty"] = full.Summary.TotalInstockQty,
                ["changedBills"] = changed?.Orders != null ? changed.Orders.Count : 0,
                ["changedEntries"] = changed?.Summary != null ? changed.Summary.EntryCount : 0,
                ["addedBills"] = stats != null ? stats.Added : 0,
                ["updatedBills"] = stats != null ? stats.Updated : 0,
                ["removedBills"] = stats != null ? stats.Removed : 0,
                ["serverBillCount"] = full.Summary.ServerBillCount,
                ["operator"] = full.Operator ?? "",
                ["fullSnapshot"] = Path.GetFileName(fullPath),
                ["latest"] = Path.GetFileName(latestPath),
                ["change"] = changePath.Length > 0 ? Path.GetFileName(changePath) : "",
                ["csvOrder"] = Path.GetFileName(csvOrder),
                ["csvEntry"] = Path.GetFileName(csvEntry)
            };
            if (oldPortal != null) rec["portal"] = oldPortal;
            boardsObj[BoardKey] = rec;
            idx["updatedAt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            string indexPath = Path.Combine(root, "_index.json");
            // The index is written after all the data files, so its file names refer to files
            // already on disk.
            WriteAtomic(indexPath, idx.ToString(Formatting.Indented));

            return new PushSaveResult
            {
                SnapshotPath = fullPath,
                LatestPath = latestPath,
                OrderCsvPath = csvOrder,
                EntryCsvPath = csvEntry,
                IndexPath = indexPath,
                Directory = root,
                ChangePath = changePath
            };
        }

        public static void SavePortalState(string appDir, bool ok, int accepted, string message, int version)
        {
            // Any exception here, from creating the directory to writing the index, is caught and
            // discarded, and the method returns normally.
            try
            {
                string root = RootDir(appDir);
                if (!Directory.Exists(root)) Directory.CreateDirectory(root);
                var idx = LoadIndex(root);
                var boards = idx["boards"] as JObject;
                if (boards == null) { boards = new JObject(); idx["boards"] = boards; }
                var rec = boards[BoardKey] as JObject;
                // If Save has never run, this creates a bare board record that holds only the
                // portal entry.
                if (rec == null) { rec = new JObject(); boards[BoardKey] = rec; }
                // The whole portal entry is replaced. version is taken from the caller and not
                // checked against the board's stored version.
                rec["portal"] = new JObject
                {
                    ["syncedAt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                    ["ok"] = ok,
                    ["accepted"] = accepted,
                    ["version"] = version,
                    ["message"] = message ?? ""
                };
                WriteAtomic(Path.Combine(root, "_index.json"), idx.ToString(Formatting.Indented));
            }
            catch { }
        }

        internal static void WriteAtomic(string path, string content)
        {
            // The content is written to a .tmp sibling first and then replaces the target in one
            // step, so a failed write leaves the existing target untouched and the target is never
            // absent. Output is UTF-8 without a byte-order mark.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        private static void WriteOrderCsv(string path, PurchaseSnapshot snap)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", OrderHeaders));
            foreach (var o in snap.Orders ?? new List<PurchaseOrder>())
            {
                string[] cells =
                {
                    o.BillNo, o.BillType, o.Creator, o.OrderDate, o.Customer, o.Buyer, o.Status,
                    o.HqContractNo, o.HqContractStatus, o.HqFinalAuditTime, o.DeliveryPlanDate,
                    o.DeliveryDate, o.EntryCount.ToString(CultureInfo.InvariantCulture), Fmt(o.TotalQty),
                    Fmt(o.TotalInstockQty), o.Cancelled ? "是" : "", o.ModifyDate, o.Remark
                };
                sb.AppendLine(string.Join(",", cells.Select(Escape)));
            }
            // The CSV files carry a UTF-8 byte-order mark, unlike the JSON files.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static void WriteEntryCsv(string path, PurchaseSnapshot snap)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", EntryHeaders));
            foreach (var o in snap.Orders ?? new List<PurchaseOrder>())
            {
                // An order without entries adds no rows. Each entry row repeats its order's bill
                // number as the column linking it to the order CSV.
                if (o.Entries == null) continue;
                foreach (var e in o.Entries)
                {
                    string[] cells =
                    {
                        o.BillNo, e.Code, e.Product, e.Model, Fmt(e.Qty), Fmt(e.InstockQty), e.AuxAttr
                    };
                    sb.AppendLine(string.Join(",", cells.Select(Escape)));
                }
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string Fmt(double v)
        {
            // Whole values print without a decimal point, and others with at most two decimals:
            // 12.0 gives 12, 3.456 gives 3.46, and 2.5 gives 2.5.
            if (Math.Abs(v - Math.Round(v)) < 1e-9) return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
        {
            s = s ?? "";
            // Line breaks become spaces so each record stays on one line. CRLF is replaced first
            // so that it yields one space, not two.
            if (s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0)
                s = s.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            // A field containing a comma or a quote is wrapped in quotes, with inner quotes
            // doubled: a"b,c becomes "a""b,c".
            if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }

    /// <summary>
    /// Total sums the three counts. Changed orders without a key, and cancelled orders absent from
    /// full, are counted in none of them.
    /// </summary>
    public sealed class MergeStats
    {
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Removed { get; set; }
        public int Total => Added + Updated + Removed;
    }
}
