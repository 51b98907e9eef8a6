using System;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The model→sketch-plane axis convention SolidWorks applies to the three
/// standard reference planes, MEASURED on a live SolidWorks 2025 document
/// rather than assumed.
///
/// <para>It speaks in MODEL-SPACE axes — "+Z", "+Y", "+X" — because that is
/// the vocabulary a feature direction is stated in, so it is accepted and
/// reported there.</para>
/// </summary>
public static class StandardPlaneConvention
{
    /// <summary>The three top-level planes, in the convention's stated order.</summary>
    public static readonly PlaneAxes[] All =
    [
        new("front", SketchXMapsTo: "+X", SketchYMapsTo: "+Y", Normal: "+Z"),
        new("top", SketchXMapsTo: "+X", SketchYMapsTo: "−Z", Normal: "+Y"),
        new("right", SketchXMapsTo: "−Z", SketchYMapsTo: "+Y", Normal: "+X"),
    ];

    private const string AxisConvention =
        "DIRECTION (live-measured, SW 2025): with flipDirection unset, a BOSS grows "
        + "ALONG the sketch plane's normal (front→+Z, top→+Y, right→+X) and a CUT drives "
        + "AGAINST it (front→−Z, top→−Y, right→−X). Boss and cut are OPPOSITE on every "
        + "plane — do not assume a cut follows the boss you just made. A part whose "
        + "footprint came from a 'top' sketch lives in −Z. Getting this wrong does not "
        + "error: the material is built in empty space and SolidWorks silently leaves "
        + "you a SECOND, disconnected solid body.";

    /// <summary>
    /// The directions the convention explains, as one terse paragraph.
    /// </summary>
    public const string DirectionGuidance =
        "DIRECTION (live-measured, SW 2025): with flipDirection unset, a BOSS grows "
        + "ALONG the sketch plane's normal (front→+Z, top→+Y, right→+X) and a CUT drives "
        + "AGAINST it (front→−Z, top→−Y, right→−X). Boss and cut are OPPOSITE on every "
        + "plane — do not assume a cut follows the boss you just made. A part whose "
        + "footprint came from a 'top' sketch lives in −Z. Getting this wrong does not "
        + "error: the material is built in empty space and SolidWorks silently leaves "
        + "you a SECOND, disconnected solid body. create_cut_extrude RESOLVES this for "
        + "you: when the direction it takes first removes no material, it retries the "
        + "opposite one and reports which it used. So OMIT flipDirection unless you "
        + "specifically mean the direction named above — do NOT probe the body first "
        + "to decide it. Passing it is an explicit override the host honours.";

    /// <summary>
    /// Guidance for a feature that has NOTHING to resolve against (a point
    /// datum has no body yet). Deliberately free of the resolution clause.
    /// </summary>
    public const string OffsetDirectionGuidance =
        "DIRECTION (live-measured): with flipOffset unset the plane sits along "
        + "reference1's OWN normal — front→+Z, top→+Y, right→+X — never global up; a "
        + "NEGATIVE offsetMm is the other side. Nothing corrects this for you: there is "
        + "no body to measure against.";

    /// <summary>Guidance for create_boss_extrude: there the resolution is applied
    /// by the tool, so the wording names what the tool decides rather than
    /// asking the caller to.</summary>
    public const string BossDirectionGuidance =
        "DIRECTION (live-measured, SW 2025): with flipDirection unset, a BOSS grows "
        + "ALONG the sketch plane's normal (front→+Z, top→+Y, right→+X) and a CUT drives "
        + "AGAINST it (front→−Z, top→−Y, right→−X). Boss and cut are OPPOSITE on every "
        + "plane — do not assume a cut follows the boss you just made. A part whose "
        + "footprint came from a 'top' sketch lives in −Z. Getting this wrong does not "
        + "error: the material is built in empty space and SolidWorks silently leaves "
        + "you a SECOND, disconnected solid body. create_boss_extrude COMPUTES this for "
        + "you on a standard-plane sketch: it measures where the body actually is and "
        + "reverses the default when the swept volume would miss it entirely. So OMIT "
        + "flipDirection unless you specifically mean the direction it names — passing "
        + "it is an explicit override the host honours, and it DISABLES the correction.";

    /// <summary>
    /// The standard-plane sketch axes in model space, as guidance text.
    /// </summary>
    public const string SketchAxisGuidance =
        "Standard-plane axes in MODEL space (live-measured, SW 2025): front → sketch +x=+X, "
        + "+y=+Y (normal +Z); top → sketch +x=+X, +y=−Z (normal +Y); right → sketch +x=−Z, "
        + "+y=+Y (normal +X). NOTE the sign trap: a 'top' sketch's +y runs NEGATIVE Z, so "
        + "a footprint drawn at y=0..90 on 'top' occupies model Z=0..−90. Anything you "
        + "later add on the 'front' plane must reach into −Z to touch it (see flipDirection "
        + "on create_boss_extrude/create_cut_extrude).";

