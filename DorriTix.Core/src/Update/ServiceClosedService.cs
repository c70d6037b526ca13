/*
 * Fetches a small remote JSON config that says whether the service is switched off, along with a
 * notice title, notice content and contact text. CheckAsync tries each source in turn and keeps
 * the first response that parses. It holds that result in memory and also writes it to a JSON file
 * under local app data. When every source fails, Snapshot falls back to the in-memory copy and
 * then to that file. Network rounds are throttled to one per five minutes unless forced, and a
 * one-slot semaphore lets only one round run at a time.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DorriTix.Core.Update
{
    /// <summary>
    /// 全局服务关闭开关（远程熔断）。
    /// 拉取 pc_service_config.json，若 is_service_closed=true 则弹出关闭公告。
    /// 先走主地址，失败则回退备用地址。全部失败时保留上次成功缓存。
    /// </summary>
    public sealed class ServiceClosedConfig
    {
        /// <summary>
        /// The snake_case names match the remote JSON; absent strings stay empty and an absent flag
        /// stays false.
        /// </summary>
        [JsonPropertyName("is_service_closed")]
        public bool IsServiceClosed { get; set; }

        [JsonPropertyName("notice_title")]
        public string NoticeTitle { get; set; } = "";

        [JsonPropertyName("notice_content")]
        public string NoticeContent { get; set; } = "";

        [JsonPropertyName("contact")]
        public string Contact { get; set; } = "";
    }

    public sealed class ServiceClosedService
    {
        private const string PrimaryUrl = "https://www.updates-primary.example/tool/PC/pc_service_config.json";
        private const string SecondaryUrl = "https://down.updates-mirror.example/up/PC/pc_service_config.json";

        // 环境变量 LANMETEC_SERVICE_URL 可覆盖（指向本机/测试服务器），与更新清单地址的覆盖方式相同
        private static string[] Urls
        {
            get
            {
                // A non-blank variable replaces both built-in sources with one trimmed URL, so in
                // that mode there is no fallback source.
                var env = Environment.GetEnvironmentVariable("LANMETEC_SERVICE_URL");
                return string.IsNullOrWhiteSpace(env) ? new[] { PrimaryUrl, SecondaryUrl } : new[] { env.Trim() };
            }
        }

        private readonly HttpClient _http;
        /// <summary>
        /// Last config fetched successfully in this process; it stays null until a fetch succeeds.
        /// </summary>
        private ServiceClosedConfig? _lastGood;
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// MinValue guarantees that the first call passes the throttle check.
        /// </summary>
        private DateTime _lastCheckUtc = DateTime.MinValue;

        // 缓存文件：上次成功返回的配置 JSON
        private static readonly string CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorriTix", "service_closed_cache.json");

        // 节流：调用间隔最小值
        private static readonly TimeSpan Throttle = TimeSpan.FromMinutes(5);

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public ServiceClosedService()
        {
            // Each source gets at most three seconds; the timeout surfaces as an exception, which
            // the loop's catch turns into a move to the next source.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) }; // 快速失败
            _http.DefaultRequestHeaders.Add("User-Agent", "DorriTix/PC");
        }

        /// <summary>检查服务状态。force=true 时忽略节流（助手菜单等主动操作用）。</summary>
        public async Task<ServiceClosedConfig?> CheckAsync(bool force = false, CancellationToken ct = default)
        {
            // 节流：距离上次检查不足5分钟则返回缓存
            if (!force && DateTime.UtcNow - _lastCheckUtc < Throttle)
                return Snapshot();

            // The check is repeated after the gate: a caller that waited while another round
            // finished gets that result instead of fetching again.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (!force && DateTime.UtcNow - _lastCheckUtc < Throttle)
                    return Snapshot();

                // The time is stamped before fetching, so a round in which every source fails
                // still starts a new five-minute window.
                _lastCheckUtc = DateTime.UtcNow;

                ServiceClosedConfig? fetched = null;
                foreach (var url in Urls)
                {
                    try
                    {
                        // 加随机参避免缓存
                        var u = url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
                        using var resp = await _http.GetAsync(u, ct).ConfigureAwait(false);
                        if (!resp.IsSuccessStatusCode) continue;
                        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(json)) continue;
                        // Non-success status, an empty body or a null result each move on to the
                        // next source. Exceptions from HTTP, timeouts or malformed JSON land in
                        // the catch below.
                        var cfg = JsonSerializer.Deserialize<ServiceClosedConfig>(json, JsonOpts);
                        if (cfg is null) continue;
                        fetched = cfg;
                        break;
                    }
                    catch { /* 该源失败，试下一个 */ }
                }

                if (fetched is not null)
                {
                    _lastGood = fetched;
                    SaveCache(fetched);
                    return fetched;
                }

                // 全部失败：返回内存缓存，再退回本地文件缓存
                return Snapshot();
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// The memory copy wins. Otherwise the file is read and parsed on every call without being
        /// stored in _lastGood. A missing, blank or unreadable file yields null.
        /// </summary>
        private ServiceClosedConfig? Snapshot()
        {
            if (_lastGood is not null) return _lastGood;
            try
            {
                if (!File.Exists(CachePath)) return null;
                var text = File.ReadAllText(CachePath);
                if (string.IsNullOrWhiteSpace(text)) return null;
                return JsonSerializer.Deserialize<ServiceClosedConfig>(text, JsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the folder and overwrites the file. Any failure is ignored, so only persistence
        /// across restarts is lost.
        /// </summary>
        private static void SaveCache(ServiceClosedConfig cfg)
        {
            try
            {
                var dir = Path.GetDirectoryName(CachePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(cfg, JsonOpts);
                File.WriteAllText(CachePath, json);
            }
            catch { /* 缓存失败不影响功能 */ }
        }
    }
}
