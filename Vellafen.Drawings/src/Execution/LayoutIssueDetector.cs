namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads a drawing's layout for the issues a placement leaves behind: the section letters its
/// callouts wear and the border it must keep inside.
/// </summary>
public static partial class LayoutIssueDetector
{
    /// <summary>
    /// The section letter a label or view name carries, upper-cased ("SECTION a-a" and "A" both
    /// read as "A"); null for a blank label. A label that wears no X-X letter is compared as its
    /// trimmed, upper-cased text.
    /// </summary>
    public static string? NormalizeSectionLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        return SectionLabelSequence.ParseLetter(label) ?? label!.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The border placements must stay inside: the resolved drawable area, or null when the area
    /// came from no authored truth (a caller fallback) and so cannot be seated against.
    /// </summary>
    public static SheetFormatCatalog.Zone? BorderOf(DrawableAreaResolver.Result resolved) =>
        resolved.HasBorderTruth ? resolved.DrawableArea : null;
}
