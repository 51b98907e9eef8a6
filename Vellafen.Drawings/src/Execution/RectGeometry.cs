namespace Vellafen.Drawings.Execution;

/// <summary>
/// The placement arithmetic for one view's rectangle, a four-place tuple
/// <c>{left, bottom, right, top}</c> in paper metres with y growing upwards
/// — exactly what <c>IView.GetOutline()</c> returns, so the sheet's border is
/// the same shape and the whole layout reasons in one coordinate system rather
/// than converting between two.
/// </summary>
/// <remarks>
/// Arithmetic over an array rather than a record, because an outline is read
/// from SolidWorks as an array and is what <c>IView.SetOutline</c> takes back.
///
/// The rectangle is trusted to hold four ordered places; <see cref="Values"/>
/// is the invariant to use wherever that assumption is not already made.
/// </remarks>
internal static class RectGeometry
{
    /// <summary>A rectangle's place count, the invariant every operation relies on.</summary>
    public const int Values = 4;

    /// <summary>
    /// The paper's own rectangle, the plane a layout is kept inside — its
    /// left and bottom edges at zero.
    /// </summary>
    public static double[] Paper(double sheetW, double sheetH) => new double[] { PaperOrigin, PaperOrigin, sheetW, sheetH };

    private const double PaperOrigin = 0;

    /// <summary>
    /// The share of the outer rectangle's larger extent that <see cref="Contains"/>
    /// allows past its edges, absorbing rounding.
    /// </summary>
    private const double RoundingShareOfTheBound = 1e-09;

    /// <summary>
    /// <c>true</c> when the two overlap with a positive area — sharing an edge
    /// is not overlapping.
    /// </summary>
    public static bool Intersect(double[] a, double[] b) => a[0] < b[2] && b[0] < a[2] && a[1] < b[3] && b[1] < a[3];

    /// <summary>
    /// <c>true</c> when <paramref name="box"/>'s centre is strictly inside
    /// the box <paramref name="outline"/> inset by <paramref name="margin"/>
    /// on every side; <c>false</c> when either tuple is missing or short.
    /// </summary>
    public static bool CentreIsInside(double[] box, double[] outline, double margin)
    {
        // A missing or short tuple answers false before any index is read, so an unread outline
        // never throws here.
        if (box is null || box.Length < Values || outline is null || outline.Length < Values)
        {
            return false;
        }
        // The centre rather than the whole box is tested, so a view partly over the margin still
        // counts when its middle sits inside; for box {0, 0, 4, 2} the centre is (2, 1).
        var centreX = (box[0] + box[2]) / 2;
        var centreY = (box[1] + box[3]) / 2;
        // Strict comparisons put a centre lying exactly on the inset edge outside, and a margin of
        // half the outline's width or more leaves no point inside at all.
        return centreX > outline[0] + margin && centreX < outline[2] - margin
            && centreY > outline[1] + margin && centreY < outline[3] - margin;
    }

    /// <summary>
    /// <c>true</c> when the two come within <paramref name="gap"/> of each
    /// other, judged by <see cref="Separation"/>.
    /// </summary>
    public static bool CloserThan(double[] a, double[] b, double gap) => Separation(a, b) < gap;

    /// <summary>
    /// The largest distance any axis keeps two rectangles apart, negative once
    /// they overlap on both axes.
    /// </summary>
    public static double Separation(double[] a, double[] b) => Math.Max(
        Math.Max(a[0], b[0]) - Math.Min(a[2], b[2]),
        Math.Max(a[1], b[1]) - Math.Min(a[3], b[3]));

    /// <summary>
    /// <c>true</c> when <paramref name="inner"/> lies within
    /// <paramref name="outer"/>, to within a billionth of the outer
    /// rectangle's larger extent.
    /// </summary>
    public static bool Contains(double[] outer, double[] inner)
    {
        // The tolerance scales with the outline, so a 0.42 m wide sheet allows 4.2e-10 m past each
        // edge, while a zero-size outer rectangle allows none.
        var tolerance = RoundingShareOfTheBound * Math.Max(Math.Abs(Width(outer)), Math.Abs(Height(outer)));
        return inner[0] >= outer[0] - tolerance
            && inner[1] >= outer[1] - tolerance
            && inner[2] <= outer[2] + tolerance
            && inner[3] <= outer[3] + tolerance;
    }

