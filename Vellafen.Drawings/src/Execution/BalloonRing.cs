using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Packs a view's item balloons on a ring around the view: each balloon goes to the point of the ring
/// nearest its own anchor, moved along the ring until it sits clear of the other balloons, the
/// obstacles (other views, the table, keep-outs) and the sheet's edges. A ring too crowded for a
/// balloon hands it to the next ring out. Sheet metres throughout.
/// </summary>
internal static class BalloonRing
{
    /// <summary>The gap between a view's outline and its first ring, and between two rings.</summary>
    public const double RingGapMetres = 0.006;

    /// <summary>The balloon diameter taken when none of the balloons can be measured.</summary>
    public const double DefaultDiameterMetres = 0.008;

    /// <summary>How far the first ring's balloons reach beyond the view's outline.</summary>
    public const double FirstRingReachMetres = RingGapMetres + DefaultDiameterMetres;

    /// <summary>The rings tried around a view before a balloon keeps its place on the first.</summary>
    private const int Rings = 3;

    /// <summary>The places tried on a ring either way of a balloon's nearest point.</summary>
    private const int StepsEachWay = 200;

    /// <summary>A view to ring: its outline, its balloons' current anchors, and what the ring keeps clear of.</summary>
    public sealed record Host(double[] Outline, IReadOnlyList<double[]> Anchors, IReadOnlyList<double[]> Obstacles);

    /// <summary>
    /// The balloon diameter for a whole sheet: the median of the balloons' measured boxes (their
    /// larger side); the default, with a warning, when none can be measured.
    /// </summary>
    public static double MeasuredDiameterMetres(IReadOnlyList<INote> balloons, List<string> warnings)
    {
        var sizes = new List<double>();
        foreach (var balloon in balloons)
        {
            double[]? box;
            try { box = AnnotationTextBoxReader.BoxOf(balloon.GetAnnotation() as IAnnotation); }
            catch (System.Runtime.InteropServices.COMException) { box = null; }
            if (box is { Length: >= 4 } && Math.Max(RectGeometry.Width(box), RectGeometry.Height(box)) is var size && size > 0)
            {
                sizes.Add(size);
            }
        }
        if (sizes.Count == 0)
        {
            if (balloons.Count > 0)
            {
                warnings.Add($"balloons: no balloon's size could be read, so they were spaced as " +
                             $"{DefaultDiameterMetres * 1000:0.#} mm circles");
            }
            return DefaultDiameterMetres;
        }
        sizes.Sort();
        return sizes[sizes.Count / 2];
    }

