using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// One sketch segment in a sheet format, in metres — the seam between the live COM walk and the
/// tested ruling math alike.
/// </summary>
public sealed record FormatLine(double X1, double Y1, double X2, double Y2)
{
    /// <summary>Tolerance under which a segment counts as axis-aligned — format sketches are
    /// drawn on integer coordinates, so this only forgives a micrometre of construction drift.</summary>
    private const double AxisToleranceMetres = 1e-5;

    public double Left => Math.Min(X1, X2);
    public double Right => Math.Max(X1, X2);
    public double Bottom => Math.Min(Y1, Y2);
    public double Top => Math.Max(Y1, Y2);

    /// <summary>
    /// 1e-5 m is ten micrometres; a segment whose ends differ in Y by less than that is horizontal.
    /// </summary>
    public bool IsHorizontal => Math.Abs(Y1 - Y2) < AxisToleranceMetres;
    public bool IsVertical => Math.Abs(X1 - X2) < AxisToleranceMetres;
    /// <summary>
    /// Euclidean length; a 0.03 by 0.04 segment is 0.05 long.
    /// </summary>
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));

    /// <summary>The segment as the flat X1,Y1,X2,Y2 metre array <see cref="FormatRuling.Of"/> reads.</summary>
    public double[] Ends() => [X1, Y1, X2, Y2];

    public static FormatLine Horizontal(double y, double left, double right) => new(left, y, right, y);
    public static FormatLine Vertical(double x, double bottom, double top) => new(x, bottom, x, top);
}

/// <summary>
/// A format segment in metres together with the live segment behind it, so the geometry set and
/// its annotation source can never come from two different sketch reads.
/// </summary>
/// <param name="Line">The segment in metres.</param>
/// <param name="Segment">The live segment behind it — null only in fixture-built sets.</param>
public sealed record FormatSketchLine(FormatLine Line, ISketchSegment Segment);

/// <summary>
/// Every sketch line of a sheet's format, as SolidWorks stores it: metres.
/// </summary>
public static class FormatSketchLines
{
    /// <summary>Where the lines are from, so a reviewer reading an execution log knows whether a
    /// result is honest or missing its source.</summary>
    public const string Source = "ISheet.GetTemplateSketch";

    /// <summary>
    /// The lines off the drawing's active sketch — the sheet format sketch once it is open for
    /// editing. The reason is carried rather than swallowed, so a reviewer reading the execution
    /// log sees why there are no lines.
    /// </summary>
    public static Reading OfOpenTemplate(IModelDoc2 drawingModelDoc)
    {
        try
        {
            // Without an open format sketch this reads whatever sketch is active, or none; the
            // fault text says which step failed.
            if (drawingModelDoc.SketchManager is not ISketchManager manager || manager.ActiveSketch is not ISketch sketch)
                return Unreadable("the sheet format exposes no editable sketch");
            if (sketch.GetSketchSegments() is not object[] segments)
                return Unreadable("the sheet format sketch reports no segments");
            // The fault is null when the read succeeded, even if no line passed the filter.
            return new Reading(RulesAmong(segments), null!);
        }
        catch (Exception ex)
        {
            return Unreadable($"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Every non-construction sketch line of the sheet's format sketch, in metres.
    /// </summary>
    public static ComRead<List<double[]>> Read(ISheet sheet)
    {
        try
        {
            if (sheet.GetTemplateSketch() is not ISketch sketch)
                return ComRead<List<double[]>>.Unsupported(Source, "the sheet carries no sheet format sketch");
            // A sketch that reports no segments is measured as an empty list, not unsupported,
            // unlike the open-sketch read.
            return ComRead<List<double[]>>.Measured(RulesAmong(
                    sketch.GetSketchSegments() as object[] ?? Array.Empty<object>())
                .Select(rule => rule.Line.Ends()).ToList(),
                Source);
        }
        catch (Exception ex)
        {
            // Any COM failure becomes an unread result rather than escaping to the caller.
            return ComRead<List<double[]>>.Unread(Source, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The format's ruling off the drawing's current sheet; null where the current sheet could not
    /// be read.
    /// </summary>
    public static FormatRuling RulingOf(IDrawingDoc drawing, double sheetW, double sheetH)
    {
        var sheet = ComRead.Attempt("IDrawingDoc.GetCurrentSheet", () => drawing.GetCurrentSheet() as ISheet).Value;
        // The ruling is built from whatever the read holds, including an unsupported or unread
        // one.
        return sheet is null ? null : FormatRuling.Of(Read(sheet).Value, sheetW, sheetH);
    }

    /// <summary>
    /// The non-construction sketch lines between two sketch points, with the live segment carried
    /// alongside its geometry.
    /// </summary>
    private static IReadOnlyList<FormatSketchLine> RulesAmong(object[] segments) => segments
        .Select(RuleOf).OfType<FormatSketchLine>().ToList();

    private static FormatSketchLine RuleOf(object candidate)
    {
        // Arcs, points, construction lines and lines without both end points yield null, which the
        // caller drops with OfType.
        if (candidate is not ISketchLine line || candidate is not ISketchSegment segment
            || segment.ConstructionGeometry
            || line.GetStartPoint2() is not ISketchPoint a || line.GetEndPoint2() is not ISketchPoint b) return null!;
        // Sketch point coordinates are taken as metres with no conversion.
        return new(new FormatLine(a.X, a.Y, b.X, b.Y), segment);
    }

    private static Reading Unreadable(string fault) => new(Array.Empty<FormatSketchLine>(), fault);

    /// <summary>What an open format sketch yielded, with the fault when it decoded nothing.</summary>
    public sealed record Reading(IReadOnlyList<FormatSketchLine> Lines, string Fault);
}
