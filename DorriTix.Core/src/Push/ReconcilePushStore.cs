/*
 * Saves the stock-reconciliation snapshot as one JSON file under the push root and keeps its entry
 * in the _index.json it shares with other boards. Save reads the previous entry to number the new
 * version, writes the snapshot, and then rebuilds the index entry, carrying over the portal block.
 * SavePortalState writes only that portal block into the same entry. LoadState and LoadLatest read
 * the two files back, and both writers go through PushStore.WriteAtomic, which writes a
 * temporary file before moving it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorriTix.Core.Models;

namespace DorriTix.Core.Push
{
    /// <summary>
    /// 库存对账（看板「库存数据」）落盘存储。
    /// 复用推送根目录与看板索引 _index.json。
    /// 产物：库存对账_最新.json（最新快照）。
    /// </summary>
    public static class ReconcilePushStore
    {
        /// <summary>看板 key（索引 boards 下的键）</summary>
        public const string BoardKey = "reconcile";
        public const string BoardName = "库存数据";

        /// <summary>
        /// This is a fixed file name, so each Save overwrites the previous snapshot instead of
        /// keeping one file per version.
        /// </summary>
        public static string LatestPath(string appDir)
            => Path.Combine(PushStore.RootDir(appDir), "库存对账_最新.json");

        /// <summary>上次发布记录（索引 boards.reconcile），未发布过返回 null。
        /// 含 portal 块（中转态，见 SavePortalState）。</summary>
        public static JObject LoadState(string appDir)
        {
            // Returns the raw JObject as Save and SavePortalState wrote it; a missing boards
            // object also yields null.
            var idx = PushStore.LoadIndex(PushStore.RootDir(appDir));
            return idx["boards"]?[BoardKey] as JObject;
        }

        /// <summary>读取落盘的对账快照文件（库存对账_最新.json）。
        /// 不存在或解析失败返回 null。</summary>
        public static ReconcileSnapshot LoadLatest(string appDir)
        {
            var path = LatestPath(appDir);
            if (!File.Exists(path)) return null;
            try
            {
                var snap = JsonConvert.DeserializeObject<ReconcileSnapshot>(File.ReadAllText(path));
                if (snap == null) return null;
                // Replaces lists and the summary when the file held JSON null for them, so callers
                // can enumerate Rows and Views and read Summary without null checks.
                snap.Rows = snap.Rows ?? new List<ReconcilePushRow>();
                snap.Views = snap.Views ?? new List<ReconcilePushView>();
                snap.Summary = snap.Summary ?? new ReconcilePushSummary();
                return snap;
            }
            catch (Exception) { return null; }
        }

        /// <summary>落盘：库存对账_最新.json；刷新 _index.json 的 reconcile 条目。</summary>
        public static string Save(ReconcileSnapshot snap, string appDir)
        {
            if (snap == null) throw new ArgumentNullException(nameof(snap));
            var root = PushStore.RootDir(appDir);
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);

            var idx = PushStore.LoadIndex(root);
            var prev = idx["boards"]?[BoardKey] as JObject;
            int version = 1;
            // The version is the previous entry's version plus one, so a stored 7 gives 8; with no
            // entry or a null version it is 1. SavePortalState never changes this number.
            if (prev != null && prev["version"] != null && prev["version"].Type != JTokenType.Null)
                version = prev["version"].Value<int>() + 1;

            snap.Version = version;
            snap.Board = BoardKey;
            snap.BoardName = BoardName;
            // A caller-supplied GeneratedAt is kept, and only a blank one is filled with local
            // time and offset; the same value becomes the index's lastRunAt.
            if (string.IsNullOrWhiteSpace(snap.GeneratedAt))
                snap.GeneratedAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

            // 最新快照
            var latestPath = LatestPath(appDir);
            // The snapshot is written before the index, so a failure here throws out of Save while
            // the index still describes the previous version.
            PushStore.WriteAtomic(latestPath, JsonConvert.SerializeObject(snap, Formatting.None));

            // 发布历史看 _index.json 的 lastRunAt / version。

            // 索引（boards 下只更新本键，其它看板条目原样保留）
            var boards = idx["boards"] as JObject;
            if (boards == null) { boards = new JObject(); idx["boards"] = boards; }
            // The new entry replaces the old one whole, so any key not rebuilt here is dropped;
            // only portal is copied across below.
            var entry = new JObject
            {
                ["boardName"] = BoardName,
                ["version"] = snap.Version,
                ["lastRunAt"] = snap.GeneratedAt,
                ["totalItems"] = snap.Summary.TotalItems,
                ["restockCount"] = snap.Summary.RestockCount,
                ["restockQty"] = (double)snap.Summary.RestockQty,
                ["noPriceCount"] = snap.Summary.NoPriceCount,
                ["orphanCount"] = snap.Summary.OrphanCount,
                ["mainWarehouses"] = string.Join("|", snap.MainWarehouses ?? new List<string>()),
                ["storeWarehouseCount"] = (snap.StoreWarehouses ?? new List<string>()).Count,
                ["operator"] = snap.Operator ?? "",
                ["latest"] = Path.GetFileName(latestPath)
            };
            var counts = new JObject();
            // Summary and its ViewCounts are dereferenced without null checks, so both must be set
            // before Save is called.
            foreach (var kv in snap.Summary.ViewCounts) counts[kv.Key] = kv.Value;
            entry["viewCounts"] = counts;
            // 保留中转态：把上次条目的 portal 块原样接回新 entry（见 SavePortalState）。
            var prevPortal = prev?["portal"] as JObject;
            // Without this carry-over, each Save would erase the last sync result written by
            // SavePortalState.
            if (prevPortal != null) entry["portal"] = prevPortal;

            boards[BoardKey] = entry;
            idx["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            PushStore.WriteAtomic(Path.Combine(root, "_index.json"), idx.ToString(Formatting.Indented));

            return latestPath;
        }

        /// <summary>记录对账中转结果（写入 _index.json boards.reconcile.portal）。
        /// ok：是否成功；accepted：服务端接收条数；message：失败原因。</summary>
        public static void SavePortalState(string appDir, bool ok, int accepted, string message, int version)
        {
            // Exceptions are swallowed, so the caller gets no signal when the portal state could
            // not be written.
            try
            {
                var root = PushStore.RootDir(appDir);
                if (!Directory.Exists(root)) Directory.CreateDirectory(root);
                var idx = PushStore.LoadIndex(root);
                var boards = idx["boards"] as JObject;
                if (boards == null) { boards = new JObject(); idx["boards"] = boards; }
                var entry = boards[BoardKey] as JObject;
                // If Save has never run, this creates a stub entry holding only boardName; a later
                // Save then starts at version 1 and still keeps this portal block.
                if (entry == null) { entry = new JObject { ["boardName"] = BoardName }; boards[BoardKey] = entry; }
                // The portal block is replaced whole. Its version comes from the caller, not from
                // the entry, and records which snapshot the sync refers to.
                entry["portal"] = new JObject
                {
                    ["syncedAt"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
                    ["ok"] = ok,
                    ["accepted"] = accepted,
                    ["version"] = version,
                    ["message"] = message ?? ""
                };
                PushStore.WriteAtomic(Path.Combine(root, "_index.json"), idx.ToString(Formatting.Indented));
            }
            catch (Exception) { /* 中转状态落盘失败不影响主流程 */ }
        }
    }
}
