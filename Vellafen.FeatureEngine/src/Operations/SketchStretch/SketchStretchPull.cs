using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using System.Globalization;

namespace Vellafen.FeatureEngine.Operations.SketchStretch;

/// <summary>
/// The anchor is a POINT, but what the stretch MOVES is a side of the
/// geometry, and the two are on OPPOSITE SIDES. Stretch pins one side at
/// the anchor coordinate and translates every entity lying beyond it in the
/// pull direction.
/// </summary>
public readonly record struct SketchStretchPull(
    bool AlongY, double AnchorMm, double DeltaMm)

{
    /// <summary>
    /// A segment whose extreme lies within 0.01 mm of the anchor counts as sitting on it and stays
    /// fixed.
    /// </summary>
    private const double OnAnchorToleranceMm = 0.01;

    /// <summary>
    /// Pull along whichever axis the delta travels; for a diagonal delta
    /// the dominant axis decides the orientation.
    /// </summary>
    public static SketchStretchPull From(
        double baseXMm, double baseYMm, double destXMm, double destYMm)
    {
        var dx = destXMm - baseXMm;
        var dy = destYMm - baseYMm;
        // Ties go to X. For example, base (0,0) to dest (20,20) pulls along x with a delta of 20.
        return Math.Abs(dy) > Math.Abs(dx)
            ? new SketchStretchPull(AlongY: true, AnchorMm: baseYMm, DeltaMm: dy)
            : new SketchStretchPull(AlongY: false, AnchorMm: baseXMm, DeltaMm: dx);
    }

    /// <summary>
    /// Only the dominant component is tested, so a pull that is near zero on both axes counts as
    /// zero.
    /// </summary>
    public bool IsZero => Math.Abs(DeltaMm) < 1e-9;

    public string AxisName => AlongY ? "y" : "x";

    /// <summary>
    /// The displacement the stretch is expected to apply, as a <see cref="SketchTransform"/>
    /// so the caller can verify what actually moved.
    /// </summary>
    internal SketchTransform AsTransform(double deltaXMm, double deltaYMm)
    {
        var dxM = UnitConvert.MmToMeters(deltaXMm);
        var dyM = UnitConvert.MmToMeters(deltaYMm);
        // The struct is copied into a local, because a lambda in a struct cannot capture this.
        var pull = this;
        return new SketchTransform(
            string.Create(CultureInfo.InvariantCulture,
                $"stretched by ({deltaXMm:0.###}, {deltaYMm:0.###}) mm beyond {AxisName}={pull.AnchorMm:0.###} mm"),
            point =>
            {
                var coord = UnitConvert.MetersToMm(pull.AlongY ? point.YM : point.XM);
                // A point is a zero-width span, so the same Moves rule decides it: a point 0.005
                // mm past the anchor stays put.
                return pull.Moves(coord, coord)
                    ? new SketchPointM(point.XM + dxM, point.YM + dyM)
                    : point; // held against the anchor
            },
            1.0);
    }

    /// <summary>True when a segment whose along-pull span is [min, max] lies on the moving side.</summary>
    public bool Moves(double minMm, double maxMm)
    {
        if (IsZero) return false;
        // Positive pulls move whatever extends past the anchor; negative pulls move whatever
        // extends before it. For example, with anchor 10 and delta +30, the span [0, 20] moves
        // because 20 > 10.01.
        return DeltaMm > 0 ? maxMm > AnchorMm + OnAnchorToleranceMm : minMm < AnchorMm - OnAnchorToleranceMm;
    }
}
