namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which sections need re-measuring after the views they depend on moved,
/// were rescaled or were regenerated.
/// </summary>
public static class SectionRecutPolicy
{
    /// <summary>True when <paramref name="before"/> and <paramref name="after"/> differ, measured per axis.</summary>
    public static bool PositionMoved(
        double[]? before,
        double[]? after,
        double toleranceMetres = 0.0005)
    {
        if (before is null || before.Length < 2 || after is null || after.Length < 2)
            return false;
        // Either axis moving past the tolerance counts as moved; as with drift, unreadable input
        // gives false.
        return Math.Abs(after[0] - before[0]) > toleranceMetres
            || Math.Abs(after[1] - before[1]) > toleranceMetres;
    }

    /// <summary>True when both <paramref name="before"/> and <paramref name="after"/> are known and differ by more than the tolerance.</summary>
    public static bool ScaleChanged(double? before, double? after, double tolerance = 1e-6) =>
        before is { } b && after is { } a && Math.Abs(a - b) > tolerance;

    /// <summary>
    /// Sections whose standing on the sheet turns on a parent that was just
    /// regenerated, and so has to be measured again afterwards.
    /// </summary>
    /// <remarks>
    /// Sections match (case-insensitively) on the letter parsed from their names.
    /// </remarks>
    public static IReadOnlyList<string> DependentSectionNames(
        IEnumerable<string> ownedLetters,
        IEnumerable<string> allViewNames)
    {
        var letters = ownedLetters
            .Select(LayoutIssueDetector.NormalizeSectionLabel)
            .Where(l => l != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no usable letters no section can match, so allViewNames is never enumerated.
        if (letters.Count == 0)
            return Array.Empty<string>();
        return allViewNames
            .Where(name => SectionLabelSequence.ParseLetter(name) is { } letter
                && letters.Contains(letter))
            .ToList();
    }

    /// <summary>True when a line runs at least as far in Y as in X, or cannot be read.</summary>
    public static bool VerticalFromLine(double[]? line)
    {
        // An unreadable line defaults to vertical.
        if (line is null || line.Length < 4)
            return true;
        // A 45-degree line counts as vertical because the comparison uses >=.
        return Math.Abs(line[3] - line[1]) >= Math.Abs(line[2] - line[0]);
    }
}
