using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Whatever frame a reference holds a view in, expressed in this model's axes: the direction along the sheet, the direction up
/// it, and the direction out of it towards the viewer — and, where the viewed model is known, how much of it the frame has to
/// hold in sheet millimetres.
/// </summary>
public sealed record ReferenceViewFrame(double[] Across, double[] Up, double[] OutOfScreen, double[]? SpanMm = null)
{
    /// <summary>A view is called to face an axis once its direction holds that axis to within this cosine.</summary>
    public const double AxisAlignedCosine = 0.99;

    /// <summary>
    /// Every frame direction is a three-component model vector, and the camera block is this many
    /// squared.
    /// </summary>
    private const int Axes = 3;

    /// <summary>
    /// The frame a reference view holds, read off its own camera. It is the truth the drawing was placed by, not a reconstruction
    /// of what the named orientation was meant to mean.
    /// </summary>
    public static ReferenceViewFrame? Of(DdmView view)
    {
        // The camera is read as a row-major 3×3 block at the start of the array; anything shorter
        // than nine entries gives no frame rather than a partial one.
        double[] camera = view.ModelToView;
        if (camera is null || camera.Length < Axes * Axes) return null;

        // Columns 0, 1 and 2 of that block are the model's across, up and out-of-screen
        // directions, so the frame is the camera's rotation read column by column.
        return new ReferenceViewFrame(
            Column(camera, 0), Column(camera, 1), Column(camera, Axes - 1),
            SpanMm: Qa.Gates.ViewGeometry.ModelExtentMm(view));
    }

    /// <summary>The frame a STANDARD orientation holds a view in — across is the axis the drawing calls horizontal, up the one it
    /// calls vertical, and the normal points at the viewer. For a named orientation, where there is no camera to read.</summary>
    /// <remarks>No frame for a pictorial or a custom name.</remarks>
    public static ReferenceViewFrame? Named(string kind)
    {
        ViewAxisFrame? stated = StandardViewAxes.For(kind);
        if (stated is null) return null;

        return new ReferenceViewFrame(
            Along(stated.HorizontalAxis, stated.HorizontalSign),
            Along(stated.VerticalAxis, stated.VerticalSign),
            Along(stated.NormalAxis, StandardViewAxes.OutOfScreenSign(stated)));
    }

    /// <summary>With the page turned a quarter about the direction out of it: what was up now runs across, and what ran across
    /// now runs down.</summary>
    public ReferenceViewFrame QuarterTurned() => this with {Across = Up, Up = Across.Select(component => -component).ToArray()};

    /// <summary>True where the direction out of the view lies along one of the model's axes.</summary>
    public bool FacesAnAxis => OutOfScreen.Any(component => Math.Abs(component) >= AxisAlignedCosine);

    /// <summary>What the frame faces, named by the same standard the sheet layout uses.</summary>
    public string Facing => StandardViewAxes.Facing(OutOfScreen);

    /// <summary>Expressed in the frame: across ×, up ×, towards-the-viewer × — how much of a direction the frame shows, and how
    /// much of it the viewer is seeing from the front.</summary>
    public double[] Seen(double[] direction) =>
        [Dot(direction, Across), Dot(direction, Up), Dot(direction, OutOfScreen)];

    /// <summary>A direction given in the frame's own coordinates, as the model's — across along its across, up along its up, out
    /// of page towards the viewer along the normal. The inverse of <see cref="Seen"/>.</summary>
    public double[] Shown(double[] seen) => Enumerable.Range(0, Axes)
        .Select(axis => (seen[0] * Across[axis]) + (seen[1] * Up[axis]) + (seen[2] * OutOfScreen[axis])).ToArray();

    /// <summary>Whether two directions are parallel to within <see cref="AxisAlignedCosine"/>, run in either direction.</summary>
    public static bool Parallel(double[] one, double[] other) => Math.Abs(Dot(one, other)) >= AxisAlignedCosine;

    /// <summary>
    /// Column c of a row-major 3×3 matrix sits at c, c+3 and c+6; with column 2 of [a b c; d e f; g
    /// h i] that gives [c, f, i].
    /// </summary>
    private static double[] Column(double[] m, int column) => [m[column], m[column + Axes], m[column + (2 * Axes)]];

    /// <summary>
    /// A unit vector along one model axis, signed: axis 1 with sign -1 gives [0, -1, 0].
    /// </summary>
    private static double[] Along(int axis, int sign) =>
        Enumerable.Range(0, Axes).Select(index => index == axis ? sign : 0d).ToArray();

    /// <summary>
    /// Zip stops at the shorter array, so a shorter direction is dotted over its own length only.
    /// </summary>
    private static double Dot(double[] one, double[] other) => one.Zip(other, (a, b) => a * b).Sum();
}