    /// <summary>
    /// Floating-point noise allowance for the material interval in
    /// <see cref="ClassifyReach"/>: an overlap within this band of zero is
    /// neither a reach nor a miss.
    /// </summary>
    public const double MaterialOverlapToleranceMm = 1e-3;

    /// <summary>
    /// Per-component tolerance for matching a sketch plane's normal against the
    /// convention's three unit axes. Sketches on a face or a user plane can share
    /// a standard plane's normal, which <see cref="PlaneOriginToleranceMeters"/>
    /// exists to tell apart.
    /// </summary>
    public const double PlaneNormalMatchTolerance = 1e-3;

    /// <summary>
    /// Origins are compared in meters: 1e-6 m is one micron on each component, tight enough that a
    /// parallel face offset by any real distance is rejected.
    /// </summary>
    public const double PlaneOriginToleranceMeters = 1e-6;

    /// <summary>
    /// The axis a boss grows along by default on the named standard plane, or
    /// null for any other plane name.
    /// </summary>
    public static string? DefaultBossGrowthAxis(string plane)
    {
        if (string.IsNullOrWhiteSpace(plane)) return null;
        foreach (var convention in All)
        {
            // Plane names match case-insensitively after trimming, so " Top " yields "+Y".
            if (string.Equals(convention.Plane, plane.Trim(), StringComparison.OrdinalIgnoreCase))
                return convention.Normal;
        }
        return null;
    }

    /// <summary>
    /// Parses an axis the way the convention writes it. Accepts "+Z"/"-Z" and
    /// "−Z" (the unicode minus SolidWorks guidance uses). Returns null on
    /// anything else, so a caller falls back to its own status rather than
    /// guessing.
    /// </summary>
    public static AxisDirection? ParseAxis(string? axis)
    {
        if (axis is null) return null;
        string trimmed = axis.Trim();
        // Exactly a sign followed by a letter; "Z", "+Z1" or "++Z" are all rejected.
        if (trimmed.Length != 2) return null;

        // Both the ASCII hyphen and the Unicode minus the convention table uses parse as negative.
        int sign = trimmed[0] switch
        {
            '+' => 1,
            '−' or '-' => -1,
            _ => 0,
        };
        if (sign == 0) return null;

        int index = char.ToUpperInvariant(trimmed[1]) switch
        {
            'X' => 0,
            'Y' => 1,
            'Z' => 2,
            _ => -1,
        };
        return index < 0 ? null : new AxisDirection(index, sign);
    }

    public static string FormatAxis(AxisDirection axis)
    {
        string sign = axis.Sign < 0 ? "−" : "+";
        // Any index other than 0 or 1 formats as Z, matching UnitVector.
        string letter = axis.Index switch { 0 => "X", 1 => "Y", _ => "Z" };
        return sign + letter;
    }

    /// <summary>
    /// The direction a boss will grow given a sketch on <paramref name="plane"/>
    /// and the caller's <c>flipDirection</c>: an explicit override flips the
    /// default and is the only thing that can.
    /// </summary>
    public static AxisDirection? BossGrowthDirection(string plane, bool flipDirection)
    {
        var normal = ParseAxis(DefaultBossGrowthAxis(plane));
        if (normal is null) return null;
        // Flipping keeps the axis and negates the sign, e.g. "top" with flip gives −Y.
        return flipDirection ? new AxisDirection(normal.Value.Index, -normal.Value.Sign) : normal;
    }

