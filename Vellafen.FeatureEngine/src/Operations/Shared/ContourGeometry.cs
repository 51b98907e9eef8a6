using Vellafen.FeatureEngine.Operations.SketchCreate;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// 2-D geometry of a <see cref="SketchEntitySpec"/>, in sketch plane coordinates
/// (metres, no z).
///
/// <para>Outlines and polylines are built from the <b>declared</b> geometry of an
/// entity, approximated by straight facets, so that two boundaries can be tested
/// for crossing.</para>
/// </summary>
public static class ContourGeometry
{
    /// <summary>Facets per full revolution.</summary>
    private const int SegmentsPerRevolution = 72;

    // Tolerance of the side-of-line test, in metres.
    private const double SideTestEpsilonMeters = 1e-9;

    /// <summary>
    /// Floor on facets for short arcs and slots, so even a tiny sweep has at least 4 facets.
    /// </summary>
    private const int MinCurveSegments = 4;

    /// <summary>
    /// An axis-aligned bounding rectangle, in the sketch's plane coordinates.
    /// </summary>
    public readonly record struct Bounds(double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// The rectangle around a set of 2-D points.
        /// </summary>
        public static Bounds Of(IReadOnlyList<(double X, double Y)> pts)
        {
            // Empty input leaves MaxValue/MinValue in place, giving an inverted rectangle that
            // overlaps nothing.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var p in pts)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            return new Bounds(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Whether two rectangles overlap, allowing <paramref name="tol"/> of daylight
        /// between them.
        /// </summary>
        public bool Overlaps(Bounds o, double tol)
        {
            // Rectangles are taken to be separated only when a gap larger than tol exists on some
            // axis; touching counts as overlap.
            return !(MaxX + tol < o.MinX) && !(o.MaxX + tol < MinX) &&
                   !(MaxY + tol < o.MinY) && !(o.MaxY + tol < MinY);
        }
    }

    /// <summary>
    /// The boundary a closed entity declares, as a polygon.
    /// </summary>
    /// <returns>
    /// The boundary as a polygon, or null when the entity is not a closed shape
    /// handled here or its declared geometry is degenerate.
    /// </returns>
    public static List<(double X, double Y)>? TryOutline(SketchEntitySpec e)
    {
        switch (e.Kind)
        {
            case SketchEntityKind.Rectangle:
                // Corners are taken as given; reversed corners give the same outline traversed the
                // other way.
                return new List<(double, double)>
                {
                    (e.X1, e.Y1),
                    (e.X2, e.Y1),
                    (e.X2, e.Y2),
                    (e.X1, e.Y2),
                };

            case SketchEntityKind.CenterRectangle:
            {
                // X2,Y2 is a corner of a rectangle centred on X1,Y1; e.g. centre (0,0), corner
                // (3,-2) gives half-sizes 3 and 2, spanning -3..3 by -2..2.
                double dx = Math.Abs(e.X2 - e.X1);
                double dy = Math.Abs(e.Y2 - e.Y1);
                return new List<(double, double)>
                {
                    (e.X1 - dx, e.Y1 - dy),
                    (e.X1 + dx, e.Y1 - dy),
                    (e.X1 + dx, e.Y1 + dy),
                    (e.X1 - dx, e.Y1 + dy),
                };
            }

            case SketchEntityKind.Circle:
                // Written as not-greater-than-zero so a NaN radius is also rejected.
                if (!(e.Radius > 0)) return null;
                return Circle(e.X1, e.Y1, e.Radius);

            case SketchEntityKind.PerimeterCircle:
                // Three collinear or coincident points have no circumcircle, so the outline is
                // null.
                return TryCircumcircle(
                    e.X1, e.Y1, e.X2, e.Y2, e.X3, e.Y3,
                    out var pcx, out var pcy, out var pr)
                    ? Circle(pcx, pcy, pr) : null;

            case SketchEntityKind.Polygon:
            {
                int n = e.NumSides;
                // Fewer than three sides cannot enclose an area.
                if (n < 3) return null;
                double rdx = e.X2 - e.X1, rdy = e.Y2 - e.Y1;
                double rad = Math.Sqrt(rdx * rdx + rdy * rdy);
                if (rad <= 0) return null;
                double phi = Math.Atan2(rdy, rdx);
                // A circumscribed polygon has the middle of a side at the given
                // radius, so its vertices lie further out and half a side turned.
                double outer = e.Inscribed ? rad : rad / Math.Cos(Math.PI / n);
                double offset = e.Inscribed ? 0 : Math.PI / n;
                var pts = new List<(double, double)>(n);
                for (int i = 0; i < n; i++)
                {
                    double t = phi + offset + i * 2.0 * Math.PI / n;
                    pts.Add((e.X1 + outer * Math.Cos(t), e.Y1 + outer * Math.Sin(t)));
                }
                return pts;
            }

            case SketchEntityKind.Ellipse:
            {
                // Param order is center, then a-axis endpoint, then b-axis endpoint.
                double ax = e.X2 - e.X1, ay = e.Y2 - e.Y1;
                double bx = e.X3 - e.X1, by = e.Y3 - e.Y1;
                double ra = Math.Sqrt(ax * ax + ay * ay);
                double rb = Math.Sqrt(bx * bx + by * by);
                // ax/ay and bx/by become unit directions; the axes are used as given and not
                // forced perpendicular.
                if (ra <= 0 || rb <= 0) return null;
                ax /= ra; ay /= ra;
                bx /= rb; by /= rb;
                var pts = new List<(double, double)>(SegmentsPerRevolution);
                for (int i = 0; i < SegmentsPerRevolution; i++)
                {
                    double t = i * 2.0 * Math.PI / SegmentsPerRevolution;
                    double u = ra * Math.Cos(t);
                    double v = rb * Math.Sin(t);
                    pts.Add((e.X1 + u * ax + v * bx, e.Y1 + u * ay + v * by));
                }
                return pts;
            }

            case SketchEntityKind.StraightSlot:
                if (!(e.Width > 0)) return null;
                // The half-width is the cap radius; X1,Y1 and X2,Y2 are the cap centres.
                return Stadium(e.X1, e.Y1, e.X2, e.Y2, e.Width / 2.0);

            case SketchEntityKind.CenterpointStraightSlot:
                if (!(e.Width > 0)) return null;
                // The slot is given by its middle and one cap centre, so the other cap centre is
                // the mirror 2·mid − end; middle (0,0) and end (5,0) give caps at (-5,0) and
                // (5,0).
                return Stadium(
                    2.0 * e.X1 - e.X2, 2.0 * e.Y1 - e.Y2,
                    e.X2, e.Y2, e.Width / 2.0);

            default:
                return null;
        }
    }

    /// <summary>
    /// The open path an entity declares, as a polyline, or null when the entity is
    /// not a line or an arc.
    /// </summary>
    public static List<(double X, double Y)>? TryPolyline(SketchEntitySpec e)
    {
        switch (e.Kind)
        {
            case SketchEntityKind.Line:
            case SketchEntityKind.Midline:
                var (lsx, lsy, lex, ley) = ContourValidator.PathEndpoints(e);
                return new List<(double, double)> { (lsx, lsy), (lex, ley) };

            case SketchEntityKind.CenterArc:
            {
                // The sweep runs from the start point to the angle of the end point,
                // counter-clockwise when the direction flag is not negative and
                // clockwise otherwise.
                double r = Dist(e.X1, e.Y1, e.X2, e.Y2);
                if (r <= 0) return null;
                double a0 = Math.Atan2(e.Y2 - e.Y1, e.X2 - e.X1);
                double v13 = Math.Atan2(e.Y3 - e.Y1, e.X3 - e.X1);
                // Both sweeps are in (−2π, 2π); an end angle equal to the start angle gives a zero
                // sweep, not a full circle.
                double sweep = e.Direction >= 0
                    ? NormalizePositive(v13 - a0)
                    : -NormalizePositive(a0 - v13);
                return Arc(e.X1, e.Y1, r, a0, sweep);
            }

            case SketchEntityKind.ThreePointArc:
            {
                if (!TryCircumcircle(
                        e.X1, e.Y1, e.X2, e.Y2, e.X3, e.Y3,
                        out var cx, out var cy, out var r))
                {
                    // With no circumcircle the arc is treated as the straight chord from first to
                    // last point.
                    return new List<(double, double)> { (e.X1, e.Y1), (e.X3, e.Y3) };
                }
                double a0 = Math.Atan2(e.Y1 - cy, e.X1 - cx);
                double am = Math.Atan2(e.Y2 - cy, e.X2 - cx);
                double a1 = Math.Atan2(e.Y3 - cy, e.X3 - cx);
                double toMid = NormalizePositive(am - a0);
                double toEnd = NormalizePositive(a1 - a0);
                // The sweep runs counter-clockwise when the midpoint is reached before the end
                // going that way; otherwise it is the clockwise sweep to the end.
                double sweep = toMid < toEnd ? toEnd : -NormalizePositive(a0 - a1);
                return Arc(cx, cy, r, a0, sweep);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Whether two declared contours properly cross. Touching is not crossing:
    /// segments that share an endpoint within <paramref name="tolerance"/> are not
    /// counted.
    /// </summary>
    public static bool BoundariesCross(
        IReadOnlyList<(double X, double Y)> a,
        IReadOnlyList<(double X, double Y)> b,
        double tolerance)
    {
        // Fewer than two points form no segment.
        if (a.Count < 2 || b.Count < 2)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            var (ax1, ay1) = a[i];
            // The modulo closes each list back to its first point, so a polyline passed here is
            // also tested along its closing chord.
            var (ax2, ay2) = a[(i + 1) % a.Count];
            for (int j = 0; j < b.Count; j++)
            {
                var (bx1, by1) = b[j];
                var (bx2, by2) = b[(j + 1) % b.Count];

                if (SegmentsCrossProperly(ax1, ay1, ax2, ay2, bx1, by1, bx2, by2, tolerance))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static List<(double X, double Y)> Circle(double cx, double cy, double r)
    {
        var pts = new List<(double, double)>(SegmentsPerRevolution);
        for (int i = 0; i < SegmentsPerRevolution; i++)
        {
            double t = i * 2.0 * Math.PI / SegmentsPerRevolution;
            pts.Add((cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
        }
        return pts;
    }

    private static List<(double X, double Y)> Arc(
        double cx, double cy, double r, double a0, double sweep)
    {
        // Facets scale with sweep: a 90° arc gets ceil(0.25 × 72) = 18, with n + 1 points
        // including both ends.
        int n = Math.Max(MinCurveSegments,
                         (int)Math.Ceiling(Math.Abs(sweep) / (2.0 * Math.PI) * SegmentsPerRevolution));
        var pts = new List<(double, double)>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double a = a0 + sweep * i / n;
            pts.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
        return pts;
    }

    /// <summary>
    /// A closed ring around a segment: two semicircles bridged by the two edges,
    /// which is what a slot's outline is. A zero-length slot is a circle.
    /// </summary>
    private static List<(double X, double Y)> Stadium(
        double x1, double y1, double x2, double y2, double r)
    {
        double dx = x2 - x1, dy = y2 - y1;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len <= 0)
        {
            return Circle(x1, y1, r);
        }
        double h = Math.Atan2(dy, dx);
        // Half a revolution per cap: 36 facets each.
        int n = Math.Max(MinCurveSegments, SegmentsPerRevolution / 2);
        var pts = new List<(double, double)>(2 * n + 4);

        // One side from start to end, then half a turn of cap around the end point.
        pts.Add((x1 + r * Math.Cos(h + Math.PI / 2), y1 + r * Math.Sin(h + Math.PI / 2)));
        pts.Add((x2 + r * Math.Cos(h + Math.PI / 2), y2 + r * Math.Sin(h + Math.PI / 2)));
        for (int i = 1; i < n; i++)
        {
            double a = h + Math.PI / 2 - Math.PI * i / n;
            pts.Add((x2 + r * Math.Cos(a), y2 + r * Math.Sin(a)));
        }

        // …back along the other side, then the cap around the start point.
        pts.Add((x2 + r * Math.Cos(h - Math.PI / 2), y2 + r * Math.Sin(h - Math.PI / 2)));
        pts.Add((x1 + r * Math.Cos(h - Math.PI / 2), y1 + r * Math.Sin(h - Math.PI / 2)));
        for (int i = 1; i < n; i++)
        {
            double a = h - Math.PI / 2 - Math.PI * i / n;
            pts.Add((x1 + r * Math.Cos(a), y1 + r * Math.Sin(a)));
        }

        return pts;
    }

    private static bool TryCircumcircle(
        double ax, double ay, double bx, double by, double cx3, double cy3,
        out double cx, out double cy, out double r)
    {
        cx = cy = r = 0;
        // d is twice the signed area of the triangle; near zero means the points are collinear and
        // no circle exists.
        double d = 2.0 * (ax * (by - cy3) + bx * (cy3 - ay) + cx3 * (ay - by));
        if (Math.Abs(d) < 1e-15)
        {
            return false;
        }
        double a2 = ax * ax + ay * ay;
        double b2 = bx * bx + by * by;
        double c2 = cx3 * cx3 + cy3 * cy3;
        cx = (a2 * (by - cy3) + b2 * (cy3 - ay) + c2 * (ay - by)) / d;
        cy = (a2 * (cx3 - bx) + b2 * (ax - cx3) + c2 * (bx - ax)) / d;
        r = Dist(cx, cy, ax, ay);
        return r > 0;
    }

    private static double NormalizePositive(double angle)
    {
        // C# % keeps the sign of the dividend, so negatives are lifted into [0, 2π).
        double n = angle % (2.0 * Math.PI);
        return n < 0 ? n + 2.0 * Math.PI : n;
    }

    private static double Dist(double ax, double ay, double bx, double by)
    {
        return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
    }

    // Strict crossing with endpoint coincidences excluded, so two features that
    // merely share a corner are not a problem.
    private static bool SegmentsCrossProperly(
        double ax1, double ay1, double ax2, double ay2,
        double bx1, double by1, double bx2, double by2, double tol)
    {
        // Any shared endpoint, within tolerance, excludes the pair, even if the segments also
        // overlap elsewhere.
        if (Near(ax1, ay1, bx1, by1, tol) || Near(ax1, ay1, bx2, by2, tol)
            || Near(ax2, ay2, bx1, by1, tol) || Near(ax2, ay2, bx2, by2, tol))
        {
            return false;
        }
        // Signed perpendicular distances of each segment's endpoints from the other
        // segment's line; both pairs must lie strictly on opposite sides.
        double d1 = PerpDistance(bx1, by1, bx2, by2, ax1, ay1);
        double d2 = PerpDistance(bx1, by1, bx2, by2, ax2, ay2);
        double d3 = PerpDistance(ax1, ay1, ax2, ay2, bx1, by1);
        double d4 = PerpDistance(ax1, ay1, ax2, ay2, bx2, by2);

        // Values within ±1e-9 m of a line count as on it, so collinear or T-touching segments
        // never count as crossing.
        return (d1 > SideTestEpsilonMeters && d2 < -SideTestEpsilonMeters ||
                d1 < -SideTestEpsilonMeters && d2 > SideTestEpsilonMeters) &&
               (d3 > SideTestEpsilonMeters && d4 < -SideTestEpsilonMeters ||
                d3 < -SideTestEpsilonMeters && d4 > SideTestEpsilonMeters);
    }

    private static double PerpDistance(double ax, double ay, double bx, double by, double px, double py)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length reference segment yields an unsigned distance, which can never pass the
        // opposite-sides test.
        if (len <= 0)
        {
            return Dist(ax, ay, px, py);
        }
        return Cross(ax, ay, bx, by, px, py) / len;
    }

    private static bool Near(double ax, double ay, double bx, double by, double tol)
    {
        return Dist(ax, ay, bx, by) <= tol;
    }

    private static double Cross(double ax, double ay, double bx, double by, double cx, double cy)
    {
        return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
    }
}
