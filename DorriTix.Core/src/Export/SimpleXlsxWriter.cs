/*
 * Writes a plain .xlsx workbook: one sheet per AddSheet/AddStyledSheet call, a bold header row,
 * column widths, and AddRow rows under the last sheet added. Text goes in as inline strings and
 * numbers as numeric cells; Save zips the parts with System.IO.Compression.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace DorriTix.Core.Export;

/// <summary>
/// Each sheet's row XML is kept in memory, and Save writes every part in one go. Sheets must be
/// added before rows, and rows always go to the sheet added most recently.
/// </summary>
public sealed class SimpleXlsxWriter : IDisposable
{
    /// <summary>
    /// RowCount holds the number of the last row written, counting from 1. Rows holds the finished
    /// &lt;row&gt; XML for sheetData.
    /// </summary>
    private sealed class Sheet
    {
        public string Name = "";
        public double[] Widths = new double[0];
        public int[] Aligns = new int[0];
        public readonly StringBuilder Rows = new StringBuilder();
        public int RowCount;
    }

    /// <summary>
    /// List order is the tab order in the workbook and also the N in each sheetN.xml part.
    /// </summary>
    private readonly List<Sheet> _sheets = new List<Sheet>();

    /// <summary>新建工作表（表头加粗，左对齐）。</summary>
    public void AddSheet(string name, string[] headers, double[] widths) => AddStyledSheet(name, headers, widths, new int[0]);

    /// <summary>新建工作表；aligns 按列给出 0 左对齐、1 右对齐。</summary>
    public void AddStyledSheet(string name, string[] headers, double[] widths, int[] aligns)
    {
        // A null widths or aligns array becomes an empty one, which means no <cols> element and
        // every column left-aligned.
        _sheets.Add(new Sheet { Name = SheetName(name), Widths = widths ?? new double[0], Aligns = aligns ?? new int[0] });
        // The header always lands in row 1 with style 1 (bold). It is written as text even when a
        // header value is numeric.
        WriteRow(headers.Cast<object?>().ToArray(), header: true);
    }

    /// <summary>向最后一张表追加一行。</summary>
    public void AddRow(params object?[] values)
    {
        if (_sheets.Count == 0) throw new InvalidOperationException("AddRow before AddSheet");
        WriteRow(values, header: false);
    }

    private void WriteRow(object?[] values, bool header)
    {
        var s = _sheets[_sheets.Count - 1];
        // Pre-increment makes the first row 1, which is the smallest row number spreadsheet XML
        // allows.
        var r = ++s.RowCount;
        s.Rows.Append("<row r=\"").Append(r).Append("\">");
        for (int i = 0; i < values.Length; i++)
        {
            // Combines the column letters with the row number; column index 2 in row 5 gives "C5".
            var reference = ColName(i) + r;
            // Style numbers are positions in the cellXfs list written by Save: 0 plain, 1 bold, 2
            // right-aligned. A column beyond the aligns array, or with any value other than 1,
            // gets 0.
            var style = header ? 1 : (i < s.Aligns.Length && s.Aligns[i] == 1 ? 2 : 0);
            var v = values[i];
            // Only the types accepted by IsNumber become numeric cells, formatted with the
            // invariant culture so the decimal separator is always a dot. Null and every other
            // type go through the text branch, where null gives an empty cell.
            if (!header && IsNumber(v))
                s.Rows.Append("<c r=\"").Append(reference).Append("\" s=\"").Append(style).Append("\"><v>")
                      .Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append("</v></c>");
            else
                s.Rows.Append("<c r=\"").Append(reference).Append("\" s=\"").Append(style).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                      .Append(SecurityElement.Escape(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")).Append("</t></is></c>");
        }
        s.Rows.Append("</row>");
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // ZipArchiveMode.Create opens the file as new and fails if it already exists, so an
        // earlier file at the path is deleted first.
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var types = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
        var book = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
        var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        // The same n ties together the content-type override, the workbook's sheetId and r:id, the
        // relationship rIdn and the part sheetN.xml.
        for (int i = 0; i < _sheets.Count; i++)
        {
            var n = i + 1;
            types.Append("<Override PartName=\"/xl/worksheets/sheet").Append(n).Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            book.Append("<sheet name=\"").Append(SecurityElement.Escape(_sheets[i].Name)).Append("\" sheetId=\"").Append(n).Append("\" r:id=\"rId").Append(n).Append("\"/>");
            rels.Append("<Relationship Id=\"rId").Append(n).Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet").Append(n).Append(".xml\"/>");
            Put(zip, "xl/worksheets/sheet" + n + ".xml", SheetXml(_sheets[i]));
        }
        // The styles relationship takes the next free id after the sheets; with 3 sheets it is
        // rId4, so it cannot clash with a sheet id.
        rels.Append("<Relationship Id=\"rId").Append(_sheets.Count + 1).Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
        // The content-types list is closed only here because the loop above adds one override per
        // sheet.
        Put(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
        Put(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Put(zip, "xl/workbook.xml", book.Append("</sheets></workbook>").ToString());
        Put(zip, "xl/_rels/workbook.xml.rels", rels.ToString());
        // The font order (regular, bold) and the three cellXfs entries fix the style indices 0, 1
        // and 2 that WriteRow uses. The two fills are the default pair placed ahead of any custom
        // fill.
        Put(zip, "xl/styles.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
            + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
            + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
            + "<cellXfs count=\"3\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyAlignment=\"1\"><alignment horizontal=\"right\"/></xf></cellXfs></styleSheet>");
    }

    private static string SheetXml(Sheet s)
    {
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
        // <cols> is written only when widths were given, and it comes before sheetData as the
        // worksheet schema orders them.
        if (s.Widths.Length > 0)
        {
            sb.Append("<cols>");
            // Column numbers in <col> count from 1, so widths[0] sizes column A.
            for (int i = 0; i < s.Widths.Length; i++)
                sb.Append("<col min=\"").Append(i + 1).Append("\" max=\"").Append(i + 1).Append("\" width=\"")
                  .Append(s.Widths[i].ToString(CultureInfo.InvariantCulture)).Append("\" customWidth=\"1\"/>");
            sb.Append("</cols>");
        }
        return sb.Append("<sheetData>").Append(s.Rows).Append("</sheetData></worksheet>").ToString();
    }

    private static void Put(ZipArchive zip, string name, string xml)
    {
        // UTF-8 without a byte order mark matches the encoding declared in each part. Disposing
        // the writer flushes it and closes the entry stream before the next entry is created.
        using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write(xml);
    }

    /// <summary>
    /// Types not listed here, such as byte or ulong, are written as text cells.
    /// </summary>
    private static bool IsNumber(object? v) => v is int || v is long || v is double || v is float || v is decimal || v is short;

    private static string ColName(int i)
    {
        var s = "";
        // Bijective base 26 on the 1-based index. Index 25 gives 26, which yields "Z". Index 26
        // gives 27: (27-1)%26=0 gives "A", then i=(27-1)/26=1 gives another "A", so the result is
        // "AA".
        for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
        return s;
    }

    /// <summary>工作表名：去掉 Excel 不允许的字符，最长 31 字。</summary>
    private static string SheetName(string name)
    {
        // Strips the seven characters listed. A name left empty becomes "Sheet", and the 31 limit
        // counts UTF-16 characters.
        var s = new string((name ?? "").Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray());
        if (s.Length == 0) s = "Sheet";
        return s.Length > 31 ? s.Substring(0, 31) : s;
    }

    /// <summary>
    /// Only the in-memory sheets are dropped. No file stays open between calls, because Save opens
    /// and closes the zip itself.
    /// </summary>
    public void Dispose() => _sheets.Clear();
}
