using System.IO.Compression;
using System.Text;
using DorriTix.Core.Export;
using DorriTix.Core.Models;
using Xunit;

namespace DorriTix.Tests;

public class ExportTests
{
    [Fact]
    public void XlsxIsAZipHoldingSheetsAndRows()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        using (var x = new SimpleXlsxWriter())
        {
            x.AddSheet("补货说明", new[] { "商品", "剩余量" }, new[] { 20.0, 10.0 });
            x.AddRow("床<A&B>", -4m);
            x.AddStyledSheet("床架", new[] { "商品" }, new[] { 20.0 }, new[] { 0 });
            x.Save(path);
        }
        using var zip = ZipFile.OpenRead(path);
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        var book = new StreamReader(zip.GetEntry("xl/workbook.xml")!.Open()).ReadToEnd();
        Assert.Contains("name=\"补货说明\"", book);
        Assert.Contains("name=\"床架\"", book);
        var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
        Assert.Contains("床&lt;A&amp;B&gt;", sheet);
        Assert.Contains("<v>-4</v>", sheet);
    }

    [Fact]
    public void CandidateCsvHasBomHeaderAndQuotedFields()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        var c = new ReserveCandidate { Entry = new OrderEntry { BillNo = "SO-1", Customer = "张三,李四", Attr = "说\"明\"", Qty = 5 }, AllocQty = 3 };
        CsvExporter.ExportCandidates(path, new List<ReserveCandidate> { c });
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        Assert.StartsWith("档位,订单编号,客户", lines[0]);
        Assert.Contains("SO-1,\"张三,李四\"", lines[1]);
        Assert.Contains("\"说\"\"明\"\"\"", lines[1]);
    }
}
