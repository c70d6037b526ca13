/*
 * Holds everything one reservation scan produces: timing, row and bill counters, quantity totals,
 * the candidate lists, per-tier tallies and log lines. Apart from the derived elapsed time and a
 * tier label lookup it has no behaviour. The lists and tier dictionaries are created with the
 * object and exposed only through getters, so callers add to them and never replace them.
 */
using DorriTix.Core.Models;

namespace DorriTix.Core.Scan;

/// <summary>扫描器输出的纯数据结构。</summary>
public class ScanResult
{
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    /// <summary>
    /// Recomputed on every read from the two timestamps, so it reflects whatever FinishedAt holds
    /// at that moment.
    /// </summary>
    public TimeSpan Elapsed => FinishedAt - StartedAt;

    public int BillCount { get; set; }
    public int EntryCount { get; set; }            // 未完成且可预约的（候选）
    public int SkippedV6Rows { get; set; }
    public int SkippedReturnedRows { get; set; }
    public int SkippedDeliveredRows { get; set; }
    public int GapRows { get; set; }               // 欠量行
    public int OldRows { get; set; }               // 更早的老单
    public int ReleasedMatchedRows { get; set; }   // 5/31 被撤单后能匹配到的行
    public int UnreservableRows { get; set; }
    public int RebasedOldRows { get; set; }

    public int ReleaseBillTotal { get; set; }
    public int ReleaseBillFailed { get; set; }
    public int ReleasedKeyCount { get; set; }      // 本次换绑的 id 数
    public int BorrowedKeyCount { get; set; }      // 本次借 id 的数量

    public int BorrowedRows { get; set; }          // 由 5/31 空出来能预约上的行
    public double BorrowedQty { get; set; }

    public int StockRowCount { get; set; }
    public int StockKeyCount { get; set; }

    /// <summary>分配足额的数量合计（可领取）。</summary>
    public double AllocatedTotal { get; set; }
    public int TruncatedRows { get; set; }         // 配单截止：超过窗口的行，不派红 id

    /// <summary>
    /// Get-only and initialised inline, so these lists are never null and start empty.
    /// </summary>
    public List<ReserveCandidate> Candidates { get; } = new();
    public List<ReserveCandidate> Executables { get; } = new();
    public List<ReserveCandidate> Allocated { get; } = new();

    /// <summary>
    /// Keyed by Tier; a tier that never got a value has no key, so readers need TryGetValue or
    /// ContainsKey.
    /// </summary>
    public Dictionary<Tier, int> TierGapRows { get; } = new();
    public Dictionary<Tier, double> TierGapQty { get; } = new();
    public Dictionary<Tier, int> TierHitRows { get; } = new();
    public Dictionary<Tier, double> TierHitQty { get; } = new();

    public List<string> Logs { get; } = new();

    /// <summary>
    /// Any Tier value other than the three named cases, including one added later, gets the 档4
    /// label.
    /// </summary>
    public static string TierName(Tier t) => t switch
    {
        Tier.SpotNoPur => "档1 现货+未转采购",
        Tier.OldReleased => "档2 老单+曾撤单",
        Tier.Either => "档3 其余",
        _ => "档4 在途+未到货",
    };
}
