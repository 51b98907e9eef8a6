using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Reads the learned sheet-layout rules back out of a <see cref="CompanyDrawingStandard"/>.
/// </summary>
public static class LearnedSheetPolicy
{
    /// <summary>
    /// The layout rule that applies to a part family, falling back to the company-wide rule when that
    /// family was never learned.
    /// </summary>
    public static LayoutPolicy? LayoutFor(CompanyDrawingStandard? standard, string partType)
    {
        if (standard == null) return null;

        // A family rule with no layout falls back to the company-wide layout rather than returning
        // null, so a partial family rule never hides the common sheet size.
        return standard.PartTypeRules.TryGetValue(partType, out var rule) && rule.Layout != null
            ? rule.Layout
            : standard.Common.LayoutPolicy;
    }

    /// <summary>
    /// The sheet size the learned standard prescribes for <paramref name="partType"/>, or <c>null</c>
    /// when nothing prescribed applies — nothing was learned, the value is not one the app models, or the
    /// references only allow it. Null defers to the generator's learned default, which in turn holds every
    /// size the references allow rather than inventing one.
    /// </summary>
    public static string? PrescribedSheetSize(CompanyDrawingStandard? standard, string partType)
    {
        var layout = LayoutFor(standard, partType);
        // Sizes the references merely allow return null here; only a prescriptive variability
        // fixes the sheet.
        if (layout == null || !LearnedVariability.IsPrescriptive(layout.Variability)) return null;
        // An unrecognised size token is ignored rather than passed on, so the geometry lookup
        // never sees a size it cannot resolve.
        if (!SheetGeometry.IsKnownToken(layout.SheetSizeClass)) return null;

        return PaperOf(layout);
    }

    /// <summary>
    /// The prescribed sheet as the reader designates it — <c>"E2-L"</c>, "E2 LANDSCAPE" — rather than the
    /// token the size lookup runs on. A reader comparing a title block against the learned standard reports
    /// what it found in the reader's own words; an invented rendition of the sheet size is reported as the
    /// company's.
    /// </summary>
    public static string? PaperOf(LayoutPolicy? layout)
    {
        // The orientation is folded into the designation, so the same size class in landscape and
        // portrait yields two different strings.
        return layout == null ? null : SheetGeometry.Oriented(layout.SheetSizeClass, layout.Orientation);
    }
}
