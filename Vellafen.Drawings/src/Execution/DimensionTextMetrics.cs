using System;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// How big a dimension's text will be set, and where its box will sit around a point.
/// One estimate serves the placement phase, which must fit the text before SolidWorks
/// has typeset a single glyph, and the QA gate, which measures what typesetting later
/// made of it.
/// </summary>
public static class DimensionTextMetrics
{
    /// <summary>
    /// The width a dimension glyph occupies as a fraction of its height.
    /// </summary>
    public const double CharWidthFactor = 0.65;

    /// <summary>
    /// The factor between a glyph's height and the height of its text box.
    /// </summary>
    public const double HeightPadFactor = 1.5;

    /// <summary>
    /// How many glyphs a dimension text is taken to occupy at least.
    /// </summary>
    public const int MinGlyphs = 4;

    /// <summary>
    /// Any single character would do: each markup tag is replaced by one character so it counts as
    /// one glyph.
    /// </summary>
    private const string MarkupMarker = "\u0001";

    public static readonly double DefaultCharHeightMetres =
        FamilyTables.Default.Metres(FamilyClauses.DimensionTextHeightMm);

    /// <summary>
    /// The legibility floor for dimension text, in millimetres — the family policy
    /// table's <see cref="FamilyClauses.DimensionMinimumTextHeightMm"/>.
    /// </summary>
    public static readonly double MinLegibleCharHeightMm =
        FamilyTables.Default.Mm(FamilyClauses.DimensionMinimumTextHeightMm);

    /// <summary>
    /// Tags are a letter then letters, digits or hyphens inside angle brackets; a lone "&lt;" or
    /// "&lt;1&gt;" is counted character by character.
    /// </summary>
    private static readonly Regex MarkupToken = new(
        @"<[A-Za-z][A-Za-z0-9\-]*>", RegexOptions.Compiled);

    /// <summary>
    /// The legibility floor in millimetres, following the drawing's own dimension
    /// height when one is known.
    /// </summary>
    public static double FloorMm(double? followedMm)
        => TextFloors.Following(MinLegibleCharHeightMm, followedMm);

    /// <summary>
    /// The height the drawing itself sets its dimensions at, in millimetres: the plan's
    /// <c>DimensionFontHeightMm</c>, else the copied document style's dimension text
    /// format, else the standard's dimension font, else the drawn document's own
    /// dimension format.
    /// </summary>
    public static double? FollowedMm(DrawingPlan plan, CompanyDrawingStandard standard, DrawingDocumentModel drawn = null)
        => Supplied.Magnitude(plan?.AnnotationPolicy?.DimensionFontHeightMm)
           ?? Supplied.Magnitude(CopiedMm(plan?.CopiedDocumentStyle))
           ?? Supplied.Magnitude(standard?.Common?.Typography?.DimensionFont?.HeightMm)
           ?? Supplied.Magnitude(DrawnMm(drawn));

    /// <summary>
    /// The dimension text height of the drawn document model, in millimetres.
    /// </summary>
    private static double? DrawnMm(DrawingDocumentModel drawn)
        => drawn is not null && DdmChecker.DocumentDimensionTextHeightM(drawn) is { } metres
            ? UnitConvert.MetersToMm(metres)
            : null;

    /// <summary>
    /// A dimension's annotation text height copied from a document style, read from its
    /// <c>swDetailingDimensionTextFormat</c> text format.
    /// </summary>
    private static double? CopiedMm(DocumentStyle style)
        => style is not null
           && style.TextFormats.TryGetValue("swDetailingDimensionTextFormat", out var format)
            ? format.CharHeightMm
            : null;

    /// <summary>
    /// How many drawn glyphs <paramref name="text"/> occupies, each markup tag counted
    /// as a single glyph.
    /// </summary>
    public static int GlyphCount(string text)
        => string.IsNullOrEmpty(text)
            ? 0
            : MarkupToken.Replace(text, MarkupMarker).Length;

    /// <summary>
    /// The glyph height behind a measured box height: a box not read from display data
    /// carries the <see cref="HeightPadFactor"/> padding, which is taken off.
    /// </summary>
    public static double CharHeightFromBox(double boxHeight, string boxSource)
        => !string.Equals(boxSource, "display_data", StringComparison.Ordinal)
            ? boxHeight / HeightPadFactor
            : boxHeight;

    /// <summary>
    /// The width and height <paramref name="text"/> is estimated to span at
    /// <paramref name="charHeightMetres"/>, or at the default height when that is not
    /// positive.
    /// </summary>
    public static (double Width, double Height) Extent(double charHeightMetres, string text)
    {
        var height = charHeightMetres > 0.0 ? charHeightMetres : DefaultCharHeightMetres;
        // At least four glyphs are assumed, so short text still gets room: at 3.5 mm height, "12"
        // spans 4 × 3.5 × 0.65 = 9.1 mm wide and 5.25 mm tall.
        return (Math.Max(MinGlyphs, GlyphCount(text)) * height * CharWidthFactor, height * HeightPadFactor);
    }

    /// <summary>
    /// Returns min x, min y, max x, max y centred on the point; the centre must hold at least two
    /// coordinates.
    /// </summary>
    public static double[] BoxAround(double[] centre, double charHeightMetres, string text)
    {
        var (width, height) = Extent(charHeightMetres, text);
        return new[] { centre[0] - width / 2.0, centre[1] - height / 2.0, centre[0] + width / 2.0, centre[1] + height / 2.0 };
    }
}
