/*
 * Parses a list-query JSON response into column keys, rows of RowData, a total and a success flag.
 * FromResponse never throws on bad input: invalid JSON or a missing operationResult gives an
 * unsuccessful result with a message, and RawJson is kept in every case so callers can read more
 * fields later.
 */
using Newtonsoft.Json.Linq;

namespace DorriTix.Core.Api;

/// <summary>
/// 列表查询结果解析。
/// operationResult.srvData 下可能直接是 {columnKeys, rows/data}，
/// 也可能在 srvData.data 下再包一层 {columnKeys, ...}。本类做两路兼容。
/// </summary>
public class QueryResult
{
    public List<string> ColumnKeys { get; set; } = new();
    public List<RowData> Rows { get; set; } = new();
    public long Total { get; set; }
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = "";
    public string RawJson { get; set; } = "";

    public int Count => Rows.Count;

    /// <summary>
    /// IsSuccess is true only when isSuccess is literally true; a successful reply with no srvData
    /// or no row array still returns with zero rows.
    /// </summary>
    public static QueryResult FromResponse(string json)
    {
        var res = new QueryResult { RawJson = json };
        JObject root;
        try
        {
            root = JObject.Parse(json);
        }
        catch (Exception)
        {
            res.IsSuccess = false;
            res.Message = "响应不是合法 JSON";
            return res;
        }

        var op = root["operationResult"] as JObject;
        if (op == null)
        {
            res.IsSuccess = false;
            res.Message = "缺少 operationResult";
            return res;
        }
        res.IsSuccess = op.Value<bool?>("isSuccess") == true;
        res.Message = Convert.ToString(op["msg"] ?? "");

        var srv = op["srvData"] as JObject;
        if (srv == null) return res;

        // 某些版本把 columnKeys/rows 放在 srvData，某些在 data 下
        if (srv["columnKeys"] == null && (srv["rows"] != null || srv["data"] != null))
        {
            // 若 data 本身是 {columnKeys, rows} 结构，继续下钻
            if (srv["data"] is JObject dataObj && dataObj["columnKeys"] != null)
                srv = dataObj;
        }

        // Non-array columnKeys are ignored, leaving rows to fall back to generated keys.
        if (srv["columnKeys"] is JArray colArr)
            foreach (var c in colArr)
                res.ColumnKeys.Add(Convert.ToString(c));

        // Takes rows first, then data, whichever is a JSON array.
        var rowsArr = srv["rows"] as JArray ?? srv["data"] as JArray;
        if (rowsArr == null) return res;

        foreach (var item in rowsArr)
        {
            var row = new RowData();
            if (item is JArray cells)
            {
                for (int i = 0; i < cells.Count; i++)
                {
                    // Array rows map cells to column keys by position; extra cells are named by
                    // index, so with 3 keys the fourth cell becomes "col3".
                    string key = i < res.ColumnKeys.Count ? res.ColumnKeys[i] : "col" + i;
                    row[key] = FromToken(cells[i]);
                }
            }
            else if (item is JObject jo)
            {
                // Object rows use their own property names and ignore ColumnKeys.
                foreach (var prop in jo.Properties())
                    row[prop.Name] = FromToken(prop.Value);
            }
            res.Rows.Add(row);
        }

        if (srv["dataDesc"] is JObject dd)
            res.Total = dd.Value<long?>("rows") ?? res.Rows.Count;
        else
            res.Total = res.Rows.Count;

        return res;
    }

    /// <summary>
    /// Objects and arrays stay as tokens so RowData.Str can later pull a name out of a reference
    /// object; scalars become plain .NET values and null becomes null.
    /// </summary>
    static object? FromToken(JToken? t)
    {
        if (t == null || t.Type == JTokenType.Null) return null;
        if (t.Type == JTokenType.Object) return t;
        if (t.Type == JTokenType.Array) return t;
        if (t is JValue jv) return jv.Value;
        return t.ToString();
    }
}
