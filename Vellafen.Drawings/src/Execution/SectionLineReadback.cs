using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>Reads back the section cut lines SolidWorks draws on a section's parent — the measurement that tells the agent what its coordinates produced, instead of trusting the request.</summary>
internal static class SectionLineReadback
{
    /// <summary>
    /// The blob opens with two header values, so the first cut's segment count sits at index 2.
    /// </summary>
    private const int HeaderLength = 2;
    /// <summary>
    /// Each segment row is seven values: one leading value, then two 3-D points; Ends starts one
    /// past the row start to skip that leading value.
    /// </summary>
    private const int SegmentLength = 7;
    /// <summary>
    /// Each arrow row is nine values, and its two points are read from the row start.
    /// </summary>
    private const int ArrowLength = 9;
    private const int ArrowCount = 2;
    private const int PointLength = 3;
    private const int LabelCount = 2;
    private const int TextHeightLength = 1;
    /// <summary>
    /// Label width is estimated as one text height per glyph, so a label "A" at height 0.005 gives
    /// a box 0.005 wide.
    /// </summary>
    private const double SectionLetterWidthPerHeight = 1d;

    internal static List<CutLine> ReadLines(IView view)
    {
        // GetSectionLineCount2 sizes the loop below; zero or a negative count yields an empty list
        // without touching the other reads.
        int count = view.GetSectionLineCount2(out int _);
        if (count <= 0)
            return new List<CutLine>();
        string[]? labels = null;
        // Each fetch fails on its own, so a missing label list or position still lets the cut
        // geometry decode.
        try { labels = view.GetSectionLineStrings() as string[]; } catch { }
        double[]? info = null;
        try { info = view.GetSectionLineInfo2() as double[]; } catch { }
        double[]? position = null;
        try { position = view.Position as double[]; } catch { }
        double scale = 1.0;
        // If the scale read throws, 1.0 is used, which leaves view coordinates unscaled.
        try { scale = ViewSketchSpace.SafeScale(view.ScaleDecimal); } catch { }
        return Decode(count, info, labels, position, scale);
    }

    /// <summary>The decode itself; <see cref="ReadLines"/> only fetches, so everything below is testable on a recorded blob.</summary>
    /// <param name="count">How many cut lines the view reports (the result of GetSectionLineCount2).</param>
    /// <param name="info">The raw GetSectionLineInfo2 blob, or null.</param>
    /// <param name="labels">Label strings, one per cut line, or null when none could be fetched.</param>
    /// <param name="position">The view's sheet position, or null.</param>
    /// <param name="scale">The view's sheet scale.</param>
    internal static List<CutLine> Decode(int count, double[]? info, string[]? labels, double[]? position, double scale)
    {
        var cuts = new List<CutLine>();
        // The cursor runs across every cut in sequence; each Read advances it past one cut's whole
        // record.
        var at = HeaderLength;
        for (int k = 0; k < count; ++k)
        {
            // Blank or missing labels become null, so a cut can still be returned with no label.
            string? label = labels != null && k < labels.Length && !string.IsNullOrWhiteSpace(labels[k])
                ? labels[k].Trim()
                : null;
            var cut = Read(info, ref at, label, position, scale);
            if (cut == null)
            {
                // Once one cut cannot be read, the rest of the blob is not trusted.
                cuts.Add(new CutLine(label, null, null));
                // Parking the cursor at int.MaxValue makes every later Read return null, so the
                // list still holds exactly count entries, the unreadable ones with null lines.
                at = int.MaxValue;
                continue;
            }
            cuts.Add(cut);
        }
        return cuts;
    }