    /// <summary>
    /// Identifies which of the standard planes a sketch was drawn on, read out
    /// of the sketch's own frame.
    ///
    /// <para>A standard-plane sketch has its origin at (0,0,0); the z-axis
    /// (= x × y) then selects the plane. This can only ever say "this sketch
    /// sits where a <i>named</i> standard plane would" — a sketch on a user
    /// plane or datum that happens to match would be identified as that
    /// standard plane.</para>
    ///
    /// <para>The origin check matters as much as the normal: a sketch on a
    /// face parallel to a standard plane shares its normal but not its
    /// origin.</para>
    /// </summary>
    public static string? IdentifyStandardPlane(Vec3 sketchOriginMeters, Vec3 sketchXAxis, Vec3 sketchYAxis)
    {
        // Origin is checked first: a sketch on a face parallel to a standard plane shares its
        // normal and must be rejected here.
        if (Math.Abs(sketchOriginMeters.X) > PlaneOriginToleranceMeters
            || Math.Abs(sketchOriginMeters.Y) > PlaneOriginToleranceMeters
            || Math.Abs(sketchOriginMeters.Z) > PlaneOriginToleranceMeters)
            return null;

        // Normalizing lets non-unit sketch axes still match; an antiparallel normal (e.g. −Z)
        // matches no plane, since each entry lists only its positive normal.
        var normal = Cross(sketchXAxis, sketchYAxis).Normalized();
        foreach (var convention in All)
        {
            var axis = ParseAxis(convention.Normal);
            if (axis is null) continue;

            var unit = UnitVector(axis.Value);
            if (Math.Abs(unit.X - normal.X) <= PlaneNormalMatchTolerance
                && Math.Abs(unit.Y - normal.Y) <= PlaneNormalMatchTolerance
                && Math.Abs(unit.Z - normal.Z) <= PlaneNormalMatchTolerance)
                return convention.Plane;
        }
        return null;
    }

    /// <summary>
    /// Unknown is 0 so a default-initialised value makes no claim.
    /// </summary>
    public enum MaterialReach
    {
        /// <summary>The swept volume overlaps the part.</summary>
        Reaches = 1,
        /// <summary>The swept volume and the part have no common volume.</summary>
        Misses = 2,
        /// <summary>Unmeasured, or the overlap is within the noise tolerance.</summary>
        Unknown = 0,
    }

    /// <summary>
    /// Whether a swept volume reaches the material, along a direction the
    /// caller supplied INSTEAD of deriving from the sketch's own plane.
    /// </summary>
    public static MaterialReach ClassifyReach(
        AxisDirection growth, double depthMm, bool unbounded,
        double materialMinMm, double materialMaxMm)
    {
        // A NaN/Inf bound slips past every ordered comparison below as FALSE,
        // so a caller holding a degenerate material extent would reach the
        // classification on an inverted interval and could be told Reaches.
        // Refusing here keeps the contract — Unknown means "no claim".
        if (!double.IsFinite(materialMinMm) || !double.IsFinite(materialMaxMm) || materialMaxMm < materialMinMm)
            return MaterialReach.Unknown;

        // The contract is depth>0 (mm) or unbounded. A NaN or a non-positive
        // bounded depth would misclassify, so it is refused here.
        if (!unbounded && (!double.IsFinite(depthMm) || depthMm <= 0))
            return MaterialReach.Unknown;

        // The swept interval lies on the growth axis measured from the sketch plane at 0, in mm,
        // the same frame as the material bounds.
        double maxA, minA;
        if (growth.Sign > 0)
        {
            minA = 0;
            maxA = unbounded ? double.PositiveInfinity : depthMm;
        }
        else
        {
            minA = unbounded ? double.NegativeInfinity : -depthMm;
            maxA = 0;
        }

        // Interval intersection rather than "do the signs agree": the latter
        // calls a 4mm pad on a face that stands 9mm proud a REACH, because the
        // stamped face is INSIDE the material at −5 and only its far end escapes.
        double overlap = System.Math.Min(maxA, materialMaxMm) - System.Math.Max(minA, materialMinMm);

        // The band is ±0.001 mm, so a part that merely touches the sketch plane (overlap 0) stays
        // Unknown rather than Reaches.
        if (overlap > MaterialOverlapToleranceMm) return MaterialReach.Reaches;
        if (overlap < -MaterialOverlapToleranceMm) return MaterialReach.Misses;
        return MaterialReach.Unknown;
    }

    /// <summary>
    /// Any index other than 0 or 1 is treated as Z, as in FormatAxis.
    /// </summary>
    public static Vec3 UnitVector(AxisDirection axis) => axis.Index switch
    {
        0 => new Vec3(axis.Sign, 0, 0),
        1 => new Vec3(0, axis.Sign, 0),
        _ => new Vec3(0, 0, axis.Sign),
    };

    /// <summary>Cross product; for a sketch frame, SketchX × SketchY is the
    /// plane normal.</summary>
    private static Vec3 Cross(Vec3 a, Vec3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    /// <summary>A standard plane and the model axes its sketch x, sketch y and
    /// normal map to.</summary>
    public readonly record struct PlaneAxes(string Plane, string SketchXMapsTo, string SketchYMapsTo, string Normal);

    /// <summary>Index 0 = X, 1 = Y, 2 = Z; Sign is +1 or −1.</summary>
    public readonly record struct AxisDirection(int Index, int Sign);
}
