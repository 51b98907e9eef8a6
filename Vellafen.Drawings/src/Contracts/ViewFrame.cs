namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Which way a view is looking: the axis that runs from the camera into the
/// part, and the axis that runs along the top edge of the view.
///
/// <para>
/// Both are signed unit vectors over the model's axes.  <see cref="Direction"/>
/// is the view's normal and <see cref="Up"/> the way up the screen.
/// </para>
/// </summary>
public readonly record struct ViewFrame(int Dx, int Dy, int Dz, int Ux, int Uy, int Uz)
{
    /// <summary>
    /// Exactly one component is expected to be non-zero and equal to 1 or -1, and the axis and sign
    /// members below rely on that.
    /// </summary>
    public (int X, int Y, int Z) Direction => (Dx, Dy, Dz);
    public (int X, int Y, int Z) Up => (Ux, Uy, Uz);

    /// <summary>The view's X axis: <c>Direction x Up</c>.</summary>
    public (int X, int Y, int Z) Right => (Dy * Uz - Dz * Uy, Dz * Ux - Dx * Uz, Dx * Uy - Dy * Ux);

    /// <summary>0, 1 or 2 - the axis the view is looking along.</summary>
    public int DirectionAxis => AxisOf(Direction);

    /// <summary>
    /// The negated sum of the direction's components: +1 when the view looks down a negative axis, -1 when it looks down a positive one.
    /// </summary>
    public int ViewSign => -(Dx + Dy + Dz);

    /// <summary>The axis that runs along the screen horizontally.</summary>
    public int HorizontalAxis => AxisOf(Right);

    /// <summary>Which way the <see cref="HorizontalAxis"/> reads across the screen.</summary>
    public int HorizontalSign => Right.X + Right.Y + Right.Z;

    /// <summary>The axis that runs up the screen.</summary>
    public int VerticalAxis => AxisOf(Up);
    /// <summary>
    /// Which way the vertical axis reads up the screen, +1 or -1 under the single-axis rule.
    /// </summary>
    public int VerticalSign => Ux + Uy + Uz;

    /// <summary>Both in-screen axes, horizontal first.</summary>
    public int[] PlaneAxes => new[] { HorizontalAxis, VerticalAxis };

    /// <summary>
    /// Whether the other frame looks along the same direction, whichever way is up.
    /// </summary>
    public bool LooksAlong(ViewFrame other) => Dx == other.Dx && Dy == other.Dy && Dz == other.Dz;

    /// <summary>
    /// The first non-zero component gives the axis, and an all-zero vector reads as axis 2.
    /// </summary>
    private static int AxisOf((int X, int Y, int Z) v) => v.X != 0 ? 0 : v.Y != 0 ? 1 : 2;
}
