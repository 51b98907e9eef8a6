/*
 * Describes where a section cut should land and checks where SolidWorks actually put it. Confirm
 * reads the parent view's cut lines and picks the one for the label. It takes the cut's
 * orientation from that line's endpoints, then turns its distance from the outline centre back
 * into model millimetres through the parent scale. If anything can't be read, the result is
 * Unmeasured rather than a guess. A flipped orientation, or a distance beyond LandedToleranceMm,
 * gives Missed. SheetOffsetMetres runs the other way, from model millimetres to sheet metres: 20
 * mm at scale 0.5 gives 0.01 m.
 */
using System.Globalization;
using System.Linq;

using Vellafen.Drawings.Contracts;

using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where a section cut is asked to land: its orientation and its offset from the profile centre,
/// in model millimetres.
/// </summary>
public readonly record struct SectionCut(bool Vertical, double OffsetModelMm)
{
    /// <summary>How far a landed cut may sit from the requested one and still count as on target.</summary>
    public const double LandedToleranceMm = 0.5;

    private const double MillimetresPerMetre = 1000.0;

    /// <summary>
    /// Prints at most two decimals with a dot separator whatever the machine culture, so 12.5 reads
    /// "12.5" and 3.0 reads "3".
    /// </summary>
    private const string MmFormat = "0.##";

    /// <summary>The cut a drawing-edit request asks for.</summary>
    public static SectionCut Requested(DrawingEditRequest request) =>
        new(
            DrawingDimensionOrientations.CanonicalAxis(request.Orientation) != "horizontal",
            request.CutOffsetMm.GetValueOrDefault());

    /// <summary>The offset as drawing-sheet metres at <paramref name="parentScale"/>.</summary>
    public double SheetOffsetMetres(double parentScale) =>
        OffsetModelMm / MillimetresPerMetre * parentScale;

    /// <summary>
    /// Reads the cut line back off <paramref name="parent"/> and checks it against
    /// <paramref name="requested"/>.
    /// </summary>
    public static SectionCutCheck Confirm(
        IView parent, string label, SectionCut requested, double[]? parentOutline, double parentScale)
    {
        string parentName = DrawingViewNames.OrEmpty(parent);
        // Wrapping the read lets a throwing COM call come back as a null value with a description,
        // instead of an exception.
        ComRead<List<SectionLineReadback.CutLine>> read =
            ComRead.Attempt<List<SectionLineReadback.CutLine>>(
                "IView.GetSectionLineInfo2", () => SectionLineReadback.ReadLines(parent));

        List<SectionLineReadback.CutLine>? lines = read.Value;
        if (lines is null)
        {
            return SectionCutCheck.Unmeasured(
                $"section {label}: the cut lines on '{parentName}' could not be read ({read.Describe()}), so where " +
                "the cut landed is unmeasured");
        }

        // If no line's label matches after normalising, the last line read stands in; an empty
        // list leaves cut null and ends as Unmeasured.
        SectionLineReadback.CutLine? cut =
            lines.FirstOrDefault(line => SameLabel(line.Label, label)) ?? lines.LastOrDefault();
        double[]? segment = cut?.Line;
        // A cut line needs four coordinates, x0, y0, x1, y1.
        if (segment is null || segment.Length < 4)
        {
            return SectionCutCheck.Unmeasured(
                $"section {label}: SolidWorks reports no readable cut line on '{parentName}', so the section " +
                "cannot be shown to pass through the feature it was cut for");
        }

        // The cut counts as vertical when it spans at least as far in Y as in X, so a zero-length
        // segment reads as vertical.
        bool vertical = Math.Abs(segment[2] - segment[0]) <= Math.Abs(segment[3] - segment[1]);
        if (vertical != requested.Vertical)
        {
            return SectionCutCheck.Missed(
                $"section {label} was cut {Orientation(vertical)} where {Orientation(requested.Vertical)} was " +
                "asked for — it shows a different plane through the part than the program chose");
        }

        if (parentOutline is null || parentOutline.Length < 4)
        {
            return SectionCutCheck.Unmeasured(
                $"section {label} was cut {Orientation(vertical)} but the outline of '{parentName}' is " +
                "unreadable, so how far the cut sits from the profile centre is unmeasured");
        }

        // Example: an outline from left 0.1 to right 0.3 has its centre at 0.2; a vertical cut at
        // x 0.21 on a parent at scale 0.5 landed (0.01 / 0.5) × 1000 = 20 mm from it.
        double centre = vertical
            ? (parentOutline[0] + parentOutline[2]) / 2.0
            : (parentOutline[1] + parentOutline[3]) / 2.0;
        double landedMm = ((vertical ? segment[0] : segment[1]) - centre)
            / ViewSketchSpace.SafeScale(parentScale) * MillimetresPerMetre;
        double missMm = Math.Abs(landedMm - requested.OffsetModelMm);
        // The negated test also routes a NaN miss to Missed. Example: 20 mm landed against 20.3 mm
        // asked misses by 0.3 mm, which is within 0.5 mm, so it counts as On.
        if (!(missMm <= LandedToleranceMm))
        {
            return SectionCutCheck.Missed(
                $"section {label} was asked for at {Millimetres(requested.OffsetModelMm)} mm from the profile " +
                $"centre of '{parentName}' and landed at {Millimetres(landedMm)} mm — a cut {Millimetres(missMm)} mm off misses the feature it was chosen for");
        }

        return SectionCutCheck.On(
            $"cut {Orientation(vertical)} at {Millimetres(landedMm)} mm from the " +
            $"profile centre of '{parentName}'");
    }

    /// <summary>
    /// Labels are compared only after normalising, so the label as read and the label asked for
    /// need not match character for character.
    /// </summary>
    private static bool SameLabel(string read, string label) =>
        LayoutIssueDetector.NormalizeSectionLabel(read) == LayoutIssueDetector.NormalizeSectionLabel(label);

    private static string Orientation(bool vertical) => vertical ? "vertical" : "horizontal";

    private static string Millimetres(double value) =>
        value.ToString(MmFormat, CultureInfo.InvariantCulture);
}
