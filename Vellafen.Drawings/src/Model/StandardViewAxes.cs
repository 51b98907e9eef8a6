using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// The axis frames of the six standard orthographic views, and the frame a view projected off
/// another one gets. Model axes are <see cref="GeometryAxis"/> indices; a frame's out-of-screen
/// direction is its horizontal axis crossed with its vertical one.
/// </summary>
public static class StandardViewAxes
{
    /// <summary>The six standard views, in the order a lookup prefers them.</summary>
    private static readonly (string Kind, ViewAxisFrame Frame)[] Standard =
    [
        ("front", new ViewAxisFrame(GeometryAxis.Z, GeometryAxis.X, 1, GeometryAxis.Y, 1)),
        ("top", new ViewAxisFrame(GeometryAxis.Y, GeometryAxis.X, 1, GeometryAxis.Z, -1)),
        ("right", new ViewAxisFrame(GeometryAxis.X, GeometryAxis.Z, -1, GeometryAxis.Y, 1)),
        ("back", new ViewAxisFrame(GeometryAxis.Z, GeometryAxis.X, -1, GeometryAxis.Y, 1)),
        ("bottom", new ViewAxisFrame(GeometryAxis.Y, GeometryAxis.X, 1, GeometryAxis.Z, 1)),
        ("left", new ViewAxisFrame(GeometryAxis.X, GeometryAxis.Z, 1, GeometryAxis.Y, 1)),
    ];

    /// <summary>The frame of a standard view kind ("front", "*Top", ...); null for any other kind.</summary>
    public static ViewAxisFrame? For(string? kind)
    {
        var key = (kind ?? "").Trim().TrimStart('*').ToLowerInvariant();
        return Standard.Where(entry => entry.Kind == key).Select(entry => entry.Frame).FirstOrDefault();
    }

    /// <summary>The standard kind drawn with exactly this frame; null when none is.</summary>
    public static string? KindOf(ViewAxisFrame frame) =>
        Standard.Where(entry => entry.Frame == frame).Select(entry => entry.Kind).FirstOrDefault();

    /// <summary>The standard kind looking along <paramref name="normalAxis"/> from the side <paramref name="outOfScreenSign"/> names.</summary>
    public static string? KindFacing(int normalAxis, int outOfScreenSign) =>
        Standard.Where(entry => entry.Frame.NormalAxis == normalAxis && OutOfScreenSign(entry.Frame) == outOfScreenSign)
            .Select(entry => entry.Kind).FirstOrDefault();

    /// <summary>
    /// The standard kind whose out-of-screen direction is the model axis the given direction
    /// runs mostly along, on its side; null for a zero direction.
    /// </summary>
    public static string? Facing(double[] outOfScreen)
    {
        if (outOfScreen is not { Length: >= 3 }) return null;
        var axis = GeometryAxis.All.OrderByDescending(index => Math.Abs(outOfScreen[index])).First();
        return outOfScreen[axis] == 0 ? null : KindFacing(axis, Math.Sign(outOfScreen[axis]));
    }

    /// <summary>The standard kind that looks along the axis from its positive side.</summary>
    public static string? KindLookingAlong(int axis) => KindFacing(axis, 1);

    /// <summary>The first standard kind that draws the axis across the sheet; null when none does.</summary>
    public static string? KindWithAxisHorizontal(int axis) =>
        Standard.Where(entry => entry.Frame.HorizontalAxis == axis).Select(entry => entry.Kind).FirstOrDefault();

    /// <summary>The first standard kind that draws the axis in the sheet's plane.</summary>
    public static string? KindWithAxisInPlane(int axis) =>
        Standard.Where(entry => entry.Frame.ShowsPlaneNormalTo(axis)).Select(entry => entry.Kind).FirstOrDefault();

    /// <summary>+1 when the frame's normal axis points out of the screen at the viewer, -1 when into it.</summary>
    public static int OutOfScreenSign(ViewAxisFrame frame)
    {
        // The cross product of two model axes is the third, positive when they run in cyclic order.
        var cyclic = (frame.HorizontalAxis + 1) % 3 == frame.VerticalAxis ? 1 : -1;
        return frame.HorizontalSign * frame.VerticalSign * cyclic;
    }

    /// <summary>
    /// The frame of a view projected off <paramref name="parent"/> to the given side
    /// (<see cref="ViewProjectionDirections"/>): a sideways fold swaps the parent's horizontal
    /// axis with its normal, an up/down fold its vertical axis. First angle folds the other way.
    /// Any other direction leaves the parent's frame.
    /// </summary>
    public static ViewAxisFrame Unfolded(ViewAxisFrame parent, string direction, bool firstAngle)
    {
        var (sideways, toward) = direction switch
        {
            ViewProjectionDirections.RightOf => (true, 1),
            ViewProjectionDirections.LeftOf => (true, -1),
            ViewProjectionDirections.Above => (false, 1),
            ViewProjectionDirections.Below => (false, -1),
            _ => (true, 0),
        };
        if (toward == 0) return parent;
        var sign = -(firstAngle ? -toward : toward) * OutOfScreenSign(parent);
        return sideways
            ? new ViewAxisFrame(parent.HorizontalAxis, parent.NormalAxis, sign, parent.VerticalAxis, parent.VerticalSign)
            : new ViewAxisFrame(parent.VerticalAxis, parent.HorizontalAxis, parent.HorizontalSign, parent.NormalAxis, sign);
    }
}
