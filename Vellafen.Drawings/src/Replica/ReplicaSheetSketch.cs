/*
 * Redraws the reference sheet's own sketch lines on the replica sheet's own view as a single
 * replica element, and names every segment it cannot draw. Elements and Undrawable both sort
 * segments through Drawable, so each segment is either drawn or listed, never both. Elements
 * yields nothing when no segment is drawable. Otherwise Draw places each line in order, checks its
 * ends and layer, and logs either a miss or an outcome carrying the problems found.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

internal static class ReplicaSheetSketch
{
    private const string Phase = "sheet";
    private const string Lines = "own sketch lines";
    /// <summary>
    /// The element's budget is 1 plus one per full 50 lines: 120 lines give 1 + 120 / 50 = 3.
    /// </summary>
    private const int LinesPerBudget = 50;
    private const int OneBased = 1;
    private const string AnySegment = "sketch segment";
    /// <summary>
    /// Index of the second endpoint's x in the six-value line. Ends takes values 0, 1, 3 and 4, so
    /// the two z values (2 and 5) are not compared.
    /// </summary>
    private const int EndAt = 3;
    private const double EndTolerance = 0.0001;

    /// <summary>
    /// Kinds not listed here, and a null kind, are named with AnySegment.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Nouns = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["swSketchLINE"] = "line",
        ["swSketchARC"] = "arc",
        ["swSketchELLIPSE"] = "ellipse",
        ["swSketchSPLINE"] = "spline",
        ["swSketchTEXT"] = "sketch text",
        ["swSketchPARABOLA"] = "parabola",
    };

    public static IEnumerable<ReplicaElement> Elements(DdmSheet sheet)
    {
        var lines = (sheet.SketchSegments ?? []).Select(Drawable).OfType<SheetLine>().ToList();
        if (lines.Count is 0)
        {
            yield break;
        }

        var element = ReplicaSheet.ElementOf(sheet, Lines);
        yield return new ReplicaElement(Phase, element, context => Draw(context, element, lines),
            1 + (lines.Count / LinesPerBudget));
    }

    /// <summary>
    /// The ordinal counts every segment from 1, drawable or not, so a name points to its place in
    /// the reference's list: an arc third in the list reads "arc 3 of the own sketch of '…'".
    /// </summary>
    public static IEnumerable<PrintedElement> Undrawable(DdmSheet sheet) =>
        (sheet.SketchSegments ?? [])
        .Select((segment, ordinal) => (segment, ordinal: ordinal + OneBased))
        .Where(read => Drawable(read.segment) is null)
        .Select(read => $"{Noun(read.segment)} {read.ordinal} of the own sketch of '{sheet.Id}'")
        .Select(name => PrintedElement.Of(name));

    /// <summary>
    /// Only a line kind whose LineM holds at least six values is drawable; every other segment
    /// returns null.
    /// </summary>
    private static SheetLine? Drawable(DdmSketchSegment segment)
    {
        const string Line = "swSketchLINE";

        // the reference's own whole-line form (endpoint 1, endpoint 2), which a CreateLine draws back as it was read
        return string.Equals(segment.Kind, Line, StringComparison.Ordinal) && segment.LineM is { Length: >= 6 } at
            ? new SheetLine(at, segment.Construction, segment.Layer)
            : null;
    }

    private static string Noun(DdmSketchSegment segment) =>
        segment.Kind is { } kind && Nouns.TryGetValue(kind, out var noun) ? noun : AnySegment;

    private static void Draw(ReplicaContext context, string element, IReadOnlyList<SheetLine> lines)
    {
        using var press = ReplicaAnnotations.OnTheSheet(context);
        if (context.Drawing.GetFirstView() is not IView sheet)
        {
            context.Log.Missed(Phase, element,
                "the sheet's own view could not be read, so its sketch holds none of the reference's lines");
            return;
        }

        ReplicaViewSketch.Know(context, sheet);
        var drawn = lines.Select((line, index) => Place(context, sheet, line, index + OneBased)).ToList();
        var shown = ReplicaLog.Shown(drawn.Select(line => line.Problem).OfType<string>().ToList(), "lines");
        // A line that was drawn but has problems still counts as placed. The element is a miss
        // only when every line drew nothing, and then the problems become the miss text.
        if (drawn.All(line => !line.Placed))
        {
            context.Log.Missed(Phase, element, string.Join("; ", shown));
            return;
        }

        context.Log.Outcome(Phase, element,
            $"{lines.Count} line(s) in the sheet's own sketch where the reference has them", shown);
    }

    private static Drawn Place(ReplicaContext context, IView sheet, SheetLine line, int ordinal)
    {
        if (ReplicaViewSketch.Line(context, sheet, line.At, line.Construction) is not { } drawn)
        {
            // Placed is false only here. Any drawn line returns true, with a problem text or null.
            return new Drawn(false, $"line {ordinal}: CreateLine drew nothing");
        }

        // ended where the reference's are, and on the reference's layer
        var problems = new string?[]
        {
            drawn.Apart(line.At),
            drawn.Layered(line.Layer),
        };
        var problem = problems.OfType<string>().ToList();
        return new Drawn(true, problem.Count is 0 ? null : $"line {ordinal}: {string.Join(", ", problem)}");
    }

    // how far a drawn line's ends are from the reference's, when its ends read back and outside tolerance
    private static string? Apart(this ISketchSegment segment, double[] wanted)
    {
        if (SketchGeometry.LineInModel(segment) is not { Length: >= 6 } drawn)
        {
            return "its ends could not be read back";
        }

        // The test is written as !(apart <= EndTolerance) so that a NaN distance also fails and is
        // reported.
        return SheetLines.Apart(Ends(drawn), Ends(wanted)) is var apart && !(apart <= EndTolerance)
            ? $"it reads back {ReplicaAnnotations.Millimetres(apart)} mm from the reference's"
            : null;
    }

    private static DisplayLine Ends(double[] line) => new(line[0], line[1], line[EndAt], line[EndAt + OneBased]);

    // on the reference's own layer, when the reference named one
    private static string? Layered(this ISketchSegment segment, string? layer)
    {
        // A null or blank layer means the reference named none, so the layer is not checked.
        if (Supplied.Text(layer) is not { } wanted)
        {
            return null;
        }

        // The result of the write is discarded. The read-back comparison alone decides, so a write
        // that fails or is ignored surfaces as the layer problem.
        _ = ComRead.Attempt("ISketchSegment.Layer", () => { segment.Layer = wanted; return true; });
        var read = ComRead.Attempt("ISketchSegment.Layer", () => segment.Layer).Value;
        return string.Equals(read, wanted, StringComparison.Ordinal) ? null : $"it stays on layer '{read}' where the reference's is on '{wanted}'";
    }

    private sealed record SheetLine(double[] At, bool? Construction, string? Layer);

    private sealed record Drawn(bool Placed, string? Problem);
}
