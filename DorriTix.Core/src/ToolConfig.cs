/*
 * Loads the tool's settings from a JSON file and saves them back, so missing or out-of-range
 * values never reach the rest of the program. Load deserializes the file and runs Normalize, which
 * clamps or resets each checked value. If the file is absent or unreadable, Load returns
 * normalized defaults instead. ApplyStockParam later overrides the reservation validity days with
 * a server value and records where that value came from. Save writes every serialized property
 * back as indented JSON.
 */
using System.IO;
using Newtonsoft.Json;
using DorriTix.Core.Models;

namespace DorriTix.Core
{
    /// <summary>
    /// Property initializers double as defaults: keys absent from the JSON keep these values,
    /// because Newtonsoft builds the object through the parameterless constructor before filling
    /// it.
    /// </summary>
    public class ToolConfig
    {
        [JsonProperty("baseUrl")] public string BaseUrl { get; set; } = "https://mss.erp.example/";
        [JsonProperty("userName")] public string UserName { get; set; } = "";
        [JsonProperty("password")] public string Password { get; set; } = "";
        [JsonProperty("appId")] public string AppId { get; set; } = "YOUR_APP_ID";
        /// <summary>仓库名称</summary>
        [JsonProperty("warehouse")] public string Warehouse { get; set; } = "中心地库仓";
        [JsonProperty("warehouseId")] public string WarehouseId { get; set; } = "";
        [JsonProperty("warehouseNumber")] public string WarehouseNumber { get; set; } = "";
        /// <summary>超时订单判定阈值(自然天)</summary>
        [JsonProperty("oldOrderDays")] public int OldOrderDays { get; set; } = 45;
        /// <summary>排除订单类型</summary>
        [JsonProperty("excludeBillType")] public string ExcludeBillType { get; set; } = "v6定制柜合同";
        /// <summary>是否扫库存流水账判定"真实已出库"并归档</summary>
        [JsonProperty("scanReleaseLedger")] public bool ScanReleaseLedger { get; set; } = true;
        /// <summary>分页拉取每页行数</summary>
        [JsonProperty("pageSize")] public int PageSize { get; set; } = 8000;
        /// <summary>分页拉取/逐号核实的并发数</summary>
        [JsonProperty("maxParallel")] public int MaxParallel { get; set; } = 8;
        /// <summary>HTTP 超时(秒)</summary>
        [JsonProperty("httpTimeoutSeconds")] public int HttpTimeoutSeconds { get; set; } = 300;
        /// <summary>是否执行还债第 4 层</summary>
        [JsonProperty("executeTier4")] public bool ExecuteTier4 { get; set; } = true;
        /// <summary>单次运行最多执行条数</summary>
        [JsonProperty("maxExecutePerRun")] public int MaxExecutePerRun { get; set; } = 50;
        /// <summary>单次运行总量上限(0=不限)</summary>
        [JsonProperty("maxTotalPerRun")] public int MaxTotalPerRun { get; set; } = 0;
        /// <summary>
        /// This has no initializer, so it is false unless the file sets it.
        /// </summary>
        [JsonProperty("autoRenewOldOrders")] public bool AutoRenewOldOrders { get; set; }
        /// <summary>连续跑模式</summary>
        [JsonProperty("continuousExecute")] public bool ContinuousExecute { get; set; } = true;
        /// <summary>预占有效期兜底天数(未读到 sys_stockparam 时用此值)</summary>
        [JsonProperty("reserveValidDays")] public int ReserveValidDays { get; set; } = 360;

        /// <summary>预占有效期天数的来源说明(不序列化,仅日志/判断用)。="服务端"=已读到 sys_stockparam 配置行;="本地兜底"=未读到/字段无效,采用 ReserveValidDays。</summary>
        [JsonIgnore] public string ReserveValidDaysSource { get; set; } = "本地兜底";

        /// <summary>
        /// 应用服务端 sys_stockparam 配置。
        /// 读到有效 ReserveDay→覆盖 ReserveValidDays 并标"服务端";读不到/无效→保留本地兜底并标"本地兜底"。
        /// </summary>
        public bool ApplyStockParam(StockParamInfo? p)
        {
            // Null or invalid input leaves ReserveValidDays as it was, whether the file value or
            // the default, and only resets the source label.
            if (p == null || !p.HasValidReserveDay) { ReserveValidDaysSource = "本地兜底"; return false; }
            // The server value is taken as is, without Normalize's 1–3650 range; a later Normalize
            // call would turn, say, 5000 back into 360.
            ReserveValidDays = p.ReserveDay;
            ReserveValidDaysSource = "服务端";
            return true;
        }
        /// <summary>只统计可预占订单</summary>
        [JsonProperty("onlyReservable")] public bool OnlyReservable { get; set; } = true;
        /// <summary>
        /// An empty value is kept, since Normalize does not touch this setting.
        /// </summary>
        [JsonProperty("logDir")] public string LogDir { get; set; } = "";

