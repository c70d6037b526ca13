/*
 * Removes items that are not goods from the reconcile list before anything else sees them. Hit
 * tests one item against five name rules in a fixed order and returns the first matching rule
 * name. Apply runs Hit over the list, keeps the misses in their original order, counts removals
 * per rule and collects a few samples. Summary formats those counts in RuleNames order, so the log
 * line always lists all five rules.
 */
using System.Text.RegularExpressions;
using DorriTix.Core.Models;

namespace DorriTix.Core.Reconcile;

/// <summary>
/// 非对账对象的排除层：骨架 / RZ 软装道具 / BC 展示物料
/// 这几类不是商品、不进 ⑤⑥。
/// 名称规则清单：
///   排骨架   Product 含「排骨架」                         （座椅骨架零件）
///   RZ软装道具 Code 有「X-RZ-」，X 为任意单字母             （沙发样品/脚垫/扶手垫）
///   BC展示物料色卡 Code 含「-BC-」（大小写不敏感）
///   配件补件小样灯饰 品名/型号含 补件/小样/解剖/灯带/吊灯
///   电动床智能床 品名/型号含 电动床/智能床，且品类≠床垫
/// </summary>
public static class ReconcileExcludeFilter
{
    public const string RuleSlats = "排骨架";
    public const string RuleRz = "RZ软装道具";
    public const string RuleBc = "BC展示物料色卡";
    public const string RuleParts = "配件补件小样灯饰";
    public const string RuleElectric = "电动床智能床";

    /// <summary>五条规则名，固定序 => 日志文案稳定。</summary>
    public static readonly string[] RuleNames = { RuleSlats, RuleRz, RuleBc, RuleParts, RuleElectric };

    private static readonly string[] PartKeywords = { "补件", "小样", "解剖", "灯带", "吊灯" };
    /// <summary>
    /// Matches any ASCII letter followed by -RZ-, ignoring case, anywhere in the joined text, not
    /// only in Code.
    /// </summary>
    private static readonly Regex RzPattern = new Regex(@"[A-Za-z]-RZ-", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static string Text(ReconcileItem it) => it.Code + " " + it.Product + " " + it.Model;

    /// <summary>命中规则名；未命中返 null。</summary>
    public static string Hit(ReconcileItem it)
    {
        if (it == null) return null;
        // Rules are tried in a fixed order and the first hit wins. An item whose name contains
        // both 排骨架 and 补件 is counted only under 排骨架.
        var t = Text(it);
        if (t.IndexOf("排骨架", StringComparison.Ordinal) >= 0) return RuleSlats;
        if (RzPattern.IsMatch(t)) return RuleRz;
        if (t.IndexOf("-BC-", StringComparison.OrdinalIgnoreCase) >= 0) return RuleBc;
        foreach (var k in PartKeywords)
            if (t.IndexOf(k, StringComparison.Ordinal) >= 0) return RuleParts;
        // 电动床/智能床：床垫品类保留
        if (it.Category != "床垫" && (t.IndexOf("电动床", StringComparison.Ordinal) >= 0 || t.IndexOf("智能床", StringComparison.Ordinal) >= 0))
            return RuleElectric;
        return null;
    }

    /// <summary>
    /// 原地删除命中行。
    /// byRule 计数按 RuleNames 序；samples 是前若干条「品名」样例（日志用）。
    /// </summary>
    public static int Apply(List<ReconcileItem> all, out Dictionary<string, int> byRule, out List<string> samples)
    {
        byRule = new Dictionary<string, int>(StringComparer.Ordinal);
        // Every rule is pre-seeded with 0 so byRule always has all five keys, even when nothing is
        // removed.
        foreach (var r in RuleNames) byRule[r] = 0;
        samples = new List<string>();
        // Survivors go into a new list and are copied back after the loop. This keeps their order
        // and leaves the caller's list instance in place, instead of removing from it while
        // enumerating.
        var keep = new List<ReconcileItem>(all.Count);
        int removed = 0;
        foreach (var it in all)
        {
            var rule = Hit(it);
            if (rule == null) { keep.Add(it); continue; }
            byRule.TryGetValue(rule, out var c); byRule[rule] = c + 1;
            removed++;
            // Only the first eight removed items become samples; removed counts all of them.
            if (samples.Count < 8)
            {
                var nm = string.IsNullOrWhiteSpace(it.Product) ? it.Code : it.Product;
                if (nm.Length > 54) nm = nm.Substring(0, 54) + "…";
                samples.Add("  [" + rule + "] " + nm);
            }
        }
        all.Clear();
        all.AddRange(keep);
        return removed;
    }

    /// <summary>日志文案：过滤非对账商品 排除 N 条（排骨架 x / RZ软装道具 x / BC展示物料色卡 x / 配件补件小样灯饰 x / 电动床智能床 x）。</summary>
    public static string Summary(int removed, Dictionary<string, int> byRule)
    {
        var parts = new List<string>();
        foreach (var r in RuleNames)
        {
            // A missing key yields 0. For example, removed 3 with two slats and one BC gives 排骨架 2
            // 条 / RZ软装道具 0 条 / BC展示物料色卡 1 条 / 配件补件小样灯饰 0 条 / 电动床智能床 0 条.
            byRule.TryGetValue(r, out var n);
            parts.Add(r + " " + n + " 条");
        }
        return "过滤非对账商品：排除 " + removed + " 条（" + string.Join(" / ", parts) + "）";
    }
}
