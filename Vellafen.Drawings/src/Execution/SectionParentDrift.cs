namespace Vellafen.Drawings.Execution;

/// <summary>
/// A section is drawn on its parent, so the parent moving is a way a
/// placement goes wrong that says nothing about the section itself: its
/// cut line is drawn where the parent sits, and a cut line left behind at
/// the parent's old position names nothing that is still there.
///
/// This helper separates the two readings by comparing a remembered parent
/// outline with the sheet's current one.
/// </summary>
public static class SectionParentDrift
{
    /// <summary>Half a millimetre of slop, so float round-trips are not reported as drift.</summary>
    public const double ParentDriftToleranceMetres = 0.0005;

    /// <summary>
    /// Sections in an earlier cut's <paramref name="atCut"/> window whose
    /// parent outline has since changed enough that the cut line standing
    /// for them now sits in free space.
    /// </summary>
    /// <remarks>
    /// A section dropped since the window was taken is vacuously not
    /// drifted: there is no cut line of its for a drifted reading to
    /// misdescribe.
    /// </remarks>
    public static IReadOnlyList<string> Drifted(
        IReadOnlyList<Anchor> atCut,
        IReadOnlyList<Anchor> now,
        double toleranceMetres = ParentDriftToleranceMetres)
    {
        // With either snapshot empty there is nothing to compare, so no section is reported.
        if (atCut is null || atCut.Count <= 0 || now is null || now.Count <= 0)
            return Array.Empty<string>();
        var current = now
            .GroupBy(a => a.SectionName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        return atCut
            .Where(anchor => current.TryGetValue(anchor.SectionName, out var latest)
                && Moved(anchor.ParentOutline, latest.ParentOutline, toleranceMetres))
            .Select(anchor => anchor.SectionName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Any corner moved further than the tolerance; an outline that cannot be compared counts as not moved.</summary>
    private static bool Moved(double[]? before, double[]? after, double tolerance)
    {
        // A missing or short outline gives false, so a failed measurement never shows up as drift.
        if (before is null || before.Length < 4 || after is null || after.Length < 4)
            return false;
        // Compared corner by corner with a strict inequality, so a shift of exactly the tolerance
        // does not count.
        return Enumerable.Range(0, 4).Any(index => Math.Abs(before[index] - after[index]) > tolerance);
    }

    /// <summary>A section on a parent, at the moment its cut line was written.</summary>
    /// <param name="SectionName">The section's SolidWorks name, which anchors are matched by.</param>
    /// <param name="ParentName">The parent's sheet name.</param>
    /// <param name="ParentOutline">The parent's sheet bounding box {x0, y0, x1, y1}, or null when it could not be measured.</param>
    public sealed record Anchor(string SectionName, string ParentName, double[]? ParentOutline);
}
