/*
 * CSV text helpers shared by the exporters: quoting a field and writing lines as UTF-8 with a BOM,
 * which spreadsheet programs need to read Chinese text correctly.
 */
using System.Globalization;
using System.Text;

namespace DorriTix.Core.Io;

public static class Csv
{
    /// <summary>含逗号、引号或换行的字段加引号，内部引号双写。</summary>
    public static string Field(object? v)
    {
        var s = v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(v) ?? "";
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    public static string Line(params object?[] fields) => string.Join(",", fields.Select(Field));

    public static void Write(string path, IEnumerable<string> lines)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
    }
}
