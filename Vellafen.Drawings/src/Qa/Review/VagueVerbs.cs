/*
 * Flags lines that contain soft, non-committal instruction words in English, French, German,
 * Chinese or Japanese. At type initialization, words made only of characters below U+3000 are
 * joined into one boundary-checked, case-insensitive regex, and the rest are kept for plain
 * substring search. Quoted spans are blanked before either test.
 */
using System.Linq;

namespace Vellafen.Drawings.Qa.Review;

public static class VagueVerbs
{
    /// <summary>
    /// Static initializers run in textual order, so this table must stay above Spaced and Unspaced,
    /// which read it. Keys only group the words, since every locale is checked at once.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> ByLocale =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["en"] = [
                "verify",
                "verifies",
                "verified",
                "check",
                "checks",
                "checked",
                "confirm",
                "confirms",
                "consider",
                "considers",
                "ensure",
                "ensures",
                "review",
                "reviews",
                "improve",
                "improves",
                "optimize",
                "optimise",
                "adjust",
                "adjusts",
                "if needed",
                "where possible"
            ],
            ["fr"] = [
                "vérifier",
                "vérifiez",
                "contrôler",
                "contrôlez",
                "confirmer",
                "confirmez",
                "envisager",
                "envisagez",
                "s'assurer",
                "assurez-vous",
                "revoir",
                "revoyez",
                "améliorer",
                "améliorez",
                "optimiser",
                "optimisez",
                "ajuster",
                "ajustez",
                "si nécessaire",
                "si possible"
            ],
            ["de"] = [
                "überprüfen",
                "überprüfe",
                "prüfen",
                "prüfe",
                "bestätigen",
                "bestätige",
                "erwägen",
                "sicherstellen",
                "verbessern",
                "verbessere",
                "optimieren",
                "anpassen",
                "falls nötig",
                "bei bedarf",
                "wo möglich"
            ],
            ["zh"] = ["确认", "检查", "核实", "考虑", "确保", "审查", "改进", "优化", "调整", "如有需要", "如果需要", "尽可能"],
            ["ja"] = ["確認", "チェック", "検討", "確保", "見直", "改善", "最適化", "調整", "必要に応じて", "可能であれば"]
        };

    /// <summary>
    /// "checks." still matches because the alternation backtracks from "check" when the lookahead
    /// rejects the following "s".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Spaced = Pattern(
        ByLocale.Values
            .SelectMany(words => words)
            .Where(IsSpaced));

    /// <summary>
    /// These have no boundary check, so "見直" matches inside "見直す".
    /// </summary>
    private static readonly IReadOnlyList<string> Unspaced =
        ByLocale.Values
            .SelectMany(words => words)
            .Where(word => !IsSpaced(word))
            .ToList();

    // A line that merely quotes a word, such as "...'verify'...", is a
    // label rather than an action.
    private static readonly System.Text.RegularExpressions.Regex Quoted =
        new(
            "\"[^\"]*\"|“[^”]*”|‘[^’]*’|«[^»]*»|„[^“”]*[“”]|「[^」]*」|『[^』]*』"
            + "|(?<![\\p{L}\\p{N}])'[^']*'(?![\\p{L}\\p{N}])",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    public static bool Appear(string? line)
    {
        if (line is null)
        {
            return false;
        }

        // A space keeps the text on each side of a quote apart. Single quotes count only when no
        // letter or digit sits outside them, so the apostrophe in "s'assurer" is kept.
        var instruction = Quoted.Replace(line, " ");
        // Each unspaced word costs one ordinal scan, stopping at the first hit.
        return Spaced.IsMatch(instruction) ||
            Unspaced.Any(word => instruction.Contains(word, StringComparison.Ordinal));
    }

    // Words written in scripts below U+3000 are bounded by the regex boundaries.
    private static bool IsSpaced(string word) => word.All(character => character < 0x3000);

    /// <summary>
    /// A preceding letter or apostrophe, or a following letter, blocks a match, so "rechecked"
    /// fails while "(verify)" matches; escaping makes any regex characters literal.
    /// </summary>
    private static System.Text.RegularExpressions.Regex Pattern(IEnumerable<string> words) =>
        new(
            @"(?<![\p{L}'])(?:" + string.Join(
                "|",
                words.Select(System.Text.RegularExpressions.Regex.Escape)) + @")(?![\p{L}])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
}
