/*
 * Holds the measurements ShapeMath.From produces, as an immutable record with init-only
 * properties, plus derived views: longest extent, aspect ratio, axis names and a one-line Describe
 * text. The ten constructor values form a positional set that Deconstruct mirrors in the same
 * order. MinSectionConstancy and VaryingSectionAxis sit outside that set and are set by object
 * initializer. Empty carries a zeroed three-element ExtentsMm, so Describe's indexing and
 * LongestExtentMm still work on it, and axis -1, so both axis names read "none".
 */
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The model measured as geometry rather than as instructions: how many solid bodies it is, what it
/// occupies, how much of its bounding box it fills. Planar and curved face counts ride along.
/// </summary>
public sealed record ShapeSignature
{
    /// <summary>A signature that measured nothing: no solid bodies, zeroed extents and counts.</summary>
    /// <remarks>Never null where a signature is asked for; the document kind without geometry carries this.</remarks>
    public static readonly ShapeSignature Empty = new(
        0, 0d, new double[3], 0d, Array.Empty<double>(), 1d, -1, 0, 0, 0);

    /// <summary>Initialises a signature of the already-measured shape; <see cref="ShapeMath.From"/> is what builds it.</summary>
    public ShapeSignature(int SolidBodies, double VolumeMm3, double[] ExtentsMm, double FillRatio,
        double[] SectionBoxAreaProfileMm2, double MaxSectionConstancy, int ConstantSectionAxis,
        int PlanarFaces, int CurvedFaces, int Triangles)
    {
        // The parameters share the property names, so this. is what makes each line assign the
        // property rather than the parameter to itself.
        this.SolidBodies = SolidBodies;
        this.VolumeMm3 = VolumeMm3;
        // The array is stored as passed, not copied, so changing the caller's array afterwards
        // changes this signature's extents.
        this.ExtentsMm = ExtentsMm;
        this.FillRatio = FillRatio;
        this.SectionBoxAreaProfileMm2 = SectionBoxAreaProfileMm2;
        // This arrives already defaulted: From substitutes 1 when no axis scored above its -1
        // start, and Empty also passes 1.
        this.MaxSectionConstancy = MaxSectionConstancy;
        this.ConstantSectionAxis = ConstantSectionAxis;
        this.PlanarFaces = PlanarFaces;
        this.CurvedFaces = CurvedFaces;
        this.Triangles = Triangles;
        // These two are not constructor parameters, so they keep 1 and -1 (nothing measured)
        // unless an object initializer sets them after construction, as ShapeMath.From does.
        MinSectionConstancy = 1;
        VaryingSectionAxis = -1;
    }

    /// <summary>The solid bodies measured.</summary>
    public int SolidBodies { get; init; }
    /// <summary>The volume of every solid body together.</summary>
    public double VolumeMm3 { get; init; }
    /// <summary>Overall X/Y/Z extents of the shape, zeroed when there is no geometry.</summary>
    public double[] ExtentsMm { get; init; }
    /// <summary><see cref="VolumeMm3"/> over the bounding-box volume; zero when the box is degenerate.</summary>
    public double FillRatio { get; init; }

    /// <summary>One coarse axis-aligned slice per station, measured as bounding-box area.</summary>
    public double[] SectionBoxAreaProfileMm2 { get; init; }

    /// <summary>How constant the section is along the most constant axis: <c>1</c> is the same section area at every station.</summary>
    /// <remarks><see cref="ShapeMath"/> is the definition and its thresholds; this measures a tessellated body, so it is an estimate.</remarks>
    public double MaxSectionConstancy { get; init; }

    /// <summary><c>0..2</c> for X/Y/Z, or <c>-1</c> when there is no geometry.</summary>
    public int ConstantSectionAxis { get; init; }

    /// <summary>The faces that read as flat (<c>ISurface.IsPlane</c>).</summary>
    public int PlanarFaces { get; init; }
    /// <summary>The faces that read as curved.</summary>
    public int CurvedFaces { get; init; }
    /// <summary>Triangles read off the tessellation, up to the vertex bound.</summary>
    public int Triangles { get; init; }

