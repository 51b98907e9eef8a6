/*
 * Turns loosely written plan inputs into fixed values: drafting standard, projection, units,
 * drawing type, QA checks, reference coverage and keep-out zones. Standard and units fall back to
 * ASME and mm. Projection follows explicit first or third wording before it is derived from the
 * standard. FilterQaChecks builds the QA list, and WithoutDroppedArtefacts can then trim it when a
 * sheet loses its list or balloons.
 */
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

internal static class PlanMetaBuilder
{
    private const string DefaultDraftingStandard = "ASME";
    /// <summary>
    /// ResolveProjection tests membership in this set (case-insensitive) to decide the flag it
    /// passes to DrawingProjections.Of.
    /// </summary>
    private static readonly HashSet<string> FirstAngleStandards = new(StringComparer.OrdinalIgnoreCase) { "GB", "ISO", "DIN", "JIS" };
    /// <summary>
    /// FilterQaChecks puts these checks ahead of the caller's rules, and its filters can then
    /// remove them.
    /// </summary>
    private static readonly string[] BaselineQaChecks = { "HasTitleBlock", "HasOverallDimensions", "ViewCountInRange", "HasSectionView", "HasFlatPattern" };

    /// <summary>
    /// Changes the list it is given and returns that same list.
    /// </summary>
    public static List<string> WithoutDroppedArtefacts(List<string> checks, bool dropsBom, bool dropsBalloons)
    {
        if (checks is null)
        {
            throw new ArgumentNullException(nameof(checks));
        }

        // A drawing on which the list did NOT fit has none, and requiring one of it would hold
        // every drawing that cannot carry one from the sheet forever.
        if (dropsBom)
        {
            // RemoveAll takes out every case-insensitive copy, not just the first.
            checks.RemoveAll(check => string.Equals(check, "HasBom", StringComparison.OrdinalIgnoreCase));
        }

        // Balloons are the numbers that refer to the list, so the two stand or fall together:
        // one off the drawing with the other still required would be the same permanent hold.
        if (dropsBom || dropsBalloons)
        {
            checks.RemoveAll(check => string.Equals(check, "HasBalloons", StringComparison.OrdinalIgnoreCase));
        }

        return checks;
    }

    /// <summary>
    /// A null or unknown part type becomes machined_part.
    /// </summary>
    public static string DrawingTypeOf(string? partType) => partType switch
    {
        "sheet_metal" => "sheet_metal_part",
        "weldment" => "weldment_part",
        "assembly" => "assembly",
        _ => "machined_part",
    };

    public static string NormalizeStandard(string? value) => StatedStandard(value) ?? DefaultDraftingStandard;

    // Only a standard the value actually names; a value that names none gives null, and
    // NormalizeStandard falls back to ASME.
    public static string? StatedStandard(string? value)
    {
        // The order of the tests decides mixed text. ASME or ANSI is checked first, so "ISO and
        // ASME" gives ASME. GB comes before ISO, so " gb/t 4458 " becomes "GB/T 4458" and matches
        // the "GB/" prefix. DIN and JIS need word boundaries, so "DINX" matches neither.
        var normalized = (value ?? "").Trim().ToUpperInvariant();
        if (Regex.IsMatch(normalized, @"\b(ASME|ANSI)\b") || normalized.Contains("Y14.5"))
        {
            return DefaultDraftingStandard;
        }

        if (normalized == "GB" || normalized.StartsWith("GB/") || normalized.StartsWith("GB ") || normalized.StartsWith("GBT")
            || normalized.Contains("国标") || Regex.IsMatch(normalized, @"\b(GUOBIAO|CHINA|CHINESE)\b"))
        {
            return "GB";
        }

        if (normalized.Contains("ISO"))
        {
            return "ISO";
        }

        if (Regex.IsMatch(normalized, @"\bDIN\b"))
        {
            return "DIN";
        }

        if (Regex.IsMatch(normalized, @"\bJIS\b"))
        {
            return "JIS";
        }

        return null;
    }

