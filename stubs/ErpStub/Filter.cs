/*
 * Part of the ERP stand-in: evaluates the SQL-like filterString of a list query against a flat
 * row. Grammar: expr := term (or term)*; term := factor (and factor)*;
 * factor := '(' expr ')' | field op value, with op one of = != <> > >= < <= like.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ErpStub;

public sealed class Filter
{
    readonly List<string> _tokens;
    int _pos;

    public Filter(string text)
    {
        _tokens = Regex.Matches(text, @"'(?:[^']|'')*'|>=|<=|<>|!=|[=<>()]|[^\s=<>!()']+")
                       .Cast<Match>().Select(m => m.Value).ToList();
    }

    public Func<JObject, bool> Parse()
    {
        var f = Or();
        if (_pos < _tokens.Count) throw new FormatException("过滤条件无法解析：" + _tokens[_pos]);
        return f;
    }

    string Next() => _pos < _tokens.Count ? _tokens[_pos++] : throw new FormatException("过滤条件不完整");
    bool Peek(string kw) => _pos < _tokens.Count && _tokens[_pos].Equals(kw, StringComparison.OrdinalIgnoreCase);

    Func<JObject, bool> Or()
    {
        var left = And();
        while (Peek("or")) { _pos++; var l = left; var r = And(); left = row => l(row) || r(row); }
        return left;
    }

    Func<JObject, bool> And()
    {
        var left = Factor();
        while (Peek("and")) { _pos++; var l = left; var r = Factor(); left = row => l(row) && r(row); }
        return left;
    }

    Func<JObject, bool> Factor()
    {
        if (Peek("(")) { _pos++; var inner = Or(); if (Next() != ")") throw new FormatException("缺少右括号"); return inner; }
        var col = Next().Replace('.', '_');
        var op = Next();
        var raw = Next();
        JToken val = raw.StartsWith("'") ? raw.Substring(1, raw.Length - 2).Replace("''", "'") : raw;
        return row => Compare(row[col], op, val);
    }

    public static bool Compare(JToken cell, string op, JToken value)
    {
        var a = cell == null || cell.Type == JTokenType.Null ? "" : cell.ToString();
        var b = value == null || value.Type == JTokenType.Null ? "" : value.ToString();
        if (op.Equals("like", StringComparison.OrdinalIgnoreCase))
        {
            var pattern = "^" + Regex.Escape(b).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(a, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
        int cmp = double.TryParse(a, NumberStyles.Any, CultureInfo.InvariantCulture, out var x)
                  && double.TryParse(b, NumberStyles.Any, CultureInfo.InvariantCulture, out var y)
            ? x.CompareTo(y) : string.CompareOrdinal(a, b);
        switch (op)
        {
            case "=": return cmp == 0;
            case "!=": case "<>": return cmp != 0;
            case ">": return cmp > 0;
            case ">=": return cmp >= 0;
            case "<": return cmp < 0;
            case "<=": return cmp <= 0;
            default: throw new FormatException("不支持的比较符：" + op);
        }
    }
}