    /// <summary>How constant the section is along the least constant axis; <c>1</c> when nothing was measured.</summary>
    public double MinSectionConstancy { get; init; } = 1;

    /// <summary>The axis along which the section changes most, or <c>-1</c> when there is no geometry.</summary>
    public int VaryingSectionAxis { get; init; } = -1;

    /// <summary>The longest overall extent.</summary>
    public double LongestExtentMm => ExtentsMm.Max();

    /// <summary>Bounding box's largest over smallest extent; zero when there is no geometry.</summary>
    /// <remarks>The <c>1e-9</c> guard keeps a degenerate, single-point extent from dividing by zero; it reports ratio <c>0</c> instead.</remarks>
    public double AspectRatio => SolidBodies == 0 || ExtentsMm.Min() <= 1e-9 ? 0 : ExtentsMm.Max() / ExtentsMm.Min();

    /// <summary>The axis across which the section does not change, for naming in a description.</summary>
    public string AxisName => NameOf(ConstantSectionAxis);

    /// <summary>
    /// Name of the least constant axis, "none" while VaryingSectionAxis is -1; Describe prints only
    /// AxisName.
    /// </summary>
    public string VaryingAxisName => NameOf(VaryingSectionAxis);

    /// <summary>
    /// Any value outside 0..2, including the -1 of a signature without geometry, maps to "none".
    /// </summary>
    private static string NameOf(int axis) =>
        axis switch
        {
            0 => "X",
            1 => "Y",
            2 => "Z",
            _ => "none",
        };

    /// <summary>
    /// Every number in Describe goes through here with its format string, unitless ratios such as
    /// fill and constancy included.
    /// </summary>
    private static string Mm(double value, string format) => NumberTokens.Text(value, format);

    /// <summary>Human-facing prose; every number goes through <see cref="NumberTokens"/>.</summary>
    public string Describe() =>
        $"bodies={SolidBodies} volume={Mm(VolumeMm3, "F1")}mm3 " +
        $"bbox={Mm(ExtentsMm[0], "F1")}x{Mm(ExtentsMm[1], "F1")}x{Mm(ExtentsMm[2], "F1")}mm " +
        $"fill={Mm(FillRatio, "F3")} maxSectionConstancy={Mm(MaxSectionConstancy, "F3")} (axis {AxisName}) " +
        $"faces(planar/curved)={PlanarFaces}/{CurvedFaces} tris={Triangles} " +
        $"sectionBoxAreas=[{string.Join(", ", SectionBoxAreaProfileMm2.Select(a => Mm(a, "F0")))}]";

    /// <summary>Splits the signature back into the values it was constructed from.</summary>
    public void Deconstruct(out int SolidBodies, out double VolumeMm3, out double[] ExtentsMm, out double FillRatio,
        out double[] SectionBoxAreaProfileMm2, out double MaxSectionConstancy, out int ConstantSectionAxis,
        out int PlanarFaces, out int CurvedFaces, out int Triangles)
    {
        // Order matches the constructor; MinSectionConstancy and VaryingSectionAxis are left out,
        // so a positional round trip through Deconstruct and the constructor resets them to 1 and
        // -1.
        SolidBodies = this.SolidBodies;
        VolumeMm3 = this.VolumeMm3;
        // Hands out the stored array itself, so writing to it alters this signature.
        ExtentsMm = this.ExtentsMm;
        FillRatio = this.FillRatio;
        // Like ExtentsMm, the profile array is returned as the same reference.
        SectionBoxAreaProfileMm2 = this.SectionBoxAreaProfileMm2;
        MaxSectionConstancy = this.MaxSectionConstancy;
        ConstantSectionAxis = this.ConstantSectionAxis;
        PlanarFaces = this.PlanarFaces;
        CurvedFaces = this.CurvedFaces;
        Triangles = this.Triangles;
    }
}