    public static string ResolveProjection(string? projectionValue, string? normalizedStandard)
    {
        var explicitValue = (projectionValue ?? "").Trim().ToLowerInvariant();
        // "first" is checked before "third", so text that contains both gives first_angle.
        if (explicitValue.Contains("first"))
        {
            return "first_angle";
        }

        if (explicitValue.Contains("third"))
        {
            return "third_angle";
        }

        // A null standard becomes "", which is not in the set.
        return DrawingProjections.Of(FirstAngleStandards.Contains(normalizedStandard ?? ""));
    }

    public static string NormalizeUnits(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        // "Inch", "inches" and "in" give in. Everything else gives mm, including empty text, "cm"
        // and "millimetre".
        return normalized.StartsWith("in") || normalized.Contains("inch") ? "in" : "mm";
    }

    // The first non-blank source wins: an explicit unit is never overruled by another field.
    public static string ResolveUnits(string? standardValue, string? modelLinearUnit)
    {
        // Text that is only whitespace counts as blank and falls through to the model's unit.
        if (!string.IsNullOrWhiteSpace(standardValue))
        {
            return NormalizeUnits(standardValue);
        }

        if (!string.IsNullOrWhiteSpace(modelLinearUnit))
        {
            return NormalizeUnits(modelLinearUnit);
        }

        return "mm";
    }

    public static List<string> FilterQaChecks(List<string> qaRules, bool requiresSectionView, bool requiresFlatPattern, bool isAssembly = false)
    {
        static bool Matches(string item, string check) => string.Equals(item, check, StringComparison.OrdinalIgnoreCase);

        // HasBom and HasBalloons are filtered out for a non-assembly even when qaRules ask for
        // them. Distinct keeps the first spelling of each check, ignoring case.
        var checks = BaselineQaChecks
            .Concat(qaRules ?? [])
            .Where(check => !Matches(check, "HasFlatPattern") || requiresFlatPattern)
            .Where(check => !Matches(check, "HasSectionView") || requiresSectionView)
            .Where(check => !Matches(check, "HasBom") || isAssembly)
            .Where(check => !Matches(check, "HasBalloons") || isAssembly)
            // An assembly drawing is checked by its list and balloons instead of overall dimensions.
            .Where(check => !isAssembly || !Matches(check, "HasOverallDimensions"))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An assembly's list always ends up holding both HasBom and HasBalloons; each is appended
        // only when missing.
        if (isAssembly)
        {
            if (!checks.Contains("HasBom", StringComparer.OrdinalIgnoreCase))
            {
                checks.Add("HasBom");
            }

            if (!checks.Contains("HasBalloons", StringComparer.OrdinalIgnoreCase))
            {
                checks.Add("HasBalloons");
            }
        }

        return checks;
    }

    public static StandardCoverage BuildCoverage(CompanyDrawingStandard standard) =>
        new()
        {
            TotalReferenceCount = standard.CreatedFromReferenceCount > 0 ? standard.CreatedFromReferenceCount : standard.SourcePatterns.Count,
            ReferenceCountByPartType = standard.SourcePatterns
                .GroupBy(pattern => DrawingPartTypes.Normalize(pattern.PartType), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase),
        };

    public static List<KeepOutZone>? BuildKeepOutZones(LayoutPolicy? layout)
    {
        var zones = new List<KeepOutZone>();
        if (layout?.TitleBlock?.NormalizedBbox is { Length: >= 4 } titleBlock)
        {
            zones.Add(new KeepOutZone
            {
                Kind = "title_block",
                NormalizedBbox = titleBlock,
                Source = "learned_title_block_cluster",
            });
        }

        // Returns null rather than an empty list when no learned title block box has at least four
        // values.
        return zones.Count > 0 ? zones : null;
    }
}
