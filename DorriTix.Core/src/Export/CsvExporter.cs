/*
 * Exports a reserve scan: the candidate list, one row per candidate, and the scan summary as
 * item/value rows followed by the tier table and the scan log.
 */
using DorriTix.Core.Io;
using DorriTix.Core.Models;
using DorriTix.Core.Scan;

namespace DorriTix.Core.Export;

public static class CsvExporter
{
    /// <summary>
    /// Builds the whole file in memory as a header of 18 columns followed by one row per candidate,
    /// in list order. An empty list still writes the header row.
    /// </summary>
    public static void ExportCandidates(string path, IList<ReserveCandidate> candidates)
    {
        var lines = new List<string>
        {
            Csv.Line("档位", "订单编号", "客户", "审核日期", "交货日期", "商品编码", "商品", "辅助属性",
                "需求", "已预留", "缺口", "可用量", "建议写入", "被截断", "可预留", "可预留至", "分录PK", "表头PK"),
        };
        // When Entry is null, the product, need, reserved quantity, entry PK and head PK fields
        // come out empty, because Csv.Field turns null into an empty string. Truncated writes "是"
        // or nothing, while CanReserve always writes "是" or "否".
        foreach (var c in candidates)
            lines.Add(Csv.Line(c.TierText, c.BillNo, c.Customer, c.ApproveDate, c.DeliveryDate, c.MaterialCode,
                c.Entry?.ProductName, c.Attr, c.Entry?.Need, c.Entry?.ReserveQty, c.Gap, c.Usable, c.AllocQty,
                c.Truncated ? "是" : "", c.CanReserve ? "是" : "否", c.ReserveUntil, c.Entry?.EntryId, c.Entry?.BillHeadId));
        Csv.Write(path, lines);
    }

    public static void ExportSummary(string path, ScanResult r)
    {
        // Layout: item/value rows, a blank line, the tier table, another blank line, then one
        // single-field row per log line.
        var lines = new List<string>
        {
            Csv.Line("项目", "值"),
            Csv.Line("开始", r.StartedAt.ToString("yyyy-MM-dd HH:mm:ss")),
            Csv.Line("结束", r.FinishedAt.ToString("yyyy-MM-dd HH:mm:ss")),
            Csv.Line("订单数", r.BillCount),
            Csv.Line("分录数", r.EntryCount),
            Csv.Line("缺口行", r.GapRows),
            Csv.Line("老单行", r.OldRows),
            Csv.Line("不可预留行", r.UnreservableRows),
            Csv.Line("借出待还行", r.BorrowedRows),
            Csv.Line("可用量行", r.StockRowCount),
            Csv.Line("可执行行", r.Executables.Count),
            Csv.Line("可补件数", r.AllocatedTotal),
            Csv.Line("截断行", r.TruncatedRows),
            "",
            Csv.Line("档位", "缺口行", "缺口件数", "命中行", "命中件数"),
        };
        // The tiers are listed in fixed order T1 to T4. A tier missing from any of the four
        // dictionaries writes 0 there, so all four rows always appear.
        foreach (var t in new[] { Tier.T1, Tier.T2, Tier.T3, Tier.T4 })
            lines.Add(Csv.Line(ScanResult.TierName(t), r.TierGapRows.TryGetValue(t, out var a) ? a : 0, r.TierGapQty.TryGetValue(t, out var b) ? b : 0,
                r.TierHitRows.TryGetValue(t, out var c) ? c : 0, r.TierHitQty.TryGetValue(t, out var d) ? d : 0));
        lines.Add("");
        // Each log line becomes one field. Csv.Field quotes it if it contains a comma, quote or
        // line break, so it stays in the first column.
        lines.AddRange(r.Logs.Select(l => Csv.Line(l)));
        Csv.Write(path, lines);
    }
}