    /// <summary>
    /// The sheet position of every balloon, one list per host in host order, one [x, y] per anchor
    /// in anchor order. <paramref name="layout"/> "circular" rings a view with a circle about its
    /// centre; anything else with a rectangle around its outline. Balloons of earlier hosts are
    /// obstacles for later ones.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<double[]>> PlaceEach(
        IReadOnlyList<Host> hosts, double sheetWidth, double sheetHeight, string? layout, double diameter)
    {
        bool circular = string.Equals((layout ?? "").Trim(), "circular", StringComparison.OrdinalIgnoreCase);
        var sheet = new[] { diameter / 2, diameter / 2, sheetWidth - diameter / 2, sheetHeight - diameter / 2 };
        var placed = new List<double[]>();
        var result = new List<IReadOnlyList<double[]>>();
        foreach (var host in hosts)
        {
            var positions = new List<double[]>();
            foreach (var anchor in host.Anchors)
            {
                var position = Seat(host, anchor, circular, sheet, placed, diameter) ?? anchor;
                positions.Add(position);
                placed.Add(position);
            }
            result.Add(positions);
        }
        return result;
    }

    private static double[]? Seat(Host host, double[] anchor, bool circular, double[] sheet,
                                  List<double[]> placed, double diameter)
    {
        for (int ring = 0; ring < Rings; ring++)
        {
            double reach = RingGapMetres + (diameter / 2) + (ring * (diameter + RingGapMetres));
            var path = new RingPath(host.Outline, reach, circular);
            double start = path.Nearest(anchor);
            double step = (diameter + (RingGapMetres / 2)) / path.Length / 2;
            for (int k = 0; k <= StepsEachWay; k++)
            {
                foreach (double t in k == 0 ? new[] { start } : new[] { start + (k * step), start - (k * step) })
                {
                    double[] point = path.At(t);
                    if (Free(point, sheet, placed, host.Obstacles, diameter))
                    {
                        return point;
                    }
                }
            }
        }
        return null;
    }

    private static bool Free(double[] point, double[] sheet, List<double[]> placed,
                             IReadOnlyList<double[]> obstacles, double diameter)
    {
        if (!RectGeometry.ContainsPoint(sheet, point)) return false;
        double[] box = RectGeometry.CentredOn(new[] { 0d, 0d, diameter, diameter }, point[0], point[1]);
        if (obstacles.Any(zone => zone is { Length: >= 4 } && RectGeometry.Intersect(box, zone))) return false;
        double apart = diameter + (RingGapMetres / 2);
        return placed.All(other => Math.Sqrt(Math.Pow(other[0] - point[0], 2) + Math.Pow(other[1] - point[1], 2)) >= apart);
    }

    /// <summary>A closed ring around an outline, walked by a parameter that wraps at 1.</summary>
    private sealed class RingPath
    {
        private readonly double _cx, _cy, _halfW, _halfH, _radius;
        private readonly bool _circular;

        public RingPath(double[] outline, double reach, bool circular)
        {
            _circular = circular;
            _cx = RectGeometry.CentreX(outline);
            _cy = RectGeometry.CentreY(outline);
            _halfW = (RectGeometry.Width(outline) / 2) + reach;
            _halfH = (RectGeometry.Height(outline) / 2) + reach;
            _radius = Math.Sqrt(Math.Pow(RectGeometry.Width(outline) / 2, 2) + Math.Pow(RectGeometry.Height(outline) / 2, 2)) + reach;
        }

        public double Length => _circular ? 2 * Math.PI * _radius : 4 * (_halfW + _halfH);

        public double[] At(double t)
        {
            t -= Math.Floor(t);
            if (_circular)
            {
                double angle = t * 2 * Math.PI;
                return new[] { _cx + (_radius * Math.Cos(angle)), _cy + (_radius * Math.Sin(angle)) };
            }
            // The rectangle is walked anticlockwise from its bottom-left corner.
            double s = t * Length;
            double w = 2 * _halfW, h = 2 * _halfH;
            double left = _cx - _halfW, bottom = _cy - _halfH;
            if (s < w) return new[] { left + s, bottom };
            s -= w;
            if (s < h) return new[] { left + w, bottom + s };
            s -= h;
            if (s < w) return new[] { left + w - s, bottom + h };
            s -= w;
            return new[] { left, bottom + h - s };
        }

        public double Nearest(double[] point)
        {
            if (_circular)
            {
                double angle = Math.Atan2(point[1] - _cy, point[0] - _cx);
                return (angle < 0 ? angle + (2 * Math.PI) : angle) / (2 * Math.PI);
            }
            // The point is pushed straight out to the side of the rectangle it faces most.
            double dx = point[0] - _cx, dy = point[1] - _cy;
            double w = 2 * _halfW, h = 2 * _halfH;
            double s;
            if (Math.Abs(dx) * _halfH >= Math.Abs(dy) * _halfW)
            {
                double y = Math.Clamp(dy, -_halfH, _halfH) + _halfH;
                s = dx >= 0 ? w + y : w + h + w + (h - y);
            }
            else
            {
                double x = Math.Clamp(dx, -_halfW, _halfW) + _halfW;
                s = dy < 0 ? x : w + h + (w - x);
            }
            return s / Length;
        }
    }
}
