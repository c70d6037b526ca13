/*
 * Request body for the list query, serialized by Newtonsoft.Json with the JsonProperty names as
 * wire keys; Where and Fields return the same instance so calls can be chained.
 */
using Newtonsoft.Json;

namespace DorriTix.Core.Api;

/// <summary>
/// 列表数据查询请求体。
/// </summary>
public class QueryRequest
{
    [JsonProperty("dynamicParam")]
    public object? DynamicParam { get; set; }

    [JsonProperty("isAsynLstDesc")]
    public bool IsAsynLstDesc { get; set; } = false;

    [JsonProperty("selectFields")]
    public List<string> SelectFields { get; set; } = new();

    [JsonProperty("whereString")]
    public List<WhereClause> WhereString { get; set; } = new();

    [JsonProperty("filterString")]
    public string FilterString { get; set; } = "";

    [JsonProperty("simpleData")]
    public SimpleData SimpleData { get; set; } = new();

    [JsonProperty("orderByString")]
    public string OrderByString { get; set; } = "";

    [JsonProperty("pageIndex")]
    public int PageIndex { get; set; } = 1;

    /// <summary>
    /// 8000 is only the default; PurchaseCollector sets its own page size on every request.
    /// </summary>
    [JsonProperty("pageCount")]
    public int PageCount { get; set; } = 8000;

    /// <summary>链式追加 where 条件。</summary>
    public QueryRequest Where(string id, string op, object? value)
    {
        // Appends rather than replaces, so each call adds one more condition.
        WhereString.Add(new WhereClause { Id = id, Operator = op, Value = value });
        return this;
    }

    /// <summary>链式追加 selectFields。</summary>
    public QueryRequest Fields(params string[] fields)
    {
        // Appends as well, so calling Fields twice with the same names sends them twice.
        SelectFields.AddRange(fields);
        return this;
    }
}

public class WhereClause
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("operator")]
    public string? Operator { get; set; }

    [JsonProperty("value")]
    public object? Value { get; set; }

    /// <summary>
    /// Defaults to true for every clause built through Where.
    /// </summary>
    [JsonProperty("isRawData")]
    public bool IsRawData { get; set; } = true;
}

public class SimpleData
{
    [JsonProperty("__customFilter__")]
    public string CustomFilter { get; set; } = "";

    [JsonProperty("queryMasterDb")]
    public bool QueryMasterDb { get; set; }

    [JsonProperty("dataCompress")]
    public int DataCompress { get; set; } = 1;

    /// <summary>
    /// Both are default values sent unless a caller changes them.
    /// </summary>
    [JsonProperty("resetpage")]
    public bool ResetPage { get; set; } = true;
}