    private static CutLine? Read(double[]? info, ref int at, string? label, double[]? position, double scale)
    {
        if (info == null || at >= info.Length)
            return null;
        var segmentCount = (int)Math.Round(info[at]);
        var segmentsAt = at + 1;
        // A non-positive count or segment rows that would run past the blob mark the cut as
        // unreadable, rather than reading out of range.
        if (segmentCount <= 0 || segmentsAt + segmentCount * SegmentLength > info.Length)
            return null;
        var segments = Enumerable.Range(0, segmentCount)
            .Select(index => Ends(info, segmentsAt + index * SegmentLength + 1))
            .ToList();
        var arrowsAt = segmentsAt + segmentCount * SegmentLength;
        // Layout after the segments: two arrow rows, then two label points of three values each,
        // then one text height.
        var labelsAt = arrowsAt + ArrowCount * ArrowLength;
        var heightAt = labelsAt + LabelCount * PointLength;
        var cut = new CutLine(label, FromViewSpace(segments[0], position, scale), segments[0])
        {
            Segments = segments.Select(raw => FromViewSpace(raw, position, scale)).ToList(),
        };
        // The cursor moves past this cut's full record even when the tail is truncated, so the
        // next cut starts in the right place.
        at = heightAt + TextHeightLength;
        // A blob that stops before the text height still yields the segments, with no arrows or
        // label boxes.
        if (at > info.Length)
            return cut;
        // An arrow row counts only when its ends differ.
        var arrows = Enumerable.Range(0, ArrowCount)
            .Select(index => Ends(info, arrowsAt + index * ArrowLength))
            .Where(arrow => Math.Abs(arrow[2] - arrow[0]) + Math.Abs(arrow[3] - arrow[1]) > 0)
            .ToList();
        var height = info[heightAt];
        // With no positive text height no label box can be sized, so only the arrows are attached.
        if (height <= 0)
            return cut with { Arrows = arrows };
        // GlyphCount is floored at 1 so a null or empty label still gets a box one glyph wide.
        var width = Math.Max(1, DimensionTextMetrics.GlyphCount(label)) * height * SectionLetterWidthPerHeight;
        var boxes = Enumerable.Range(0, LabelCount)
            .Select(index => labelsAt + index * PointLength)
            .Select(upperLeft => new[] { info[upperLeft], info[upperLeft + 1] - height, info[upperLeft] + width, info[upperLeft + 1] })
            .ToList();
        return cut with { Arrows = arrows, LabelBoxes = boxes };
    }

    /// <summary>The two 3-D points starting at <paramref name="start"/>, as [x0, y0, x1, y1].</summary>
    private static double[] Ends(double[] info, int start) =>
        new[] { info[start], info[start + 1], info[start + 3], info[start + 3 + 1] };

    private static double[] FromViewSpace(double[] raw, double[]? position, double scale)
    {
        var (x0, y0) = ViewSketchSpace.ViewToSheet(raw[0], raw[1], position, scale);
        var (x1, y1) = ViewSketchSpace.ViewToSheet(raw[2], raw[3], position, scale);
        return new[] { x0, y0, x1, y1 };
    }

    /// <summary>Every segment of every SolidWorks cut line on a view, as display lines.</summary>
    public static List<DisplayLine> OnTheSheet(IView view) =>
        ComRead.Attempt("IView.GetSectionLineInfo2",
            () => ReadLines(view).SelectMany(cut => cut.Segments).Select(DisplayLine.OfEnds).OfType<DisplayLine>().ToList())
            .ValueOr(new List<DisplayLine>());

    /// <summary>The outer cut line, in sheet coordinates, for the given section letter; null when the view has no such cut.</summary>
    public static double[]? FindLine(IView owner, string letter)
    {
        // Both sides go through the same normalisation, so spelling differences in the letter do
        // not prevent a match.
        var wanted = LayoutIssueDetector.NormalizeSectionLabel(letter);
        if (wanted == null)
            return null;
        try
        {
            foreach (var cut in ReadLines(owner))
                if (LayoutIssueDetector.NormalizeSectionLabel(cut.Label) == wanted)
                    return cut.Line;
        }
        catch { }
        return null;
    }

    /// <summary>One cut on the parent. <see cref="Line"/> is its first segment in sheet coordinates and <see cref="RawLine"/> the same segment as the blob reports it. <see cref="Segments"/> is every segment of the cut in sheet coordinates; <see cref="Arrows"/> and <see cref="LabelBoxes"/> are read from the blob as it reports them.</summary>
    public sealed record CutLine(string? Label, double[]? Line, double[]? RawLine)
    {
        public IReadOnlyList<double[]> Segments { get; init; } = Array.Empty<double[]>();

        public IReadOnlyList<double[]> Arrows { get; init; } = Array.Empty<double[]>();

        public IReadOnlyList<double[]> LabelBoxes { get; init; } = Array.Empty<double[]>();
    }
}
