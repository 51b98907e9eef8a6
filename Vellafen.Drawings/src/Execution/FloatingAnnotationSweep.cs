using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The post-build guarantee for floating annotations: no authored span prints over empty
/// sheet while its view has room for it.
///
/// <para>A span is left where the builder put it when its printed box lies inside its view's
/// annotation band and it still reaches a feature it measures. Every other span is pulled into
/// the nearest free slot of that band, toward its nearest feature. Spans whose view has no free
/// slot are left where the builder put them and reported.</para>
/// </summary>
internal static class FloatingAnnotationSweep
{
    /// <summary>
    /// Floor for the band width, so a zero or negative reserve still gives a 0.01 m band.
    /// </summary>
    private const double MinimumBandMetres = 0.01;

    /// <summary>One floating annotation as the builder placed it.</summary>
    public sealed class Item
    {
        public string Id { get; init; } = "";

        /// <summary>Builder frame.</summary>
        public double[] Position { get; init; } = Array.Empty<double>();

        /// <summary>Printed glyph rectangle (left, bottom, right, top), builder frame.</summary>
        public double[] TextBox { get; init; } = Array.Empty<double>();

        /// <summary>Model points it measures, builder frame.</summary>
        public IReadOnlyList<double[]> FeatureOrigins { get; init; } = Array.Empty<double[]>();

        /// <summary>The point the span is pulled toward when it measures no feature.</summary>
        public double[]? Anchor { get; init; }

        /// <summary>The <see cref="MeasuredSpan"/> this floating annotation came from, if any.</summary>
        public MeasuredSpan? Span { get; init; }
    }

    public sealed class Verdict
    {
        public string Id { get; init; } = "";

        public double[]? NewPosition { get; init; }

        public string Reason { get; init; } = "";
    }

    /// <summary>Added to the band so a span just past its edge still counts as inside it.</summary>
    public const double BandReachToleranceMetres = 0.004;

    /// <summary>
    /// A span already inside its view's band and within reach of a feature it measures is left
    /// where it is; every other span is placed in the band's nearest free slot.
    /// </summary>
    public static IReadOnlyList<Verdict> Sweep(
        double[] viewOutline,
        IReadOnlyList<Item> items,
        double reserveMetres,
        IReadOnlyList<double[]>? obstacles = null,
        double[]? drawableArea = null,
        Func<Item, double[], bool>? allows = null)
    {
        var verdicts = new List<Verdict>();
        // Empty or malformed input yields no verdicts, so nothing is moved.
        if (viewOutline == null || viewOutline.Length < 4 || items == null || items.Count <= 0)
        {
            return verdicts;
        }

        // Example: reserve 0.005 gives an inflation of max(0.005, 0.01) + 0.004 = 0.014 m on every
        // side.
        var band = Inflate(viewOutline, Math.Max(reserveMetres, MinimumBandMetres) + BandReachToleranceMetres);
        // Boxes already inside the band, plus the given obstacles, are the occupied slots; a box
        // outside the band does not block anyone.
        var printed = items
            .Where(item => item.TextBox is { Length: >= 4 } && RectGeometry.Contains(band, item.TextBox))
            .Select(item => item.TextBox)
            .Concat((obstacles ?? Array.Empty<double[]>()).Where(box => box != null && box.Length >= 4))
            .ToList();

        foreach (var item in items)
        {
            var box = item.TextBox;
            var position = item.Position;
            // Items without a usable box or position get no verdict at all, not even a report.
            if (box == null || box.Length < 4 || position == null || position.Length < 2)
            {
                continue;
            }

            // Staying put needs both conditions: inside the band and reaching a feature.
            if (RectGeometry.Contains(band, box)
                && AnnotationSeatRules.ReachesAny(item.FeatureOrigins, box, viewOutline))
            {
                continue;
            }

            // The 0.003 pads each slot dimension so a placed span keeps a gap from its neighbours.
            var slot = AnnotationBandSlots.NearestFree(
                viewOutline, box, 0.003 + RectGeometry.Height(box), 0.003 + RectGeometry.Width(box),
                LanesWithinReach(box, reserveMetres), Toward(item, box), drawableArea, printed,
                Array.Empty<DisplayLine>(), item.Span,
                allows == null ? null : candidate => allows(item, candidate));

            // A full band leaves the span in place with no new position, and the reason says why.
            if (slot == null)
            {
                verdicts.Add(new Verdict
                {
                    Id = item.Id,
                    NewPosition = null,
                    Reason = "printed over empty sheet away from its view and the view's annotation band is full",
                });
                continue;
            }

            // The taken slot is marked occupied so later items in this sweep cannot land on it.
            printed.Add(slot);
            verdicts.Add(new Verdict
            {
                Id = item.Id,
                NewPosition = Shift(position, box, slot),
                Reason = "pulled back beside the feature it measures (it was printing over empty sheet or beyond its reach)",
            });
        }

        return verdicts;
    }

    /// <summary>The point a span is pulled toward: its nearest feature, else its anchor, else its own centre.</summary>
    private static double[] Toward(Item item, double[] box)
        => item.FeatureOrigins.Count > 0
            ? item.FeatureOrigins.OrderBy(origin => RectGeometry.DistanceTo(box, origin)).First()
            : item.Anchor ?? [RectGeometry.CentreX(box), RectGeometry.CentreY(box)];

    /// <summary>
    /// At most 3 lanes are counted, and never fewer than 1.
    /// </summary>
    private static int LanesWithinReach(double[] box, double reserveMetres)
    {
        // At least one lane is always in play.
        var reach = Math.Max(reserveMetres, MinimumBandMetres) + BandReachToleranceMetres;
        // The larger side is used so the lane fits the box whichever way it turns.
        var height = 0.003 + Math.Max(RectGeometry.Width(box), RectGeometry.Height(box));
        var lanes = 0;
        // Example: reserve 0.01 gives reach 0.014; a 0.005 box gives height 0.008, so lane 0
        // (0.01) fits and lane 1 (0.018) does not, leaving 1 lane.
        while (lanes < 3 && MinimumBandMetres + lanes * height <= reach)
        {
            lanes++;
        }

        return Math.Max(1, lanes);
    }

    /// <summary>
    /// Moves the position by the offset between box and slot centres, so the anchor keeps its place
    /// relative to the text.
    /// </summary>
    private static double[] Shift(double[] position, double[] box, double[] slot)
        => [position[0] + RectGeometry.CentreX(slot) - RectGeometry.CentreX(box),
            position[1] + RectGeometry.CentreY(slot) - RectGeometry.CentreY(box)];

    private static double[] Inflate(double[] box, double by)
        => [box[0] - by, box[1] - by, box[2] + by, box[3] + by];
}
