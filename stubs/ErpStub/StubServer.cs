/*
 * Stand-in for the outside servers the workbench talks to, so it can run and be tested on this
 * machine. It is not the real ERP, portal or update server: it answers their wire format from its
 * own data file (data.json), kept in memory while it runs.
 *   /erp/...     ERP web API: login, list queries (fields, where clauses, filter strings, paging),
 *                bill open/lock/save/close, the reserve dialog and reserve submit.
 *   /portal/push portal push: checks x-push-token, gathers the parts of a batch, keeps the rows.
 *   other GET    files under www/ (service config, update manifest); "x.zip" is zipped on
 *                request from the folder "x". "{base}" in .txt/.json files becomes this server's
 *                address.
 * Start: mono stubs/ErpStub/bin/Release/net48/ErpStub.exe [port]   (default 18080)
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ErpStub;

public static class Program
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
        using var server = new StubServer(AppDomain.CurrentDomain.BaseDirectory, port);
        server.Start();
        Console.WriteLine("stand-in listening on " + server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}

public sealed class StubServer : IDisposable
{
    readonly HttpListener _http = new HttpListener();
    readonly string _dir;
    readonly JObject _data;
    readonly object _gate = new object();
    readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
    readonly Dictionary<string, string> _locks = new Dictionary<string, string>();
    readonly Dictionary<string, JArray> _pendingParts = new Dictionary<string, JArray>();
    /// <summary>Rows of the last complete push, per board.</summary>
    public Dictionary<string, JArray> PortalBoards { get; } = new Dictionary<string, JArray>();
    public string BaseUrl { get; }

    public StubServer(string dir, int port)
    {
        _dir = dir;
        _data = JObject.Parse(File.ReadAllText(Path.Combine(dir, "data.json")));
        BaseUrl = "http://localhost:" + port + "/";
        _http.Prefixes.Add(BaseUrl);
    }

    public void Start()
    {
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() { try { _http.Stop(); _http.Close(); } catch { } }

    JArray Form(string id) => _data["forms"]?[id] as JArray;

    void Handle(HttpListenerContext ctx)
    {
        int status = 200; byte[] bytes; string type = "application/json; charset=utf-8";
        try
        {
            var path = ctx.Request.Url.AbsolutePath;
            var q = ctx.Request.QueryString;
            JObject reply;
            if (path.StartsWith("/erp/"))
            {
                var body = ReadBody(ctx.Request);
                var parts = path.Substring(5).Split('/');
                var user = _sessions.TryGetValue(ctx.Request.Headers["x-session"] ?? "", out var u) ? u : null;
                if (path == "/erp/auth/login") reply = Login(body);
                else if (user == null) { status = 401; reply = new JObject { ["msg"] = "Unauthorized：会话无效，请重新登录" }; }
                else lock (_gate) reply = Erp(parts[0], parts.Length > 1 ? parts[1] : "", q["operationno"] ?? "", q["pageid"] ?? "", body, user);
            }
            else if (path == "/portal/push" && ctx.Request.HttpMethod == "POST")
                reply = Push(ctx.Request.Headers["x-push-token"], ReadBody(ctx.Request), ref status);
            else
            {
                bytes = StaticFile(path, ref status, ref type);
                Write(ctx, status, type, bytes);
                return;
            }
            bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
        }
        catch (Exception ex)
        {
            status = 500;
            bytes = Encoding.UTF8.GetBytes(new JObject { ["msg"] = ex.Message }.ToString(Formatting.None));
        }
        Write(ctx, status, type, bytes);
    }

    static void Write(HttpListenerContext ctx, int status, string type, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    static JObject ReadBody(HttpListenerRequest req)
    {
        Stream s = req.InputStream;
        if ((req.Headers["Content-Encoding"] ?? "").Contains("gzip")) s = new GZipStream(s, CompressionMode.Decompress);
        using var r = new StreamReader(s, Encoding.UTF8);
        var text = r.ReadToEnd();
        return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }

    static JObject Result(bool ok, string msg, JToken srvData = null, JArray htmlActions = null, JObject complex = null)
    {
        var op = new JObject { ["isSuccess"] = ok, ["msg"] = msg };
        if (srvData != null) op["srvData"] = srvData;
        if (htmlActions != null) op["htmlActions"] = htmlActions;
        if (complex != null) op["complexMessage"] = complex;
        return new JObject { ["operationResult"] = op };
    }

    static JObject Rejected(string code, string msg) =>
        new JObject { ["responseStatus"] = new JObject { ["errorCode"] = code, ["message"] = msg } };

    JObject Login(JObject body)
    {
        var name = (string)body["userName"]; var pwd = (string)body["password"];
        var user = (_data["users"] as JArray).FirstOrDefault(x => (string)x["userName"] == name && (string)x["password"] == pwd);
        if (user == null) return Result(false, "用户名或密码错误");
        var token = Guid.NewGuid().ToString("N");
        lock (_gate) _sessions[token] = name;
        return Result(true, "", new JObject { ["token"] = token, ["uid"] = user["uid"], ["userName"] = name });
    }

    JObject Erp(string kind, string form, string opNo, string pageId, JObject body, string user)
    {
        if (kind == "list") return Query(form, body);
        if (kind == "bill" && opNo == "modify") return Open(form, body, pageId);
        if (kind == "bill" && opNo == "save") return Save(form, body, pageId);
        if (kind == "bill" && opNo == "close")
        {
            foreach (var k in _locks.Where(kv => kv.Value == pageId).Select(kv => kv.Key).ToList()) _locks.Remove(k);
            return Result(true, "");
        }
        if (kind == "dynamic" && form == "stk_reservedialog") return ReserveDialog(body);
        if (kind == "dynamic" && form == "ydj_order" && opNo == "reserveinventory") return ReserveSubmit(body, user);
        return Result(false, "不支持的操作：" + kind + "/" + form + " " + opNo);
    }

    // ---------------- 列表查询 ----------------

    /// <summary>One flat row per entry: head fields plus entry fields; a reference {id, fname}
    /// gives "x" = id and "x_fname" = name; an entry's id and fseq become e.g. fentry_id, fentry_fseq.</summary>
    static IEnumerable<JObject> Flatten(JArray bills)
    {
        foreach (JObject bill in bills)
        {
            var head = new JObject();
            Copy(bill, head, null);
            var entries = bill.Properties().FirstOrDefault(p => p.Value is JArray a && a.FirstOrDefault() is JObject);
            if (entries == null) { yield return head; continue; }
            foreach (JObject e in entries.Value)
            {
                var row = (JObject)head.DeepClone();
                Copy(e, row, entries.Name);
                yield return row;
            }
        }
    }

    static void Copy(JObject src, JObject dst, string entryKey)
    {
        foreach (var p in src.Properties())
        {
            var name = entryKey != null && (p.Name == "id" || p.Name == "fseq") ? entryKey + "_" + p.Name : p.Name;
            if (p.Value is JArray) continue;
            if (p.Value is JObject o)
            {
                dst[name] = o["id"];
                foreach (var sp in o.Properties().Where(x => x.Name != "id")) dst[name + "_" + sp.Name] = sp.Value;
            }
            else dst[name] = p.Value;
        }
    }

    static string Col(string id) => (id ?? "").Replace('.', '_');

    JObject Query(string form, JObject req)
    {
        var bills = Form(form);
        if (bills == null) return Result(false, "表单不存在：" + form);
        IEnumerable<JObject> rows = Flatten(bills).ToList();
        foreach (var w in req["whereString"] as JArray ?? new JArray())
        {
            var col = Col((string)w["id"]); var op = (string)w["operator"]; var val = w["value"];
            rows = rows.Where(r => Filter.Compare(r[col], op, val)).ToList();
        }
        var fs = (string)req["filterString"];
        if (!string.IsNullOrWhiteSpace(fs)) { var pred = new Filter(fs).Parse(); rows = rows.Where(pred).ToList(); }
        var order = (string)req["orderByString"];
        if (!string.IsNullOrWhiteSpace(order))
        {
            var parts = order.Trim().Split(' ');
            var key = Col(parts[0]);
            rows = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                ? rows.OrderByDescending(r => (string)r[key], StringComparer.Ordinal).ToList()
                : rows.OrderBy(r => (string)r[key], StringComparer.Ordinal).ToList();
        }
        var all = rows.ToList();
        int page = Math.Max(1, (int?)req["pageIndex"] ?? 1), size = Math.Max(1, (int?)req["pageCount"] ?? 8000);
        var fields = (req["selectFields"] as JArray ?? new JArray()).Select(f => Col((string)f)).ToList();
        if (fields.Count == 0) fields = all.SelectMany(r => r.Properties().Select(p => p.Name)).Distinct().ToList();
        var data = new JArray(all.Skip((page - 1) * size).Take(size).Select(r => new JArray(fields.Select(f => r[f] ?? JValue.CreateNull()))));
        return Result(true, "", new JObject
        {
            ["columnKeys"] = new JArray(fields),
            ["rows"] = data,
            ["dataDesc"] = new JObject
            {
                ["rows"] = all.Count,
                ["bills"] = all.Select(r => (string)r["fbillhead_id"]).Distinct().Count(),
                ["createTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            }
        });
    }

    // ---------------- 单据 ----------------

    JObject FindBill(string form, string pk) =>
        Form(form)?.OfType<JObject>().FirstOrDefault(b => (string)b["fbillhead_id"] == pk);

    static JArray UiAction(JObject uiData) =>
        new JArray { new JObject { ["actionParams"] = new JObject { ["fsp"] = new JObject { ["uiData"] = uiData } } } };

    JObject Open(string form, JObject body, string pageId)
    {
        var pk = (string)body["selectedRows"]?[0]?["PKValue"];
        var bill = FindBill(form, pk);
        if (bill == null) return Result(false, "单据不存在：" + pk);
        if ((bool?)body["simpleData"]?["__UseBillLock__"] == true)
        {
            if (_locks.TryGetValue(pk, out var holder) && holder != pageId)
                return Rejected("BILL_LOCKED", "单据正在被其他页面编辑，不允许打开多次");
            _locks[pk] = pageId;
        }
        return Result(true, "", htmlActions: UiAction((JObject)bill.DeepClone()));
    }

    JObject Save(string form, JObject body, string pageId)
    {
        var pk = (string)body["id"];
        var bill = FindBill(form, pk);
        if (bill == null) return Result(false, "单据不存在：" + pk);
        if (!_locks.TryGetValue(pk, out var holder) || holder != pageId)
            return Rejected("NO_EDIT_SESSION", "未打开编辑会话，不能保存");
        var ui = JObject.Parse((string)body["billData"]);
        foreach (var p in ui.Properties().Where(p => !(p.Value is JArray) && p.Name != "fbillhead_id")) bill[p.Name] = p.Value;
        bill["fmodifydate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        return Result(true, "保存成功");
    }

    // ---------------- 预留 ----------------

    static string Name(JToken t) => t is JObject o ? (string)o["fname"] ?? "" : (string)t ?? "";
    static double Num(JToken t) => t == null || t.Type == JTokenType.Null ? 0 : double.Parse(t.ToString(), System.Globalization.CultureInfo.InvariantCulture);

    (JObject bill, JObject entry) FindEntry(JToken selected)
    {
        var bill = FindBill("ydj_order", (string)selected?["PKValue"]);
        var entry = (bill?["fentry"] as JArray)?.OfType<JObject>().FirstOrDefault(e => (string)e["id"] == (string)selected["EntryPkValue"]);
        return (bill, entry);
    }

    JObject ReserveEntity(string billNo, JObject entry, bool create, string user)
    {
        var bills = Form("stk_reservebill");
        var rb = bills.OfType<JObject>().FirstOrDefault(b => (string)b["fsourcenumber"] == billNo);
        if (rb == null)
        {
            if (!create) return null;
            var n = bills.Count + 1;
            rb = new JObject
            {
                ["fbillhead_id"] = "RB" + n.ToString("D4"), ["fbillno"] = "YL" + n.ToString("D6"),
                ["fsourcetype"] = "ydj_order", ["fsourcenumber"] = billNo,
                ["fcreatedate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["fcreatorid"] = new JObject { ["fname"] = user },
                ["fentity"] = new JArray()
            };
            bills.Add(rb);
        }
        var ents = (JArray)rb["fentity"];
        var ent = ents.OfType<JObject>().FirstOrDefault(e => (string)e["fmtrlnumber"] == (string)entry["fmtrlnumber"] && Name(e["fattrinfo"]) == Name(entry["fattrinfo"]));
        if (ent == null && create)
        {
            ent = new JObject { ["id"] = rb["fbillhead_id"] + "-" + (ents.Count + 1), ["fmtrlnumber"] = entry["fmtrlnumber"], ["fattrinfo"] = entry["fattrinfo"]?.DeepClone(), ["fdetail"] = new JArray() };
            ents.Add(ent);
        }
        return ent;
    }

    static double Need(JObject e) => Num(e["fqty"]) - Num(e["foutqty"]) + Num(e["freturnqty"]);

    JObject ReserveDialog(JObject body)
    {
        var sel = JArray.Parse((string)body["simpleData"]?["parentBillData"] ?? "[]").FirstOrDefault();
        var (bill, entry) = FindEntry(sel);
        if (entry == null) return Result(false, "找不到订单分录");
        var ent = ReserveEntity((string)bill["fbillno"], entry, false, null);
        var fe = new JObject
        {
            ["fmaterialid"] = entry["fmaterialid"]?.DeepClone(), ["funitid"] = entry["funitid"]?.DeepClone(),
            ["fattrinfo"] = entry["fattrinfo"]?.DeepClone(), ["fstorehouseid"] = entry["fstorehouseid"]?.DeepClone(),
            ["fplanqty"] = Need(entry), ["fqty"] = Need(entry),
            ["fdetail"] = ent?["fdetail"]?.DeepClone() ?? new JArray()
        };
        return Result(true, "", htmlActions: UiAction(new JObject
        {
            ["freserveobjecttype"] = new JObject { ["id"] = "ydj_customer" },
            ["freserveobjectid"] = new JObject { ["id"] = bill["fcustomerid"]?["id"] },
            ["fentry"] = new JArray { fe }
        }));
    }

    static double SignedSum(JArray detail) =>
        detail.Sum(d => (string)d["fdirection_d"]?["id"] == "0" ? Num(d["fqty_d"]) : -Num(d["fqty_d"]));

    JObject ReserveSubmit(JObject body, string user)
    {
        var (bill, entry) = FindEntry(body["selectedRows"]?[0]);
        if (entry == null) return Result(false, "找不到订单分录");
        var ui = JObject.Parse((string)body["simpleData"]?["billData"] ?? "{}");
        var detail = ui["fentry"]?[0]?["fdetail"] as JArray ?? new JArray();
        var total = SignedSum(detail);
        var delta = total - Num(entry["freserveqty"]);
        var msgs = new JObject { ["successMessages"] = new JArray(), ["warningMessages"] = new JArray(), ["errorMessages"] = new JArray() };
        if (total > Need(entry) + 1e-9)
        {
            ((JArray)msgs["errorMessages"]).Add("预留数量 " + total + " 超过需求数量 " + Need(entry));
            return Result(false, "预留失败", complex: msgs);
        }
        var whName = detail.Count > 0 ? Name(detail.Last["fstorehouseid"]) : Name(entry["fstorehouseid"]);
        var stock = Form("rpt_stocksynthesize").OfType<JObject>().FirstOrDefault(s =>
            (string)s["fmtrlnumber"] == (string)entry["fmtrlnumber"] && Name(s["fattrinfo"]) == Name(entry["fattrinfo"]) && Name(s["fstorehouseid"]) == whName);
        if (delta > 1e-9 && (stock == null || Num(stock["fstockusableqty"]) < delta - 1e-9))
        {
            ((JArray)msgs["warningMessages"]).Add("「" + whName + "」可用量不足，未预留");
            return Result(true, "", complex: msgs);
        }
        if (stock != null)
        {
            stock["fstockusableqty"] = Num(stock["fstockusableqty"]) - delta;
            stock["fstockreserveqty"] = Num(stock["fstockreserveqty"]) + delta;
        }
        entry["freserveqty"] = total;
        foreach (var d in detail)
        {
            if (string.IsNullOrEmpty((string)d["foptime"])) d["foptime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (string.IsNullOrEmpty((string)d["freservetrancepkid"])) d["freservetrancepkid"] = Guid.NewGuid().ToString("N");
        }
        ReserveEntity((string)bill["fbillno"], entry, true, user)["fdetail"] = detail;
        ((JArray)msgs["successMessages"]).Add("预留成功");
        return Result(true, "", complex: msgs);
    }

    // ---------------- 门户推送 ----------------

    JObject Push(string token, JObject env, ref int status)
    {
        if (!(_data["portalTokens"] as JArray).Any(t => (string)t == token))
        { status = 401; return new JObject { ["ok"] = false, ["msg"] = "推送令牌无效" }; }
        var board = (string)env["board"]; var batch = (string)env["batchId"];
        var rows = env["rows"] as JArray ?? env["orders"] as JArray;
        if (string.IsNullOrEmpty(board) || rows == null)
        { status = 400; return new JObject { ["ok"] = false, ["msg"] = "缺少 board 或数据行" }; }
        lock (_gate)
        {
            if (!_pendingParts.TryGetValue(batch ?? "", out var got)) _pendingParts[batch ?? ""] = got = new JArray();
            foreach (var r in rows) got.Add(r);
            if ((int?)env["partIndex"] >= (int?)env["partCount"])
            {
                PortalBoards[board] = got;
                _pendingParts.Remove(batch ?? "");
            }
            return new JObject { ["ok"] = true, ["accepted"] = rows.Count, ["received"] = got.Count };
        }
    }

    // ---------------- 静态文件 ----------------

    byte[] StaticFile(string path, ref int status, ref string type)
    {
        var file = Path.Combine(_dir, "www", Uri.UnescapeDataString(path).TrimStart('/'));
        if (file.EndsWith(".zip") && Directory.Exists(file.Substring(0, file.Length - 4)))
        {
            var tmp = Path.GetTempFileName(); File.Delete(tmp);
            ZipFile.CreateFromDirectory(file.Substring(0, file.Length - 4), tmp);
            type = "application/zip";
            var zip = File.ReadAllBytes(tmp); File.Delete(tmp);
            return zip;
        }
        if (!File.Exists(file)) { status = 404; return Encoding.UTF8.GetBytes("not found"); }
        type = file.EndsWith(".json") ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
        return Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("{base}", BaseUrl.TrimEnd('/')));
    }
}
