using System;
using System.Linq;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a flat-pattern view was seen to draw, read once: whether its configuration is the part's flat
/// one, the size it draws at model scale, and the blank the part says it unfolds to.
/// </summary>
/// <param name="ConfigurationIsFlat">The view's configuration is the flat pattern; null where unread.</param>
/// <param name="DrawnMm">The view's outline at model size, millimetres, larger side first; null where unread.</param>
/// <param name="BlankMm">The part's blank, millimetres, larger side first; null where the part gave none.</param>
internal sealed record FlatPatternSight(bool? ConfigurationIsFlat, double[]? DrawnMm, double[]? BlankMm)
{
    /// <summary>Reads the view and the part's blank.</summary>
    public static FlatPatternSight Of(IDrawingDoc drawing, IView flat, PartFlatPattern part)
    {
        double[]? drawn = null;
        if (ViewRegions.Outline(flat).Value is { Length: >= 4 } outline)
        {
            double scale = ViewRegions.Scale(flat);
            drawn = Larger(UnitConvert.MetersToMm(RectGeometry.Width(outline) / scale),
                           UnitConvert.MetersToMm(RectGeometry.Height(outline) / scale));
        }
        double[]? blank = part.Blank?.SizeMm is { Length: >= 2 } size ? Larger(size[0], size[1]) : null;
        return new FlatPatternSight(FlatConfigurations.ShownBy(flat), drawn, blank);
    }

    private static double[] Larger(double one, double other) => new[] { Math.Max(one, other), Math.Min(one, other) };
}

/// <summary>
/// Whether what a flat-pattern view draws proves it is the folded part rather than the blank. Pure logic.
/// </summary>
internal static class FlatPatternProof
{
    /// <summary>How far a drawn side may fall short of the blank's, as a share of the blank's side.</summary>
    public const double SideShare = 0.05;

    /// <summary>And in millimetres, whichever is larger: an outline carries its line weight.</summary>
    public const double SideMm = 1.0;

    /// <summary>
    /// Why the view draws the folded part: its configuration is not the flat one, or it draws smaller
    /// than the blank on some side (folding only ever shrinks what a view spans; an outline's margin
    /// only grows it). Null when nothing read says so — an unread fact proves nothing.
    /// </summary>
    public static string? ShowsTheFoldedPart(FlatPatternSight sight)
    {
        if (sight.ConfigurationIsFlat is false)
        {
            return "the view references a configuration that is not the part's flat pattern";
        }
        if (sight.DrawnMm is { } drawn && sight.BlankMm is { } blank
            && drawn.Zip(blank, (seen, wanted) => wanted - seen > Math.Max(SideMm, wanted * SideShare)).Any(off => off))
        {
            return $"the view spans {drawn[0]:0.#} x {drawn[1]:0.#} mm where the blank unfolds to " +
                   $"{blank[0]:0.#} x {blank[1]:0.#} mm";
        }
        return null;
    }
}
