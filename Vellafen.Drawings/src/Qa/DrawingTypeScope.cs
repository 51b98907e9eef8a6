using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Which checks a drawing's type answers to. A part drawing is judged on the part it shows
/// (dimensions, holes, sections, material); an assembly drawing names its parts through the bill of
/// materials and its balloons instead. A check outside the drawing's type drops out as not applicable,
/// so it neither passes nor fails the sheet.
/// </summary>
public static class DrawingTypeScope
{
    /// <summary>Checks that judge a single part's content: an assembly drawing does not answer to them.</summary>
    private static readonly HashSet<string> PartOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "HasSectionView", "HasFlatPattern", "SheetMetalMustHaveFlatPattern", "HasOverallDimensions",
        "NotUnderDimensioned", "MustHaveMaterial", "HasFeatureCallouts", "MachinedInternalMustHaveSection",
        StandardCheckIds.HoleCallouts, StandardCheckIds.BendNotes, StandardCheckIds.MaterialRequired,
        "dims.present", "dims.envelope", "dims.every_view", "titleblock.material", "views.section_when_internal",
        "views.feature_legibility", "annot.center_geometry",
    };

    /// <summary>Checks of the bill of materials and its balloons: only an assembly drawing answers to them.</summary>
    private static readonly HashSet<string> AssemblyOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "HasBom", "HasBalloons",
    };

    /// <summary>
    /// True unless the model is an assembly: a part (machined, sheet metal, weldment) carries the
    /// content a part drawing dimensions. No model reads as a part.
    /// </summary>
    public static bool CarriesPartDrawingContent(ModelContextSummary? model) =>
        model is null || !string.Equals(model.DocType, DrawingPartTypes.Assembly, StringComparison.OrdinalIgnoreCase);

    /// <summary>The checks of the report outside the drawing's type become not applicable.</summary>
    public static void Apply(DrawingQaReport report, string? partType)
    {
        var outside = OutsideOf(partType);
        for (var i = 0; i < report.Results.Count; i++)
        {
            var result = report.Results[i];
            if (outside.Contains(result.CheckId))
                report.Results[i] = new DrawingQaResult { CheckId = result.CheckId, Status = QaStatus.NotApplicable, Detail = NotApplicable(partType) };
        }
    }

    /// <summary>The checks of the rubric outside the drawing's type are skipped.</summary>
    public static void Apply(DrawingQualityReport report, string? partType)
    {
        var outside = OutsideOf(partType);
        for (var i = 0; i < report.Checks.Count; i++)
        {
            var check = report.Checks[i];
            if (outside.Contains(check.Id))
                report.Checks[i] = check with { Outcome = QualityOutcome.Skipped, Evidence = NotApplicable(partType) };
        }
    }

    private static HashSet<string> OutsideOf(string? partType) =>
        AssemblyDrawingPolicy.Applies(DrawingPartTypes.Normalize(partType)) ? PartOnly : AssemblyOnly;

    private static string NotApplicable(string? partType) =>
        AssemblyDrawingPolicy.Applies(DrawingPartTypes.Normalize(partType))
            ? "not applicable: " + AssemblyDrawingPolicy.BalloonsOnlyReason
            : $"not applicable to a {DrawingPartTypes.Normalize(partType).Replace('_', ' ')} drawing";
}
