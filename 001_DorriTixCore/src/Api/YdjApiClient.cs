/*
 * Declares the exception the collector throws when a query reports failure, and a holder for a
 * batch-modify response's header data, page id and root JSON.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorriTix.Core.Api
{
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
