namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Which model axis a view looks along (<see cref="NormalAxis"/>) and which model axes it draws
/// across and up the sheet, each with the sign that turns a positive model offset into the
/// direction the view draws it. Axes are <see cref="GeometryAxis"/> indices; signs are +1 or -1.
/// </summary>
public sealed record ViewAxisFrame(int NormalAxis, int HorizontalAxis, int HorizontalSign, int VerticalAxis, int VerticalSign)
{
    /// <summary>Whether a plane normal to <paramref name="axis"/> shows as a line in this view: the axis lies in the view's plane.</summary>
    public bool ShowsPlaneNormalTo(int axis) => axis == HorizontalAxis || axis == VerticalAxis;

    /// <summary>The sign the view draws <paramref name="axis"/> with; 0 when the axis does not lie in the view's plane.</summary>
    public int SignFor(int axis) => axis == HorizontalAxis ? HorizontalSign : axis == VerticalAxis ? VerticalSign : 0;

    /// <summary>Whether a cut normal to <paramref name="axis"/> draws as a vertical line: the axis runs across the sheet.</summary>
    public bool CutLineIsVertical(int axis) => axis == HorizontalAxis;
}
