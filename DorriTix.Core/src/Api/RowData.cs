/*
 * Holds one result row as a case-insensitive column-to-value map with helpers that read cells as
 * text or numbers without throwing.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace DorriTix.Core.Api;

public class RowData : Dictionary<string, object?>
{
    public RowData() : base(StringComparer.OrdinalIgnoreCase) { }

    public string Str(string key)
    {
        if (!TryGetValue(key, out var v) || v == null) return "";
        // A reference object is read as its fname, then name, then fnumber; none of them gives "".
        if (v is JObject jo) return (jo["fname"] ?? jo["name"] ?? jo["fnumber"])?.ToString() ?? string.Empty;
        return Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// 数值列：数值类型直接转换，其余按 InvariantCulture 解析文本，失败返回 0。
    /// </summary>
    public double Num(string key)
    {
        if (!TryGetValue(key, out var v) || v == null) return 0;
        if (v is double d) return d;
        if (v is float f) return f;
        if (v is int i) return i;
        if (v is long l) return l;
        if (v is decimal dec) return (double)dec;
        // Anything else is parsed from its text with NumberStyles.Any, so a missing key, null or
        // unparsable text all give 0.
        if (!double.TryParse(Str(key), NumberStyles.Any, CultureInfo.InvariantCulture, out var x)) return 0;
        return x;
    }

    public bool IsEmpty(string key)
    {
        string s = Str(key);
        // The markers "None", "null" and "nan" are matched case-sensitively and count as empty.
        return string.IsNullOrWhiteSpace(s) || s == "None" || s == "null" || s == "nan";
    }
}
