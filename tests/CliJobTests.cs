using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DorriTix.Core;
using DorriTix.Core.Api;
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
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        _stub = new StubServer(AppDomain.CurrentDomain.BaseDirectory, port);
        _stub.Start();
        new ToolConfig { BaseUrl = _stub.BaseUrl + "erp/", PortalUrl = _stub.BaseUrl + "portal/push", PortalToken = "local-push-token" }
            .Save(Workbench.ConfigPath);
    }

    public void Dispose() => _stub.Dispose();

    static int Run(string method, params object[] args)
    {
        var m = typeof(DorriTix.App.HomePanel).Assembly.GetType("DorriTix.App.Program")!
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!;
        return ((Task<int>)m.Invoke(null, args)!).GetAwaiter().GetResult();
    }

    string[] Args(params string[] extra) => new[] { "--user", "demo", "--pwd", "demo123", "--out", _out }.Concat(extra).ToArray();

    [Fact]
    public void ScanWritesCandidatesFromServerData()
    {
        Assert.Equal(0, Run("RunCliAsync", Args(), false, false));
        var csv = File.ReadAllText(Directory.GetFiles(_out, "预留补录候选_*.csv").Single());
        Assert.Contains("SO2026120001", csv);
        Assert.DoesNotContain("SO2026120003", csv);   // excluded bill type
    }

    [Fact]
    public void DryExecutePlansWithoutWritingThenExecuteWrites()
    {
        Assert.Equal(0, Run("RunCliAsync", Args("--once"), true, true));
        using var api = Login();
        double Reserved() => api.QueryAsync("ydj_order", new QueryRequest().Where("fentry_id", "=", "SO-E1").Fields("freserveqty")).Result.Rows[0].Num("freserveqty");
        Assert.Equal(0, Reserved());
        Assert.Equal(0, Run("RunCliAsync", Args(), true, false));
        Assert.Equal(3, Reserved());
    }

    [Fact]
    public void ReconcilePushesRowsToPortal()
    {
        Assert.Equal(0, Run("RunReconcileCliAsync", (object)Args("--push")));
        Assert.True(_stub.PortalBoards["reconcile"].Count > 0);
    }

    [Fact]
    public void WrongPasswordAndFailedQueryAreReported()
    {
        Assert.Equal(1, Run("RunCliAsync", new[] { "--user", "demo", "--pwd", "bad", "--out", _out }, false, false));
        var cfg = ToolConfig.Load(Workbench.ConfigPath); cfg.UserName = "demo"; cfg.Password = "bad";
        using var api = new YdjApiClient(cfg);
        Assert.Contains("用户名或密码错误", Assert.ThrowsAny<YdjApiException>(() => api.LoginAsync().GetAwaiter().GetResult()).Message);
        cfg.Password = "demo123";
        using var ok = new YdjApiClient(cfg);
        ok.LoginAsync().GetAwaiter().GetResult();
        Assert.False(ok.QueryAsync("no_such_form", new QueryRequest()).Result.IsSuccess);
    }

    YdjApiClient Login()
    {
        var cfg = ToolConfig.Load(Workbench.ConfigPath); cfg.UserName = "demo"; cfg.Password = "demo123";
        var api = new YdjApiClient(cfg);
        api.LoginAsync().GetAwaiter().GetResult();
        return api;
    }

    [Fact]
    public void PurchaseCollectReachesPortal()
    {
        using var api = Login();
        var snap = new PurchaseCollector(api).CollectAsync(true, "demo", null).GetAwaiter().GetResult();
        Assert.Equal(2, snap.Orders.Count);
        var pr = new DorriTix.Core.Push.PortalPusher().PushAsync(snap, _stub.BaseUrl + "portal/push", "local-push-token", 300, _ => { }).GetAwaiter().GetResult();
        Assert.True(pr.Ok, pr.Message);
        Assert.Equal(2, _stub.PortalBoards["purchase_order"].Count);
    }

    [Fact]
    public void StockFlowQueryGroupsBillsByStatus()
    {
        using var api = Login();
        var svc = new StockFlowService(api);
        Assert.Equal("关键词为空", svc.SearchFromBillsAsync(" ").GetAwaiter().GetResult().Note);
        var cand = svc.SearchFromBillsAsync("M1001").GetAwaiter().GetResult().Candidates.First(c => c.AttrName == "1.8m");
        var r = svc.QueryAsync(cand, DorriTix.Core.Domain.FlowStatusFilter.AuditedOnly).GetAwaiter().GetResult();
        Assert.Equal(3, r.StockInQty);   // the submitted other stock-in is left out
        Assert.Equal(2, r.StockOutQty);
    }

    [Fact]
    public void SessionLoginKeepsCurrentUserOnWrongPassword()
    {
        var session = typeof(DorriTix.App.HomePanel).Assembly.GetType("DorriTix.App.WorkbenchSession")!;
        void LoginAs(string pwd)
        {
            var cfg = ToolConfig.Load(Workbench.ConfigPath); cfg.UserName = "demo"; cfg.Password = pwd;
            ((Task)session.GetMethod("LoginAsync")!.Invoke(null, new object[] { cfg, CancellationToken.None })!).GetAwaiter().GetResult();
        }
        bool LoggedIn() => (bool)session.GetProperty("IsLoggedIn")!.GetValue(null)!;
        LoginAs("demo123");
        Assert.True(LoggedIn());
        Assert.ThrowsAny<YdjApiException>(() => LoginAs("bad"));
        Assert.True(LoggedIn());
        Assert.Equal("demo", session.GetProperty("UserName")!.GetValue(null));
    }

    [Fact]
    public void ServiceClosedDecisionFollowsConfigAndKeepsLastGood()
    {
        static ServiceClosedConfig? Check(string url)
        {
            Environment.SetEnvironmentVariable("LANMETEC_SERVICE_URL", url);
            var m = typeof(DorriTix.App.HomePanel).Assembly.GetType("DorriTix.App.Program")!
                .GetMethod("CheckServiceClosed", BindingFlags.NonPublic | BindingFlags.Static)!;
            return (ServiceClosedConfig?)m.Invoke(null, null);
        }
        try
        {
            Assert.False(Check(_stub.BaseUrl + "pc_service_config.json")!.IsServiceClosed);
            Assert.True(Check(_stub.BaseUrl + "closed/pc_service_config.json")!.IsServiceClosed);
            Assert.True(Check(_stub.BaseUrl + "missing.json")!.IsServiceClosed);   // falls back to the last good answer
        }
        finally { Environment.SetEnvironmentVariable("LANMETEC_SERVICE_URL", null); }
    }

    [Fact]
    public void UpdateVersionComparison()
    {
        Assert.True(UpdateService.CompareVersion("v1.10.0", "1.9.9") > 0);
        Assert.Equal(0, UpdateService.CompareVersion("1.2", "1.2.0"));
    }
}