    /// <summary>The horizontal extent.</summary>
    public static double Width(double[] rect) => rect[2] - rect[0];

    /// <summary>
    /// The horizontal extent when the tuple is present and long enough —
    /// <c>null</c> for either, so a caller falls back to its own default.
    /// </summary>
    public static double? WidthOf(double[] rect) => rect is { Length: >= Values } ? Width(rect) : null;

    /// <summary>The vertical extent.</summary>
    public static double Height(double[] rect) => rect[3] - rect[1];

    /// <summary>The horizontal centre.</summary>
    public static double CentreX(double[] rect) => (rect[0] + rect[2]) / 2;

    /// <summary>Both centres as one point.</summary>
    public static double[] Centre(double[] rect) => new double[] { CentreX(rect), CentreY(rect) };

    /// <summary>The vertical centre.</summary>
    public static double CentreY(double[] rect) => (rect[1] + rect[3]) / 2;

    /// <summary>Shifted by <paramref name="dx"/>, <paramref name="dy"/> — width and height kept.</summary>
    public static double[] Translate(double[] rect, double dx, double dy) =>
        new double[] { rect[0] + dx, rect[1] + dy, rect[2] + dx, rect[3] + dy };

    /// <summary>
    /// The translation that brings <paramref name="rect"/> back inside
    /// <paramref name="bounds"/> on each axis, zero on an axis it does not
    /// cross.
    /// </summary>
    public static double[] OffsetInto(double[] rect, double[] bounds)
    {
        // Only one edge per axis is corrected, and the left edge wins; a rectangle wider than the
        // bounds is pushed to the left edge and still spills past the right.
        var dx = rect[0] < bounds[0] ? bounds[0] - rect[0]
            : rect[2] > bounds[2] ? bounds[2] - rect[2] : 0;
        // The bottom edge wins in the same way, so a rectangle taller than the bounds lands on the
        // bottom edge.
        var dy = rect[1] < bounds[1] ? bounds[1] - rect[1]
            : rect[3] > bounds[3] ? bounds[3] - rect[3] : 0;
        return new double[] { dx, dy };
    }

    /// <summary>
    /// Shifted so its centre lands on <paramref name="centreX"/>,
    /// <paramref name="centreY"/>.
    /// </summary>
    public static double[] CentredOn(double[] rect, double centreX, double centreY) =>
        Translate(rect, centreX - CentreX(rect), centreY - CentreY(rect));

    /// <summary>Pulled in from every side by <paramref name="margin"/>.</summary>
    public static double[] Inset(double[] rect, double margin) =>
        new double[] { rect[0] + margin, rect[1] + margin, rect[2] - margin, rect[3] - margin };

    /// <summary>The smallest rectangle holding both, whether or not the two overlap.</summary>
    public static double[] Union(double[] a, double[] b) => new double[] { Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Max(a[2], b[2]), Math.Max(a[3], b[3]) };

    /// <summary>
    /// <c>true</c> when
    /// <paramref name="point"/>'s two coordinates lie within the rectangle —
    /// edges included, so a point <i>on</i> the boundary is inside.
    /// </summary>
    public static bool ContainsPoint(double[] rect, double[] point) =>
        point[0] >= rect[0] && point[0] <= rect[2] && point[1] >= rect[1] && point[1] <= rect[3];

    /// <summary>
    /// The nearest point of the rectangle to <paramref name="point"/> — the
    /// point itself when it is already inside.
    /// </summary>
    public static double[] NearestPoint(double[] rect, double[] point)
    {
        // Math.Clamp throws when the minimum exceeds the maximum, so a rectangle with left past
        // right, or bottom past top, fails here rather than returning a point.
        var x = Math.Clamp(point[0], rect[0], rect[2]);
        var y = Math.Clamp(point[1], rect[1], rect[3]);
        return new double[] { x, y };
    }

