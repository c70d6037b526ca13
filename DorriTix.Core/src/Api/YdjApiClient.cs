/*
 * The ERP web API client: logs in, runs list queries, reads the stock parameters, opens bills for
 * modify and posts raw operations, all as JSON over HTTP against the configured base URL. Also
 * declares the exception the collector throws when a query reports failure, and a holder for a
 * batch-modify response's header data, page id and root JSON.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorriTix.Core.Models;

namespace DorriTix.Core.Api
{
    /// <summary>
    /// Each instance owns one HttpClient, so the session header that LoginAsync sets is sent with
    /// every later query, modify and raw post made through it.
    /// </summary>
    public sealed class YdjApiClient : IDisposable
    {
        private readonly ToolConfig _cfg;
        private readonly HttpClient _http;

        public string LoggedInUser { get; private set; } = "";
        public string Uid { get; private set; } = "";

        public YdjApiClient(ToolConfig cfg)
        {
            // A null config throws at once. Normalize runs before BaseUrl and HttpTimeoutSeconds
            // are read, so the HttpClient is built from the normalised values.
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _cfg.Normalize();
            _http = new HttpClient { BaseAddress = new Uri(_cfg.BaseUrl), Timeout = TimeSpan.FromSeconds(_cfg.HttpTimeoutSeconds) };
        }

        /// <summary>登录；失败抛出 YdjApiException，消息为服务端说明（不带「登录失败」前缀，由调用方加）。</summary>
        public async Task LoginAsync(CancellationToken ct = default)
        {
            var body = new JObject { ["userName"] = _cfg.UserName ?? "", ["password"] = _cfg.Password ?? "", ["appId"] = _cfg.AppId ?? "" };
            // Parse has already checked that operationResult is a JSON object, so this cast cannot
            // fail. A non-JSON body or an HTTP error status throws before this point.
            var op = (JObject)Parse(await PostRawAsync("auth/login", body, ct).ConfigureAwait(false))["operationResult"];
            if (op.Value<bool?>("isSuccess") != true)
                throw new YdjApiException(Convert.ToString(op["msg"] ?? ""));
            var srv = op["srvData"] as JObject ?? new JObject();
            // The old header is removed before the new one is added, so a second login replaces
            // the token instead of sending two x-session values.
            _http.DefaultRequestHeaders.Remove("x-session");
            _http.DefaultRequestHeaders.Add("x-session", Convert.ToString(srv["token"] ?? ""));
            Uid = Convert.ToString(srv["uid"] ?? "");
            // When the server data has no userName, the configured user name is used instead.
            LoggedInUser = Convert.ToString(srv["userName"] ?? _cfg.UserName);
        }

        /// <summary>仓库列表（ydj_storehouse）。</summary>
        public async Task<List<WarehouseInfo>> GetWarehousesAsync(CancellationToken ct = default)
        {
            var req = new QueryRequest().Fields("fbillhead_id", "fnumber", "fname");
            var res = await QueryAsync("ydj_storehouse", req, ct).ConfigureAwait(false);
            // Unlike QueryAsync, this method turns a reported failure into an exception.
            if (!res.IsSuccess) throw new YdjApiException("仓库列表查询失败：" + res.Message);
            return res.Rows.Select(r => new WarehouseInfo { Id = r.Str("fbillhead_id"), Number = r.Str("fnumber"), Name = r.Str("fname") }).ToList();
        }

        /// <summary>库存参数（sys_stockparam）的预留天数；读不到时返回 null，由 ToolConfig.ApplyStockParam 保留本地兜底。</summary>
        public async Task<StockParamInfo?> GetStockParamAsync(CancellationToken ct = default)
        {
            var res = await QueryAsync("sys_stockparam", new QueryRequest().Fields("freserveday"), ct).ConfigureAwait(false);
            // A failed query and an empty result both give null, and only the first row is read.
            if (!res.IsSuccess || res.Count == 0) return null;
            return new StockParamInfo { ReserveDay = (int)res.Rows[0].Num("freserveday"), Raw = JObject.FromObject(res.Rows[0]) };
        }

        /// <summary>列表查询；服务端报告的失败留在 QueryResult 里由调用方判断。</summary>
        public async Task<QueryResult> QueryAsync(string formId, QueryRequest req, CancellationToken ct = default)
        {
            // Each query gets a fresh page id, so no two calls share one.
            var url = "list/" + formId + "?operationno=querydata&pageid=" + Guid.NewGuid().ToString("D");
            // Only HTTP errors throw here. A failure that the server reports in the body is left
            // in the QueryResult, which is why the collector checks IsSuccess on every page.
            return QueryResult.FromResponse(await PostRawAsync(url, JObject.FromObject(req), ct).ConfigureAwait(false));
        }

        /// <summary>打开单据（modify），返回表单 uiData。</summary>
        public async Task<JObject> ModifyAsync(string formId, string pk, CancellationToken ct = default)
            => (await ModifyFullAsync(formId, pk, ct).ConfigureAwait(false)).UiData;

        public async Task<ModifyResult> ModifyFullAsync(string formId, string pk, CancellationToken ct = default)
        {
            // The page id is generated here, used in the modify URL and returned in ModifyResult.
            var pageId = Guid.NewGuid().ToString("D");
            var body = new JObject { ["selectedRows"] = new JArray { new JObject { ["PKValue"] = pk } }, ["simpleData"] = new JObject() };
            var raw = await PostRawAsync("bill/" + formId + "?operationno=modify&pageid=" + pageId + "&formlayoutid=", body, ct).ConfigureAwait(false);
            var root = Parse(raw);
            var op = root["operationResult"];
            // The form data sits at the first htmlAction's actionParams.fsp.uiData. If any step on
            // that path is missing, the result is null and the call throws with the server's msg.
            var ui = (op["htmlActions"] as JArray)?.FirstOrDefault()?["actionParams"]?["fsp"]?["uiData"] as JObject;
            if (ui == null)
                throw new YdjApiException(formId + " " + pk + " 打开失败：" + Convert.ToString(op["msg"] ?? ""));
            return new ModifyResult { UiData = ui, PageId = pageId, Root = root };
        }

        /// <summary>POST JSON 到相对地址，返回响应原文；HTTP 失败抛 YdjApiException。</summary>
        public async Task<string> PostRawAsync(string relativeUrl, JObject body, CancellationToken ct = default)
        {
            // The body is sent as compact UTF-8 JSON.
            using var content = new StringContent(body.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(relativeUrl, content, ct).ConfigureAwait(false);
            // The response text is read before the status check, so an HTTP failure message can
            // carry its first 200 characters. For example, a 500 with a 1,000-character body
            // reports characters 0–199.
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new YdjApiException("HTTP " + (int)resp.StatusCode + " " + relativeUrl + "：" + (text.Length > 200 ? text.Substring(0, 200) : text));
            return text;
        }

        /// <summary>解析响应；不是 JSON 或缺少 operationResult 时抛 YdjApiException。</summary>
        private static JObject Parse(string raw)
        {
            JObject root;
            // Only JSON syntax errors are rewrapped as YdjApiException. The original exception
            // text is replaced by a fixed message.
            try { root = JObject.Parse(raw); }
            catch (JsonException) { throw new YdjApiException("响应不是合法 JSON"); }
            // A root without an operationResult object throws. Every caller of Parse can therefore
            // index operationResult without a null check.
            return root["operationResult"] is JObject ? root : throw new YdjApiException("缺少 operationResult");
        }

        /// <summary>
        /// Disposing the client disposes its HttpClient, so no later call can use this instance.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }

    public class YdjApiException : Exception
    {
        public YdjApiException(string message) : base(message) { }
    }

    /// <summary>「批量修改（单据）」成功响应：表头 ui-data、页面 id 与原始响应对象。</summary>
    public sealed class ModifyResult
    {
        public JObject UiData { get; set; }
        public string PageId { get; set; }
        public JObject Root { get; set; }
    }
}
