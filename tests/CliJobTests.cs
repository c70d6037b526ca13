/*
 * Drives the workbench's command-line jobs and core services end to end against an in-process
 * StubServer, reaching the app's non-public Program and WorkbenchSession members by reflection and
 * checking exit codes, the CSV and xlsx files written, and what the stub recorded. xUnit builds a
 * new instance per test, so each test gets its own stub, which reloads data.json into memory, and
 * its own temporary output folder. The constructor rewrites config.json beside the test executable
 * so that the jobs, and Login here, reach that stub.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using DorriTix.Core;
using DorriTix.Core.Api;
using DorriTix.Core.Models;
using DorriTix.Core.Push;
using DorriTix.Core.Update;
using ErpStub;
using Xunit;

namespace DorriTix.Tests;

/// <summary>The command-line jobs through Program's own code, against the stand-in.</summary>
public class CliJobTests : IDisposable
{
    readonly StubServer _stub;
    readonly string _out = Path.Combine(Path.GetTempPath(), "dtx_" + Guid.NewGuid().ToString("N"));

    public CliJobTests()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at once
        // so the stub's HttpListener can take that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        _stub = new StubServer(AppDomain.CurrentDomain.BaseDirectory, port);
        _stub.Start();
        SaveConfig("local-push-token");
    }

    void SaveConfig(string portalToken) =>
        new ToolConfig { BaseUrl = _stub.BaseUrl + "erp/", PortalUrl = _stub.BaseUrl + "portal/push", PortalToken = portalToken }
            .Save(Workbench.ConfigPath);

    public void Dispose() => _stub.Dispose();

    /// <summary>
    /// Looks up a non-public static method by name on DorriTix.App.Program, found through the
    /// assembly that holds HomePanel, and blocks on its Task&lt;int&gt; to return the exit code.
    /// </summary>
    static int Run(string method, params object[] args)
    {
        var m = typeof(DorriTix.App.HomePanel).Assembly.GetType("DorriTix.App.Program")!
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!;
        return ((Task<int>)m.Invoke(null, args)!).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The credentials are the stub's demo user; any extra switches follow the output folder.
    /// </summary>
    string[] Args(params string[] extra) => new[] { "--user", "demo", "--pwd", "demo123", "--out", _out }.Concat(extra).ToArray();

    /// <summary>The cell under <paramref name="column"/> in the row of a bill and product, from a CSV the scan wrote.</summary>
    string Cell(string pattern, string billNo, string code, string column)
    {
        // Single() demands exactly one file matching the pattern in this test's folder, so a
        // second matching file fails the test.
        var lines = File.ReadAllLines(Directory.GetFiles(_out, pattern).Single());
        // Rows and header are split on bare commas, so this works only while neither holds a
        // quoted field containing a comma, and while the bill number and code are neither the
        // first nor the last column.
        var row = lines.Single(l => l.Contains("," + billNo + ",") && l.Contains("," + code + ",")).Split(',');
        return row[Array.IndexOf(lines[0].Split(','), column)];
    }

    [Fact]
    public void ScanAllocatesStockAndTakesReserveDaysFromServer()
    {
        Assert.Equal(0, Run("RunCliAsync", Args(), false, false));
        Assert.Equal("3", Cell("预留补录候选_*.csv", "SO2026120001", "M1001", "建议写入"));   // gap 3 of usable 4
        Assert.DoesNotContain("SO2026120003", File.ReadAllText(Directory.GetFiles(_out, "全部候选_*.csv").Single()));   // excluded bill type
        // delivered 2026-06-01: past the server's 180 days, though within the local 360
        Assert.Equal("否", Cell("全部候选_*.csv", "SO2026050005", "M1002", "可预留"));
        Assert.Equal("2026-11-28", Cell("全部候选_*.csv", "SO2026050005", "M1002", "可预留至"));
    }

    [Fact]
    public void DryExecutePlansWithoutWritingThenExecuteWrites()
    {
        // Expected exit codes across these tests: 0 for success, 1 for a wrong password, 2 for
        // missing credentials or an unknown warehouse, 3 when the portal refuses the push token.
        Assert.Equal(0, Run("RunCliAsync", Args("--once"), true, true));
        using var api = Login();
        // A local function, so each call queries again and sees the state left by the run before
        // it.
        double Reserved() => api.QueryAsync("ydj_order", new QueryRequest().Where("fentry_id", "=", "SO-E1").Fields("freserveqty")).Result.Rows[0].Num("freserveqty");
        Assert.Equal(0, Reserved());
        Assert.Equal(0, Run("RunCliAsync", Args(), true, false));
        Assert.Equal(3, Reserved());
    }

    [Fact]
    public void ReconcilePushesRowsToPortal()
    {
        // The cast makes the string[] a single argument instead of being spread out as the params
        // array.
        Assert.Equal(0, Run("RunReconcileCliAsync", (object)Args("--push")));
        // M1001 1.8m: stock 4 + 2 in the two warehouses, 5 sold
        var row = _stub.PortalBoards["reconcile"].Single(r => (string)r["code"] == "M1001" && (string)r["auxAttr"] == "1.8m");
        Assert.Equal(1, (double)row["rest"]);
        // restock sheet: M1002 1.8m has no stock and 1 sold, so 1 to restock in column I
        var xlsx = Directory.GetFiles(_out, "5.*.xlsx", SearchOption.AllDirectories).Single();
        using var zip = ZipFile.OpenRead(xlsx);
        // The xlsx is a zip archive; the first worksheet's XML is read as text.
        var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
        // Without RegexOptions.Singleline "." does not match a newline, so row 2 must sit on one
        // line of the XML; Single() requires exactly one such row.
        var cells = Regex.Matches(sheet, "<row r=\"2\">.*?</row>").Cast<Match>().Single().Value;
        Assert.Contains("1.8m", cells);
        Assert.Matches("<c r=\"I2\"[^>]*><v>1</v>", cells);
    }

    [Fact]
    public void CommandLineErrorExits()
    {
        Assert.Equal(2, Run("RunCliAsync", new[] { "--out", _out }, false, false));   // no credentials
        Assert.Equal(1, Run("RunCliAsync", new[] { "--user", "demo", "--pwd", "bad", "--out", _out }, false, false));
        Assert.Equal(2, Run("RunCliAsync", Args("--warehouse", "不存在的仓"), false, false));
        // Only this test sees the wrong token, since the next test's constructor writes
        // config.json again.
        SaveConfig("wrong-token");
        Assert.Equal(3, Run("RunReconcileCliAsync", (object)Args("--push")));
    }

    YdjApiClient Login()
    {
        // Credentials are set on the loaded object only, not saved back to the file.
        var cfg = ToolConfig.Load(Workbench.ConfigPath); cfg.UserName = "demo"; cfg.Password = "demo123";
        var api = new YdjApiClient(cfg);
        api.LoginAsync().GetAwaiter().GetResult();
        return api;
    }

    [Fact]
    public void PurchaseCollectReachesPortal()
    {
        using var api = Login();
        var r = new PurchaseCollector(api).CollectAsync(new PurchaseCollectOptions { ExcludeCancelled = true, Operator = "demo" }, null).GetAwaiter().GetResult();
        var full = new PurchaseSnapshot();
        // Merging into an empty snapshot counts every collected order as added; the stub data
        // yields two.
        var stats = PushStore.MergeInto(full, r.Snapshot, true);
        Assert.Equal(2, stats.Added);
        PushStore.Save(full, r.Snapshot, stats, Watermark.Compute(r.ServerNow, r.MaxModifyDate, 300), "full", _out);
        var pr = new PortalPusher().PushAsync(PushStore.LoadFull(_out), _stub.BaseUrl + "portal/push", "local-push-token", 300, _ => { }).GetAwaiter().GetResult();
        Assert.True(pr.Ok, pr.Message);
        Assert.Equal(2, _stub.PortalBoards["purchase_order"].Count);
    }

    [Fact]
    public void StockFlowQueryGroupsBillsByStatus()
    {
        using var api = Login();
        var svc = new StockFlowService(api);
        // A blank keyword returns a note instead of candidates.
        Assert.Equal("关键词为空", svc.SearchFromBillsAsync(" ").GetAwaiter().GetResult().Note);
        var cand = svc.SearchFromBillsAsync("M1001").GetAwaiter().GetResult().Candidates.First(c => c.AttrName == "1.8m");
        var r = svc.QueryAsync(cand, DorriTix.Core.Domain.FlowStatusFilter.AuditedOnly).GetAwaiter().GetResult();
        Assert.Equal(3, r.StockInQty);   // the submitted other stock-in is left out
        Assert.Equal(2, r.StockOutQty);
    }

    [Fact]
    public void SessionLoginKeepsCurrentUserOnWrongPassword()
    {
        // WorkbenchSession's members are static, so its login state lives for the whole test
        // process; the test signs out before its last part.
        var session = typeof(DorriTix.App.HomePanel).Assembly.GetType("DorriTix.App.WorkbenchSession")!;
        void LoginAs(string pwd)
        {
            var cfg = ToolConfig.Load(Workbench.ConfigPath); cfg.UserName = "demo"; cfg.Password = pwd;
            ((Task)session.GetMethod("LoginAsync")!.Invoke(null, new object[] { cfg, CancellationToken.None })!).GetAwaiter().GetResult();
        }
        bool LoggedIn() => (bool)session.GetProperty("IsLoggedIn")!.GetValue(null)!;
        LoginAs("demo123");
        Assert.True(LoggedIn());
        // A failed login throws YdjApiException and leaves the earlier session and user in place.
        Assert.ThrowsAny<YdjApiException>(() => LoginAs("bad"));
        Assert.True(LoggedIn());
        Assert.Equal("demo", session.GetProperty("UserName")!.GetValue(null));
        // signed out, two callers at once log in from the saved config and share one client
        session.GetMethod("SignOut")!.Invoke(null, null);
        // This config carries credentials, so GetApiAsync has to log in from the file after the
        // sign-out.
        new ToolConfig { BaseUrl = _stub.BaseUrl + "erp/", UserName = "demo", Password = "demo123" }.Save(Workbench.ConfigPath);
        Task<YdjApiClient> Get() => (Task<YdjApiClient>)session.GetMethod("GetApiAsync")!.Invoke(null, new object[] { CancellationToken.None })!;
        var both = Task.WhenAll(Get(), Get()).GetAwaiter().GetResult();
        // Both concurrent callers must get the very same client instance.
        Assert.Same(both[0], both[1]);
    }

    [Fact]
    public void ServiceClosedDecisionFollowsConfigAndKeepsLastGood()
    {
        static ServiceClosedConfig? Check(string url)
        {
            // Environment variables are process-wide, so the finally block clears this one.
            Environment.SetEnvironmentVariable("LANMETEC_SERVICE_URL", url);
            var m = typeof(DorriTix.App.HomePanel).Assembly.GetType("DorriTix.App.Program")!
                .GetMethod("CheckServiceClosed", BindingFlags.NonPublic | BindingFlags.Static)!;
            return (ServiceClosedConfig?)m.Invoke(null, null);
        }
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriTix", "service_closed_cache.json");
        // The real cache file is backed up and restored afterwards.
        var saved = File.Exists(cache) ? File.ReadAllBytes(cache) : null;
        try
        {
            // The stub serves these from www/ and www/closed/; missing.json gets a 404 from it.
            Assert.False(Check(_stub.BaseUrl + "pc_service_config.json")!.IsServiceClosed);
            Assert.True(Check(_stub.BaseUrl + "closed/pc_service_config.json")!.IsServiceClosed);
            // This passes only after the previous call stored "closed" as the last good answer, so
            // the order of the three asserts matters.
            Assert.True(Check(_stub.BaseUrl + "missing.json")!.IsServiceClosed);   // falls back to the last good answer
        }
        finally
        {
            Environment.SetEnvironmentVariable("LANMETEC_SERVICE_URL", null);
            if (saved != null) File.WriteAllBytes(cache, saved); else File.Delete(cache);   // the program's next start reads this cache
        }
    }

    [Fact]
    public void UpdateVersionComparisonAndPackageFolder()
    {
        // The test requires numeric comparison of each part with a leading "v" ignored: 10 > 9
        // although "10" < "9" as text.
        Assert.True(UpdateService.CompareVersion("v1.10.0", "1.9.9") > 0);
        // Missing parts count as zero, so 1.2 equals 1.2.0.
        Assert.Equal(0, UpdateService.CompareVersion("1.2", "1.2.0"));
        // a package holding one top-level folder installs from inside that folder
        var pkg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "update", "nested");
        Directory.CreateDirectory(Path.Combine(pkg, "DorriTix_v9.9.0"));
        File.WriteAllText(Path.Combine(pkg, "DorriTix_v9.9.0", "DorriTix.App.exe"), "");
        try
        {
            var info = new UpdateInfo { Version = "9.9.0", Url = _stub.BaseUrl + "update/nested.zip" };
            // The returned path is a batch file; SRC must point inside files\DorriTix_v9.9.0
            // rather than at files itself.
            var bat = new UpdateService(_out, "1.0.0").DownloadAndPrepareAsync(info, null).GetAwaiter().GetResult();
            Assert.Contains("SRC=%~dp0" + Path.Combine("files", "DorriTix_v9.9.0") + "\"", File.ReadAllText(bat));
        }
        finally { Directory.Delete(pkg, true); }
    }
}