    /// <summary>
    /// The straight-line distance to the rectangle — zero when the point is
    /// already inside.
    /// </summary>
    public static double DistanceTo(double[] rect, double[] point)
    {
        var nearest = NearestPoint(rect, point);
        return Math.Sqrt(Square(nearest[0] - point[0]) + Square(nearest[1] - point[1]));
    }

    /// <summary>
    /// How far inside the rectangle the point lies, on the axis it is
    /// shallowest on — zero when it lies outside.
    /// </summary>
    public static double DepthInside(double[] rect, double[] point)
    {
        if (!ContainsPoint(rect, point))
        {
            return 0;
        }

        // A point on an edge is inside yet has a depth of zero, the same as a point outside; the
        // depth alone cannot tell the two apart.
        return Math.Min(Math.Min(point[0] - rect[0], rect[2] - point[0]), Math.Min(point[1] - rect[1], rect[3] - point[1]));
    }

    /// <summary>
    /// <c>true</c> when the straight segment from
    /// <paramref name="from"/> to <paramref name="to"/> meets the rectangle —
    /// the Liang-Barsky clip.
    /// </summary>
    public static bool SegmentEnters(double[] rect, double[] from, double[] to)
    {
        var dx = to[0] - from[0];
        var dy = to[1] - from[1];
        // The segment is parameterised from 0 at the start to 1 at the end; enter and exit narrow
        // this window to the part inside the rectangle.
        var enter = 0.0;
        var exit = 1.0;
        var constraints = new (double p, double q)[]
        {
            (-dx, from[0] - rect[0]),
            (dx, rect[2] - from[0]),
            (-dy, from[1] - rect[1]),
            (dy, rect[3] - from[1]),
        };
        foreach (var (p, q) in constraints)
        {
            // A zero p means the segment runs parallel to that edge, so it meets the rectangle
            // only if its start already lies on the inner side, which is when q is not negative.
            if (p == 0.0)
            {
                if (q < 0.0)
                {
                    return false;
                }

                continue;
            }

            // For a segment from (0, 0) to (4, 0) and a left edge at 1, the pair is (-4, -1),
            // giving a crossing at t = 0.25 where it enters.
            var crossing = q / p;
            if (p < 0.0)
            {
                enter = Math.Max(enter, crossing);
            }
            else
            {
                exit = Math.Min(exit, crossing);
            }

            // Once the latest entry falls after the earliest exit no part of the segment is
            // inside, so the remaining edges need not be tested.
            if (enter > exit)
            {
                return false;
            }
        }

        // Touching counts as meeting, because a window shrunk to a single parameter, with enter
        // equal to exit, still passes.
        return true;
    }

    private static double Square(double value) => value * value;

    /// <summary>
    /// The view's own outline, or the reason none could be read — a view that
    /// answers <c>GetOutline</c> with nothing usable, or throws, yields a
    /// fault the caller can name rather than a null-reference.
    /// </summary>
    public static bool TryReadViewOutline(SolidWorks.Interop.sldworks.IView view, out double[] rect, out string fault)
    {
        try
        {
            if (view.GetOutline() is double[] rect4 && rect4.Length >= Values)
            {
                // Only the first four values are copied, so the result is always exactly a
                // rectangle whatever longer array the outline arrives in.
                rect = new double[] { rect4[0], rect4[1], rect4[2], rect4[3] };
                fault = null;
                return true;
            }
        }
        catch (Exception reading)
        {
            // The type name keeps the record diagnosable when COM fails with
            // an empty message.
            rect = Array.Empty<double>();
            fault = reading.GetType().Name + ": " + reading.Message;
            return false;
        }

        rect = Array.Empty<double>();
        // A null, a non-double array or one shorter than four values all end here with the same
        // fault.
        fault = "SolidWorks reported no outline";
        return false;
    }
}
