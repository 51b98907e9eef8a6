using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>An ordinate dimension's travel direction and measured member, read from
/// its display data.</summary>
internal static class OrdinateGeometry
{
    /// <summary>The values a display line carries at least.</summary>
    private const int SegmentValues = 10;
    private const int StartX = 4;
    private const int StartY = 5;
    private const int EndX = 7;
    private const int EndY = 8;

    /// <summary>One arrowhead's values.</summary>
    private const int ArrowValues = 5;
    private const int DirectionX = 3;
    private const int DirectionY = 4;

    /// <summary>The first attachment's position in the identity's ordered values.</summary>
    private const int BaseAttachment = 0;

    /// <summary>The travel axis from the first arrowhead's direction components, or 1
    /// where no arrowhead was read.</summary>
    public static int Direction(DdmDimension ordinate)
    {
        var arrow = ordinate.DisplayData?.Arrowheads
            .FirstOrDefault(arrow => arrow.Length >= ArrowValues);
        if (arrow is null)
        {
            return 1;
        }

        // The first arrowhead's larger direction component picks the axis: 2 where X dominates, 3
        // where Y dominates or they are equal.
        return Math.Abs(arrow[DirectionX]) > Math.Abs(arrow[DirectionY]) ? 2 : 3;
    }

    /// <summary>The end of the display line farthest from the ordinate's text, moved by
    /// the witness gap away from that line's other end; <c>null</c> where no text or
    /// line was read.</summary>
    public static DimensionOperand Member(DdmDimension ordinate, double witnessGapM)
    {
        var text = ordinate.DisplayData?.Texts
            .FirstOrDefault(text => text.PositionM is { Length: >= 2 })?.PositionM;
        if (text is null)
        {
            return null;
        }

        // Each line contributes both orientations, so either end can be picked as the start and
        // the other becomes the direction the gap is measured away from.
        var ends = ordinate.DisplayData.Lines
            .Where(line => line.Length >= SegmentValues)
            .SelectMany(line => new[]
            {
                (Start: new[] { line[StartX], line[StartY] }, End: new[] { line[EndX], line[EndY] }),
                (Start: new[] { line[EndX], line[EndY] }, End: new[] { line[StartX], line[StartY] })
            })
            .ToList();
        if (ends.Count == 0)
        {
            return null;
        }

        // The end farthest from the text is taken; on a tie, the first in line order wins.
        var (start, end) = ends.OrderByDescending(end => Distance(end.Start, text)).First();
        double length = Distance(start, end);
        // A zero-length line has no direction, so its end is returned without the gap.
        return length <= 0d
            ? new DimensionOperand(start, null)
            : new DimensionOperand(
                new[]
                {
                    start[0] + (start[0] - end[0]) / length * witnessGapM,
                    start[1] + (start[1] - end[1]) / length * witnessGapM
                }, null);
    }

    /// <summary>Partitions the ordinates with more than one attachment into sets that
    /// share a view, a base attachment and a travel direction.</summary>
    public static List<List<DdmDimension>> Sets(IEnumerable<DdmDimension> ordinates)
        => ordinates.Where(ordinate => ordinate.Attachments.Count > 1)
            .GroupBy(ordinate => (ordinate.View, Identity(ordinate.Attachments[BaseAttachment]),
                Direction(ordinate)))
            .Select(set => set.ToList())
            .ToList();

    /// <summary>An attachment's identity: its kind, component, feature, curve, curve
    /// parameters and point, each value written exactly.</summary>
    private static string Identity(DdmAttachment attachment)
        => string.Join('|',
            attachment.Kind?.ToString() ?? "",
            attachment.Component ?? "",
            attachment.Feature ?? "",
            attachment.Curve ?? "",
            string.Join(",", attachment.CurveParams ?? []),
            string.Join(",", attachment.PointM ?? []));

    private static double Distance(double[] a, double[] b)
        => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
}
