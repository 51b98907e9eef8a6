using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// The drafting family of a drawing, decided from what its DDMs say about it.
///
/// A verdict is a family only when a named source of evidence backs it, and the evidence
/// is written down with the verdict so the disagreement can be reported rather than an opinion.
/// </summary>
public sealed record StandardFamilyVerdict(string? Family, string Evidence);

/// <summary>
/// Decides a drawing's family from what its DDM reports.
///
/// The evidence is read in order of what names a rule, and a vote with no evidence of its own
/// abstains rather than counting as "unknown":
/// 1. the document's `drafting-standard` string names a family;
/// 2. the title block names a family's drafting standard;
/// 3. the document's units name one of the fully modelled families;
/// 4. the view scheme names a family — a property of the sheets, not of a standard —.
///
/// What 4 says is not what 1 says: `first angle` is a view scheme and 'ASME
/// Y14.5M - 1994' is a standard.
///</summary>
public static class StandardFamilyDetector
{
    /// <summary>
    /// The family most of the given drawings vote for, with the evidence behind it.
    /// Ties go to the family that sorts first.
    /// </summary>
    public static StandardFamilyVerdict From(IEnumerable<DrawingDocumentModel?> documents)
    {
        // A null sequence throws, while a null document within it only abstains.
        ArgumentNullException.ThrowIfNull(documents);
        // EVERY drawing votes.
        List<StandardFamilyVerdict> votes = documents.Select(Vote).Where(vote => vote.Family is not null).ToList();
        // Reached when every document abstains, including an empty sequence.
        if (votes.Count == 0)
        {
            return new(null, "no reference names a drafting standard, unit or projection");
        }
        // Grouping is ordinal, so family names differing only in case count as separate families;
        // ties in count go to the ordinally smallest key.
        IGrouping<string, StandardFamilyVerdict> majority = votes
            .GroupBy(vote => vote.Family!, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .First();
        string family = majority.Key;
        // Evidence strings repeated across voters appear once, so "3 of 4" may list fewer than
        // three reasons.
        string evidence = $"{majority.Count()} of {votes.Count} reference(s): {string.Join("; ", majority.Select(vote => vote.Evidence).Distinct(StringComparer.Ordinal))}";
        return new(family, evidence);
    }

    /// <summary>One drawing's vote and the evidence behind it. A file with nothing to say abstains.</summary>
    private static StandardFamilyVerdict Vote(DrawingDocumentModel? document)
    {
        if (document is null)
        {
            return new(null, "no document");
        }
        // The name is preferred over the raw value; when both are null the lookup receives null.
        var standard = document.Document.DraftingStandardName ?? document.Document.DraftingStandard;
        var fromStandard = StandardFamilies.OfDraftingStandard(standard);
        if (fromStandard is not null)
        {
            return new(fromStandard, $"the document's drafting standard is '{standard}'");
        }
        // A title block naming a standard that maps to no family falls through to units rather
        // than abstaining.
        var titleBlock = TitleBlockName(document);
        if (titleBlock is not null)
        {
            var fromTitleBlock = StandardFamilies.OfDraftingStandard(titleBlock);
            if (fromTitleBlock is not null)
            {
                return new(fromTitleBlock, $"the title block names '{titleBlock}'");
            }
        }
        var fromUnits = StandardFamilies.OfLinearUnit(document.Document.LinearUnit);
        if (fromUnits is not null)
        {
            return new(fromUnits, $"the document is dimensioned in {document.Document.LinearUnit}");
        }
        // Only sheets that state a projection count; the first one decides, even if later sheets
        // say otherwise.
        List<bool?> schemes = document.Sheets.Select(sheet => sheet.FirstAngle).Where(angle => angle.HasValue).ToList();
        if (schemes.Count == 0)
        {
            return new(null, "nothing in the document names a family");
        }
        // Safe to unwrap because the list holds only values with HasValue.
        var scheme = schemes[0]!.Value ? "first" : "third";
        var projection = StandardFamilies.OfProjection(scheme);
        if (projection is not null)
        {
            return new(projection, $"the sheets are drawn in {scheme}-angle projection");
        }
        return new(null, "nothing in the document names a family");
    }

    /// <summary>The recognised drafting-standard spelling a title block's text contains, if any.</summary>
    private static string? TitleBlockName(DrawingDocumentModel document)
    {
        foreach (var cell in document.TitleBlock.Cells)
        {
            // Matching is case-insensitive by upper-casing the cell; the names searched for are
            // already upper case.
            var text = (cell.Text ?? "").ToUpperInvariant();
            if (text.Length == 0)
            {
                continue;
            }
            // The first cell and then the first name in list order win, so a cell reading "ANSI
            // Y14.5" yields "ANSI".
            foreach (var name in TitleBlockNames)
            {
                if (text.Contains(name, StringComparison.Ordinal))
                {
                    return name;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Order matters: earlier names are found first within a cell.
    /// </summary>
    private static readonly string[] TitleBlockNames = ["ASME", "ANSI", "Y14.5", "ISO", "DIN", "JIS"];
}
