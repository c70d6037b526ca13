/*
 * Sends a list of rows to a portal endpoint as a series of POSTed JSON parts. PushBoardAsync cuts
 * the rows into batches and wraps each slice in an envelope. The envelope carries the board, the
 * version, a batch id shared by all parts, and the part numbering. MakeWire then gzips the
 * serialized envelope when that saves enough bytes. SendPartAsync posts one part with the token
 * header and retries transient failures with growing waits; the first part that still fails ends
 * the push, and the result reports how many rows were confirmed before it. PushAsync adapts a
 * purchase snapshot into that call, and one static HttpClient serves every instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorriTix.Core.Push
{
    public sealed class PortalPusher
    {
        // 单例复用，关闭 Cookie
        private static System.Net.Http.HttpClient CreateHttp()
        {
            // With cookies off, no session state carries between requests, and each part is
            // identified to the portal only by its x-push-token header.
            var h = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseCookies = false });
            // When this timeout expires, the request fails with an OperationCanceledException
            // while ct is not cancelled, which SendPartAsync records as an upload timeout and
            // retries.
            h.Timeout = TimeSpan.FromSeconds(75);   // 小批量也卡死时别久等；重试由 MaxRetry 控制
            try { h.DefaultRequestHeaders.Add("User-Agent", "DorriTix-Push/1.7"); } catch { }
            return h;
        }

        /// <summary>
        /// This client is static, so every PortalPusher instance and every part share it.
        /// Per-request settings such as the token and Connection: close are set on each
        /// HttpRequestMessage instead.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = CreateHttp();
        /// <summary>
        /// This counts attempts per part, not extra retries: 5 means up to five POSTs, and zero or
        /// a negative value is treated as a single attempt.
        /// </summary>
        public int MaxRetry { get; set; } = 5;
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Bytes holds either the raw UTF-8 JSON or its gzip form, and Gzip says which, which
        /// decides the Content-Encoding header. RawBytes keeps the uncompressed length for the
        /// progress text.
        /// </summary>
        private sealed class WireBody
        {
            public byte[] Bytes;
            public bool Gzip;
            public int RawBytes;
        }

        /// <summary>
        /// The JSON is encoded as UTF-8 without a byte-order mark and compressed only from 8192
        /// bytes up. The gzip form is kept only if it is under 90% of the raw size, so 20,000 raw
        /// bytes must pack below 18,000. Any compression error falls back to the raw bytes.
        /// </summary>
        private static WireBody MakeWire(string json)
        {
            byte[] raw = Utf8NoBom.GetBytes(json);
            // 8KB 及以上才压缩一次
            if (raw.Length >= 8 * 1024)
            {
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        // leaveOpen keeps ms usable after the GZipStream is disposed. Disposing
                        // the gzip stream first flushes its trailer, so ToArray sees the complete
                        // compressed data.
                        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                            gz.Write(raw, 0, raw.Length);
                        byte[] packed = ms.ToArray();
                        if (packed.Length > 0 && packed.Length < raw.Length * 0.9)
                            return new WireBody { Bytes = packed, Gzip = true, RawBytes = raw.Length };
                    }
                }
                catch { }
            }
            return new WireBody { Bytes = raw, Gzip = false, RawBytes = raw.Length };
        }

        /// <summary>兼容旧调用：推送本地内存中的采购订单快照。</summary>
        public Task<PortalPushResult> PushAsync(Models.PurchaseSnapshot snap, string portalUrl, string token, int batchSize,
            Action<string> progress, CancellationToken ct = default)
        {
            // A missing snapshot or empty order list returns without touching the network; Ok
            // stays false and BatchId stays empty.
            if (snap == null || snap.Orders == null || snap.Orders.Count == 0)
                return Task.FromResult(new PortalPushResult { Message = "本地没有可推送的订单数据，请先采集" });

            // Delegates with the board defaulting to purchase_order, the orders placed under an
            // "orders" property, and no extra envelope fields.
            return PushBoardAsync(
                string.IsNullOrWhiteSpace(snap.Board) ? PushStore.BoardKey : snap.Board,
                snap.Version,
                snap.GeneratedAt,
                snap.Operator,
                snap.Summary,
                snap.Orders.Cast<object>().ToList(),
                "orders",
                portalUrl, token, batchSize, progress, null, ct);
        }

        public async Task<PortalPushResult> PushBoardAsync(
            string board,
            int version,
            string generatedAt,
            string operatorName,
            object summary,
            IList<object> rows,
            string rowsProperty,
            string portalUrl,
            string token,
            int batchSize,
            Action<string> onProgress,
            object extra = null,
            CancellationToken ct = default)
        {
            // The first 16 hex characters of a new GUID. Every part of this push carries the same
            // id, so the receiver can tie the parts together.
            var res = new PortalPushResult { BatchId = Guid.NewGuid().ToString("N").Substring(0, 16) };
            string prop = string.IsNullOrWhiteSpace(rowsProperty) ? "rows" : rowsProperty;
            // Only the unit word in the messages depends on the board: reconcile counts items, and
            // any other board counts bills.
            string unit = board == ReconcilePushStore.BoardKey ? "个商品" : "张单";
            // The checks run before Parts is set, so an early return leaves Parts at 0.
            if (rows == null || rows.Count == 0) { res.Message = "本地没有可推送的数据，请先采集"; return res; }
            if (string.IsNullOrWhiteSpace(portalUrl)) { res.Message = "未配置门户地址"; return res; }
            if (string.IsNullOrWhiteSpace(token)) { res.Message = "未配置门户推送令牌（到门户后台「数据推送」生成）"; return res; }

            int size = batchSize <= 0 ? 300 : batchSize;
            // This is ceiling division: 650 rows with size 300 gives (650+299)/300 = 3 parts of
            // 300, 300 and 50.
            int partCount = (rows.Count + size - 1) / size;
            res.Parts = partCount;

            int accepted = 0;
            for (int i = 0; i < partCount; i++)
            {
                // Cancellation is checked before each part, so a cancel between parts stops before
                // the next POST; parts already sent stay sent.
                ct.ThrowIfCancellationRequested();
                var slice = rows.Skip(i * size).Take(size).ToList();
                var envelope = new JObject
                {
                    ["board"] = board ?? "",
                    ["version"] = version,
                    ["batchId"] = res.BatchId,
                    ["partIndex"] = i + 1,
                    ["partCount"] = partCount,
                    ["generatedAt"] = generatedAt ?? "",
                    ["operatorName"] = operatorName ?? ""
                };
                // extra's properties are copied onto the envelope's top level, so a property named
                // like board or version replaces that field. The rows property is set afterwards,
                // so it wins over a same-named extra property.
                if (summary != null) envelope["summary"] = JObject.FromObject(summary);
                if (extra != null)
                    foreach (var p in JObject.FromObject(extra).Properties())
                        envelope[p.Name] = p.Value;
                envelope[prop] = JArray.FromObject(slice);
                var wire = MakeWire(envelope.ToString(Formatting.None));
                // The KB figures divide byte counts by 1024, and the compressed size is shown as
                // at least 1 KB.
                onProgress?.Invoke($"推送第 {i + 1}/{partCount} 批（{slice.Count:N0} {unit}，{wire.RawBytes / 1024.0:N0} KB{(wire.Gzip ? $"，压缩后 {Math.Max(1, wire.Bytes.Length / 1024)} KB" : "")}）…");

                // 单批失败只重试本批，最后失败则整体中止
                string err = await SendPartAsync(wire, portalUrl, token, ct).ConfigureAwait(false);
                // The push stops at the first part that uses up its attempts. Accepted counts only
                // rows from confirmed parts, so with 300-row parts, a failure on part 3 reports
                // 600.
                if (err != null)
                {
                    res.Ok = false; res.Accepted = accepted;
                    res.Message = $"第 {i + 1}/{partCount} 批推送失败：{err}（已推 {accepted:N0} {unit}，门户保持上一版数据不变）";
                    return res;
                }
                accepted += slice.Count;
            }
            res.Ok = true;
            res.Accepted = accepted;
            res.Message = $"推送完成：{accepted:N0} {unit} / {partCount} 批";
            return res;
        }

        /// <summary>单批上送，链路中断/限流时指数退避重试；成功返回 null，否则返回最后一次失败原因。</summary>
        private async Task<string> SendPartAsync(WireBody wire, string url, string token, CancellationToken ct)
        {
            // Holds the reason from the latest failed attempt; it is returned if every attempt
            // fails.
            string lastErr = "";
            int retry = MaxRetry <= 0 ? 1 : MaxRetry;
            for (int attempt = 1; attempt <= retry; attempt++)
            {
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        req.Headers.TryAddWithoutValidation("x-push-token", token);
                        // 一次性短连接，禁止连接池复用
                        req.Headers.ConnectionClose = true;
                        // A new content object is built for each attempt because disposing the
                        // request also disposes its content; the byte array itself is reused.
                        var content = new ByteArrayContent(wire.Bytes);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                        if (wire.Gzip) content.Headers.ContentEncoding.Add("gzip");
                        req.Content = content;
                        using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                        {
                            string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            int code = (int)resp.StatusCode;
                            JObject jr = null; try { jr = JObject.Parse(raw); } catch { }
                            // Success needs three things: a 2xx status, a body that parses as a
                            // JSON object, and ok:true in that body. A 2xx response with ok false,
                            // or with non-JSON text, counts as a failure and is retried.
                            if (code >= 200 && code < 300 && jr != null && jr.Value<bool?>("ok") == true) return null;

                            // Prefers the server's msg field; otherwise it uses the first 160
                            // characters of the raw body.
                            string msg = jr?["msg"]?.ToString() ?? Truncate(raw, 160);
                            lastErr = "HTTP " + code + " " + msg;
                            // 408 and 429 are excluded so that timeouts and throttling get
                            // retried; 5xx responses and non-ok 2xx responses are retried too.
                            if (code >= 400 && code < 500 && code != 408 && code != 429) return lastErr;  // 4xx 不可重试
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (OperationCanceledException) { lastErr = "上传超时（链路中断，已重试 " + attempt + "/" + retry + " 次）"; }
                catch (Exception ex)
                {
                    // 远端中断归一成可读原因（退避重试）
                    var io = ex as System.IO.IOException ?? ex.InnerException as System.IO.IOException;
                    // An IOException, whether thrown directly or as the inner exception, is
                    // reported as a dropped connection; other exceptions keep their own message.
                    // Both then wait and retry.
                    lastErr = io != null ? "上传途中连接被断开（网络不稳定，已重试 " + attempt + "/" + retry + " 次）" : ex.Message;
                }
                // The wait grows by 1.5 s per attempt: 1.5 s after the first, 3 s after the
                // second. No wait follows the last attempt, and cancelling ct during a wait
                // throws.
                if (attempt < retry)
                    await Task.Delay(1500 * attempt, ct).ConfigureAwait(false);
            }
            return lastErr;
        }

        /// <summary>
        /// Null or empty input gives an empty string; longer text is cut to n characters plus an
        /// ellipsis.
        /// </summary>
        private static string Truncate(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s.Substring(0, n) + "…" : s);
    }

    /// <summary>
    /// Parts is the planned part count, set before sending, not the number of parts that reached
    /// the portal.
    /// </summary>
    public sealed class PortalPushResult
    {
        public bool Ok { get; set; }
        public int Accepted { get; set; }
        public int Parts { get; set; }
        public string Message { get; set; } = "";
        public string BatchId { get; set; } = "";
    }
}