        // —— 下游收口层(推送超时待办总表) ——

        /// <summary>Portal 推送端点</summary>
        [JsonProperty("portalUrl")] public string PortalUrl { get; set; } = "https://portal.example/api/erp/push";
        /// <summary>Portal 鉴权 token</summary>
        [JsonProperty("portalToken")] public string PortalToken { get; set; } = "";
        /// <summary>增量窗口重叠秒数</summary>
        [JsonProperty("pushOverlapSeconds")] public int PushOverlapSeconds { get; set; } = 300;
        /// <summary>推送单批行数(上限 1000/批)</summary>
        [JsonProperty("portalBatchSize")] public int PortalBatchSize { get; set; } = 300;
        /// <summary>主表对账开关</summary>
        [JsonProperty("autoPushReconcile")] public bool AutoPushReconcile { get; set; } = true;
        /// <summary>B 库存判定所属主表仓库;逗号分隔多仓合并</summary>
        [JsonProperty("reconcileMainWarehouses")] public string ReconcileMainWarehouses { get; set; } = "";
        /// <summary>A 库生产仓零存库白名单</summary>
        [JsonProperty("reconcileStoreWarehouses")] public string ReconcileStoreWarehouses { get; set; } = "";

        // —— 工具自身版本更新 ——

        /// <summary>启动后是否检查自更新</summary>
        [JsonProperty("autoCheckUpdate")] public bool AutoCheckUpdate { get; set; } = true;
        /// <summary>上次自更新检查时间(节流用)</summary>
        [JsonProperty("lastUpdateCheck")] public string LastUpdateCheck { get; set; } = "";

        /// <summary>
        /// Values that are out of range are handled in one of two ways: some are reset to their
        /// default and some are clamped to a bound. For example, MaxParallel 20 becomes 8, not 16,
        /// while MaxExecutePerRun 9000 becomes 5000.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(BaseUrl)) BaseUrl = "https://mss.erp.example/";
            // The trailing slash is needed so that relative paths can be appended directly, for
            // example "api/x" giving ".../api/x".
            if (!BaseUrl.EndsWith("/")) BaseUrl += "/";
            if (string.IsNullOrWhiteSpace(AppId)) AppId = "YOUR_APP_ID";
            if (string.IsNullOrWhiteSpace(Warehouse)) Warehouse = "中心地库仓";
            if (OldOrderDays <= 0) OldOrderDays = 45;
            // Page sizes under 100, such as 50, are treated as invalid and replaced with 8000.
            if (PageSize < 100) PageSize = 8000;
            if (MaxParallel < 1 || MaxParallel > 16) MaxParallel = 8;
            if (HttpTimeoutSeconds < 30) HttpTimeoutSeconds = 300;
            if (MaxExecutePerRun <= 0) MaxExecutePerRun = 50;
            if (MaxExecutePerRun > 5000) MaxExecutePerRun = 5000;
            // Here 0 means no limit, so negative values fold into "unlimited" rather than blocking
            // the run.
            if (MaxTotalPerRun < 0) MaxTotalPerRun = 0;
            if (ReserveValidDays <= 0 || ReserveValidDays > 3650) ReserveValidDays = 360;
            if (string.IsNullOrWhiteSpace(PortalUrl)) PortalUrl = "https://portal.example/api/erp/push";
            if (PushOverlapSeconds < 0) PushOverlapSeconds = 0;
            // The overlap is capped at one day (86400 seconds).
            if (PushOverlapSeconds > 86400) PushOverlapSeconds = 86400;
            // A batch size of 10 falls back to 300, while 1500 is capped at 1000, matching the
            // per-batch limit.
            if (PortalBatchSize < 20) PortalBatchSize = 300;
            if (PortalBatchSize > 1000) PortalBatchSize = 1000;
        }

        /// <summary>
        /// A missing file, JSON that deserializes to null, or any read or parse exception all lead
        /// to the same normalized defaults; none of these throws to the caller.
        /// </summary>
        public static ToolConfig Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var c = JsonConvert.DeserializeObject<ToolConfig>(File.ReadAllText(path));
                    if (c != null) { c.Normalize(); return c; }
                }
            }
            catch { }
            var d = new ToolConfig();
            d.Normalize();
            return d;
        }

        /// <summary>
        /// Save does not call Normalize, so whatever the object currently holds is written;
        /// ReserveValidDaysSource is left out because of JsonIgnore.
        /// </summary>
        public void Save(string path)
        {
            var dir = Path.GetDirectoryName(path);
            // For a bare file name, GetDirectoryName yields an empty string, so no directory is
            // created and the file goes to the current directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
        }
    }
}
