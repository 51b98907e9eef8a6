using System.Linq;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings;

/// <summary>
/// A rectangular stretch of sheet no reserved box occupies, the room one view's block
/// may take without colliding with another's.
/// </summary>
/// <param name="Rect">The band, x0,y0,x1,y1 in metres.</param>
/// <param name="TrimmedLow">Whether each axis's low side was cut by a reservation
/// rather than lying on the edge it began from.</param>
/// <param name="TrimmedHigh">Whether each axis's high side was cut.</param>
public readonly record struct FreeBand(double[] Rect, bool[] TrimmedLow, bool[] TrimmedHigh)
{
    public double Width => RectGeometry.Width(Rect);
    public double Height => RectGeometry.Height(Rect);
    public double CentreX => RectGeometry.CentreX(Rect);
    public double CentreY => RectGeometry.CentreY(Rect);

    /// <summary>
    /// What is left of <paramref name="whole"/> once each overlapping
    /// <paramref name="reserved"/> box is cut away, keeping the side of the box that
    /// leaves the most room. When the cuts leave nothing, the whole band comes back
    /// unchanged.
    /// </summary>
    public static FreeBand Carve(double[] whole, IEnumerable<double[]> reserved)
    {
        // Working on a copy keeps the caller's array unchanged, and the fallback can still hand
        // back the whole band.
        var result = (double[])whole.Clone();
        bool[] trimmedLow = new bool[2], trimmedHigh = new bool[2];
        foreach (var box in reserved)
        {
            // Short or null entries and boxes not touching the current band are ignored, so each
            // box is tested against the band as already trimmed.
            if (box is null || box.Length < 4 || !RectGeometry.Intersect(result, box))
            {
                continue;
            }
            double width = result[2] - result[0], height = result[3] - result[1];
            // The room each side of the box leaves in the band, in area:
            double[] wastes =
            {
                width * Math.Max(0, box[1] - result[1]),
                width * Math.Max(0, result[3] - box[3]),
                height * Math.Max(0, box[0] - result[0]),
                height * Math.Max(0, result[2] - box[2]),
            };
            // Despite its name this picks the largest remaining area, so the cut keeps the biggest
            // side of the band rather than the smallest.
            double cheapest = wastes.Max();
            // A box covering the band on all four sides leaves no side with room, so it is skipped
            // and the band stays as it is.
            if (cheapest <= 0)
            {
                continue;
            }
            // Ties are settled in the order below, above, left, right, since exact equality picks
            // the first matching entry.
            if (cheapest == wastes[0])
            {
                result[3] = Math.Min(result[3], box[1]);
                trimmedHigh[1] = true;
            }
            else if (cheapest == wastes[1])
            {
                result[1] = Math.Max(result[1], box[3]);
                trimmedLow[1] = true;
            }
            else if (cheapest == wastes[2])
            {
                result[2] = Math.Min(result[2], box[0]);
                trimmedHigh[0] = true;
            }
            else
            {
                result[0] = Math.Max(result[0], box[2]);
                trimmedLow[0] = true;
            }
        }

        // A band cut away to nothing falls back to the whole band.
        if (result[2] <= result[0] || result[3] <= result[1])
        {
            // The fallback clears every trim flag because the returned band was never cut.
            return new FreeBand((double[])whole.Clone(), new bool[2], new bool[2]);
        }
        return new FreeBand(result, trimmedLow, trimmedHigh);
    }

    /// <summary>
    /// Every free stretch of <paramref name="whole"/> between the
    /// <paramref name="reserved"/> boxes that overlap it, or the whole band alone when
    /// no stretch is found.
    /// </summary>
    /// <remarks>
    /// Each left edge is paired with every right edge beyond it; the boxes crossing that
    /// column split it vertically into gaps, each of which becomes a band. Once a column
    /// has no gap left, wider columns from the same left edge are not tried.
    /// </remarks>
    public static IReadOnlyList<FreeBand> Openings(double[] whole, IEnumerable<double[]> reserved)
    {
        // Sorting by bottom edge is what lets Gaps sweep each column upward with a single cursor.
        var boxes = reserved.Where(b => b is not null && b.Length >= 4
            && RectGeometry.Intersect(whole, b)).OrderBy(b => b[1]).ToList();

        // Each column's edges are wherever the obstacles start or end.
        var cuts = boxes.Select(b => b[0]);
        // Right edges come from obstacle starts plus the band's right end; the band's left end is
        // skipped because no column can end there.
        var edges = Edges(whole[0], whole[2], cuts).Skip(1).ToList();
        // Left edges come from obstacle ends plus the band's left end; the right end is dropped
        // because no column starts there.
        var columnEdges = Edges(whole[0], whole[2], boxes.Select(b => b[2])).SkipLast(1).ToList();
        var openings = new List<FreeBand>();
        foreach (var left in columnEdges)
        {
            // Boxes ending at or before this left edge can never cross a column starting here.
            var spanning = boxes.Where(box => left < box[2]).ToList();
            foreach (var right in edges.Where(right => right > left))
            {
                var crossing = spanning.Where(box => box[0] < right).ToList();
                var gaps = Gaps(whole[1], whole[3], crossing).ToList();
                // Widening a column only adds crossing boxes, so once one column is blocked every
                // wider one from this left edge is too.
                if (gaps.Count == 0)
                {
                    break;
                }
                openings.AddRange(gaps.Select(gap => new FreeBand(
                    new[] { left, gap.Bottom, right, gap.Top },
                    new[] { left > whole[0], gap.Bottom > whole[1] },
                    new[] { right < whole[2], gap.Top < whole[3] })));
            }
        }
        // Overlapping bands are returned as they are, with no deduplication.
        return openings.Count > 0 ? openings : new[] { new FreeBand((double[])whole.Clone(), new bool[2], new bool[2]) };
    }

    /// <summary>
    /// The stretches of <paramref name="bottom"/>-<paramref name="top"/> no
    /// <paramref name="crossingFromBelow"/> box cuts through, in ascending order.
    /// </summary>
    private static IEnumerable<(double Bottom, double Top)> Gaps(
        double bottom, double top, IEnumerable<double[]> crossingFromBelow)
    {
        // The cursor only moves up, so overlapping boxes merge and a box lying inside an earlier
        // one adds no gap.
        double cursor = bottom;
        foreach (var box in crossingFromBelow)
        {
            if (box[1] > cursor)
            {
                yield return (cursor, box[1]);
            }
            cursor = Math.Max(cursor, box[3]);
        }
        if (top > cursor)
        {
            yield return (cursor, top);
        }
    }

    /// <summary>
    /// Every edge along one axis between <paramref name="low"/> and <paramref name="high"/>:
    /// the band's own edges plus the cuts strictly inside it, ascending.
    /// </summary>
    private static List<double> Edges(double low, double high, IEnumerable<double> cuts)
        => cuts.Where(cut => cut > low && cut < high).Append(low).Append(high).Distinct().OrderBy(edge => edge).ToList();
}
