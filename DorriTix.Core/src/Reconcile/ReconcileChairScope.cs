/*
 * Narrows the 单椅 category in place. Items in that category whose joined code, name and model text
 * contains neither keyword are moved to 其他. It returns how many were moved plus a few samples for
 * the log, and Summary turns that count into the log line.
 */
using DorriTix.Core.Models;

namespace DorriTix.Core.Reconcile;

/// <summary>
/// 「单椅」品类范围收窄：单椅目录过大，小灶对账不该整类搬上去。
/// 保留规则 = 名称含「单椅」或「脚踏」；其余改归「其他」。
/// 判据走 Code+Product+Model 合串——不少商品把品名写在型号列。
/// </summary>
public static class ReconcileChairScope
{
    public const string ChairCategory = "单椅";

    // 名称含任一即保留为「单椅」：单椅（商品名） / 脚踏（配套）。
    private static readonly string[] KeepWords = { "单椅", "脚踏" };

    /// <summary>
    /// The fields are joined with spaces, so a keyword found in any one of them counts; a null
    /// field is concatenated as empty.
    /// </summary>
    private static string Text(ReconcileItem it) => it.Code + " " + it.Product + " " + it.Model;

    /// <summary>把名称不含 单椅/脚踏 的「单椅」项改归「其他」；返回条数，samples=改归样例。</summary>
    public static int Apply(List<ReconcileItem> all, out List<string> samples)
    {
        samples = new List<string>();
        int moved = 0;
        // A null list gives 0, and samples is still assigned an empty list so the out parameter is
        // always set.
        if (all == null) return 0;
        foreach (var it in all)
        {
            // Null items and items in any other category are left untouched; the category must
            // equal 单椅 exactly.
            if (it == null || it.Category != ChairCategory) continue;
            var t = Text(it);
            bool keep = false;
            foreach (var w in KeepWords)
                if (t.IndexOf(w, StringComparison.Ordinal) >= 0) { keep = true; break; }
            if (keep) continue;
            it.Category = "其他";
            moved++;
            // At most six samples are kept, while moved keeps counting every reassigned item.
            if (samples.Count < 6)
            {
                var nm = string.IsNullOrWhiteSpace(it.Product) ? it.Code : it.Product;
                // Names over 54 characters are cut to 54 plus an ellipsis, so a sample name is at
                // most 55 characters.
                if (nm.Length > 54) nm = nm.Substring(0, 54) + "…";
                samples.Add("  [单椅→其他] " + nm);
            }
        }
        return moved;
    }

    public static string Summary(int moved)
        => "单椅品类收窄：改归「其他」 " + moved + " 条（只留名称含 单椅 / 脚踏 的商品；表⑤⑥与门户 t6 仍保留）";
}
