/*
 * Keeps an append-only operation log: one camelCase JSON object per line in a file under the
 * application folder. Static methods add a record, read all records newest first, and delete the
 * file. Append and Clear share one lock, while Load reads without it. Each method swallows its
 * exceptions, so a failed read returns an empty or partial list instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DorriTix.Core.Log
{
    // 操作日志：落地在 AppDomain.BaseDirectory\日志\操作日志.jsonl，一行一条 JSON。
    public sealed class OperationRecord
    {
        public string Time { get; set; }       // 本地时间字符串 yyyy-MM-dd HH:mm:ss
        public string Module { get; set; }     // 操作模块
        public string Operator { get; set; }   // 操作人
        public string Summary { get; set; }    // 一句话说明
        public string Path { get; set; }       // 操作留档文件夹的路径；没有则为空
    }

    public static class OperationLog
    {
        static readonly object Gate = new object();
        static readonly JsonSerializerSettings Camel = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.None,
            DateFormatString = "yyyy-MM-dd HH:mm:ss"
        };

        /// 操作日志文件绝对路径
        public static string FilePath => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "日志", "操作日志.jsonl");

        /// 一行一条 JSON 逐行追加；失败静默吞掉，绝不影响模块正常运行
        public static void Append(OperationRecord r)
        {
            if (r == null) return;
            try
            {
                // A missing time, module or summary is filled in on the passed record itself
                // before serializing. Operator and Path are written as given, including null.
                if (string.IsNullOrWhiteSpace(r.Time)) r.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (string.IsNullOrWhiteSpace(r.Module)) r.Module = "未知模块";
                if (string.IsNullOrWhiteSpace(r.Summary)) r.Summary = "";
                string line = JsonConvert.SerializeObject(r, Camel);
                lock (Gate)
                {
                    string dir = System.IO.Path.GetDirectoryName(FilePath);
                    // Creates the log folder on first use. This happens inside the lock, so
                    // concurrent appends do not both try to create it.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.AppendAllText(FilePath, line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        /// 读取全部记录，按时间降序返回。解析失败的行静默跳过
        public static List<OperationRecord> Load()
        {
            var list = new List<OperationRecord>();
            try
            {
                string path = FilePath;
                // If no file exists yet, the result is an empty list.
                if (!File.Exists(path)) return list;
                foreach (string line in File.ReadAllLines(path))
                {
                    string t = (line ?? "").Trim();
                    if (t.Length == 0) continue;
                    try
                    {
                        // Deserializing uses default settings; Newtonsoft matches property names
                        // regardless of case, so the camelCase keys map back onto the properties.
                        var r = JsonConvert.DeserializeObject<OperationRecord>(t);
                        if (r != null) list.Add(r);
                    }
                    catch { }
                }
            }
            catch { }
            // 时间字符串 yyyy-MM-dd HH:mm:ss 可以按字典序正确排序
            list.Sort((a, b) => string.Compare(b.Time ?? "", a.Time ?? "", StringComparison.Ordinal));
            // The list is returned after the descending sort. A record with a null Time compares
            // as an empty string and ends up last.
            return list;
        }

        /// 清空全部操作日志
        public static void Clear()
        {
            try
            {
                lock (Gate)
                {
                    string path = FilePath;
                    // Removes the whole file rather than truncating it; the next Append recreates
                    // both the folder and the file if needed.
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch { }
        }
    }
}
