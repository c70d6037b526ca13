/*
 * Holds one process-wide ERP API client and the identity that goes with it, and swaps both under a
 * lock so callers on background threads see a consistent session. LoginAsync builds a new client
 * and logs it in before replacing the current one. The old client is disposed only after the swap.
 * SignOut clears the client the same way. GetApiAsync hands out the current client, or logs in
 * from the saved config file when there is none.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorriTix.Core;
using DorriTix.Core.Api;

namespace DorriTix.App
{
    /// <summary>
    /// 工作台单一登录会话：统一复用 config.json 与 YdjApiClient。
    /// 线程安全：LoginAsync / GetApiAsync 可能从后台线程调用。
    /// </summary>
    internal static class WorkbenchSession
    {
        /// <summary>
        /// Written only under Gate, but read without the lock by IsLoggedIn and GetApiAsync.
        /// </summary>
        private static YdjApiClient _api;
        private static readonly object Gate = new object();
        /// <summary>Lets one GetApiAsync caller at a time log in from the config file.</summary>
        private static readonly SemaphoreSlim LoginGate = new SemaphoreSlim(1, 1);

        /// <summary>当前登录配置；未登录时为 null。</summary>
        public static ToolConfig Config { get; private set; }

        public static bool IsLoggedIn
        {
            // Both a client and a non-blank Uid are required; SignOut clears both.
            get { return _api != null && !string.IsNullOrWhiteSpace(Uid); }
        }

        public static string UserName { get; private set; } = "";
        public static string Uid { get; private set; } = "";

        /// <summary>最近一次成功登录的时间（本机时区），未登录时无值。</summary>
        public static DateTime LoginAt { get; private set; }

        /// <summary>
        /// Raised outside the lock after each login or sign-out. Because of ConfigureAwait(false),
        /// handlers may run on a thread-pool thread.
        /// </summary>
        public static event Action Changed;

        /// <summary>登录并切换为当前会话（会替换上一个 ApiClient）。</summary>
        public static async Task<YdjApiClient> LoginAsync(ToolConfig cfg, CancellationToken ct = default(CancellationToken))
        {
            if (cfg == null) throw new YdjApiException("配置为空");
            // Normalizing first means the new client is built from the normalized values.
            cfg.Normalize();

            var api = new YdjApiClient(cfg);
            try
            {
                // If login fails or is cancelled, the new client is disposed and the error
                // rethrown, and the current session is left untouched.
                await api.LoginAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                api.Dispose();
                throw;
            }

            YdjApiClient old;
            lock (Gate)
            {
                // The old client is disposed after the lock is released, so Dispose never runs
                // while Gate is held.
                old = _api;
                _api = api;
                Config = cfg;
                UserName = cfg.UserName;
                Uid = api.Uid;
                LoginAt = DateTime.Now;
            }
            old?.Dispose();
            Changed?.Invoke();
            return api;
        }

        /// <summary>
        /// 获取可复用的 API 客户端；未登录时按本地配置自动登录。
        /// </summary>
        public static async Task<YdjApiClient> GetApiAsync(CancellationToken ct = default(CancellationToken))
        {
            var api = _api;
            if (api != null && IsLoggedIn)
                return api;

            // Fallback path: one caller at a time; a caller that waited takes the session the
            // first one made. Reload saved credentials and throw if the user name or password is
            // blank.
            await LoginGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                api = _api;
                if (api != null && IsLoggedIn)
                    return api;
                var cfg = ToolConfig.Load(Workbench.ConfigPath);
                if (string.IsNullOrWhiteSpace(cfg.UserName) || string.IsNullOrWhiteSpace(cfg.Password))
                    throw new YdjApiException("尚未登录，请先登录账号。");

                // Returns the client this login created.
                return await LoginAsync(cfg, ct).ConfigureAwait(false);
            }
            finally { LoginGate.Release(); }
        }

        /// <summary>退出当前账号并释放当前 ApiClient。</summary>
        public static void SignOut()
        {
            YdjApiClient old;
            lock (Gate)
            {
                old = _api;
                _api = null;
                Config = null;
                UserName = "";
                Uid = "";
                LoginAt = default(DateTime);
            }
            old?.Dispose();
            Changed?.Invoke();
        }

        /// <summary>判断异常是否像登录失效（401 / token 无效）。</summary>
        public static bool IsAuthError(Exception ex)
        {
            // Matches on message text only. For example, "HTTP 401" matches, and so does
            // GetApiAsync's own "尚未登录" message, because it contains "登录".
            if (ex == null) return false;
            var msg = ex.Message ?? "";
            return msg.IndexOf("401", StringComparison.Ordinal) >= 0
                || msg.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("登录", StringComparison.Ordinal) >= 0
                || msg.IndexOf("bearerToken", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
