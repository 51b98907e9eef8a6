namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// How much of the reviewer's prompt each part of a pack may take, in estimated tokens. A line is
/// taken whole or not at all, and a part that has run out takes nothing more, so what a pack lists
/// is always a prefix of what it holds.
/// </summary>
public sealed class PackBudget
{
    /// <summary>Characters counted as one token: a rough English-and-figures rate.</summary>
    public const int CharsPerToken = 4;

    /// <summary>The allowance of a part not listed below.</summary>
    private const int OtherAllowance = 800;

    /// <summary>A drawing sheet's allowance, part by part.</summary>
    private static readonly IReadOnlyDictionary<string, int> DrawingAllowances = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        [PackSection.Sheet] = 300,
        [PackSection.Views] = 1500,
        [PackSection.Dimensions] = 4000,
        [PackSection.Notes] = 2000,
        [PackSection.FormatText] = 600,
        [PackSection.TitleBlock] = 800,
        [PackSection.Tables] = 2000,
        [PackSection.Balloons] = 600,
        [PackSection.Symbols] = 800,
        [PackSection.Part] = 3000,
        ["measured"] = 1500,
        ["rules"] = 1500,
    };

    private readonly Dictionary<string, int> _left;

    private PackBudget(IReadOnlyDictionary<string, int> allowances)
    {
        _left = allowances.ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
    }

    /// <summary>A fresh budget for one drawing sheet: every part at its full allowance.</summary>
    public static PackBudget ForDrawing() => new(DrawingAllowances);

    /// <summary>The estimated tokens of a line: one per four characters, and one for the line break.</summary>
    public static int TokensOf(string line) => (line ?? "").Length / CharsPerToken + 1;

    /// <summary>
    /// Takes <paramref name="line"/> out of <paramref name="part"/>'s allowance; false, taking
    /// nothing, when the line does not fit in what is left.
    /// </summary>
    public bool TryTake(string part, string line)
    {
        ArgumentNullException.ThrowIfNull(part);
        var left = _left.TryGetValue(part, out var remaining) ? remaining : OtherAllowance;
        var cost = TokensOf(line);
        if (cost > left) return false;
        _left[part] = left - cost;
        return true;
    }
}
