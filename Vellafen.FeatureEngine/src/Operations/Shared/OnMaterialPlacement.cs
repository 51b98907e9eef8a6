using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>What one checked position resolved to.</summary>
public readonly record struct OnMaterialPlacementResult(
    OnMaterialVerdict Verdict,
    SketchPointM Centre,
    string? Note);

/// <summary>
/// Whether a HOLE's drawn position is on solid material, and where to put it when the
/// agent did not choose a position and it is not.
///
/// <para>
/// A position defaults to the face's centre. Where that centre holds no material, a cut
/// there bites nothing; such a position is reported, and a default one is moved clear
/// onto the material when a probe confirms the new spot.
/// </para>
/// </summary>
public static class OnMaterialPlacement
{
    /// <summary>
    /// The clearance a moved position is given beyond the nearest material point, in
    /// diameters.
    /// </summary>
    public const double ClearanceInDiameters = 1d;

    /// <summary>
    /// Folds one checked position's verdict into the table's outcome. A position on
    /// material, or moved onto it, makes an unchecked outcome on-material; an unchecked
    /// position resets it; every other verdict leaves it as it was.
    /// </summary>
    public static PlacementMaterial Accumulate(PlacementMaterial soFar, OnMaterialVerdict verdict)
    {
        // Arms are tried in order: Unchecked resets first, and OnMaterial or Moved only raises an
        // Unchecked outcome, so an existing non-Unchecked outcome is kept.
        return verdict switch
        {
            OnMaterialVerdict.Unchecked => PlacementMaterial.Unchecked,
            OnMaterialVerdict.OnMaterial or OnMaterialVerdict.Moved
                when soFar == PlacementMaterial.Unchecked
                => PlacementMaterial.OnMaterial,
            _ => soFar,
        };
    }

    /// <summary>
    /// Resolves the position a hole will be drawn at against the material its FACE holds.
    ///
    /// <para>
    /// Returns <see cref="OnMaterialVerdict.Unchecked"/> when there is no face or frame,
    /// or when the probe cannot tell whether the position is on material.
    /// </para>
    ///
    /// <para>
    /// <paramref name="centreWasRequested"/> gates the MOVE only, never the verdict:
    /// moving a position the agent chose would undo its own choice.
    /// </para>
    /// </summary>
    public static OnMaterialPlacementResult Resolve(
        IFace2? face,
        SketchDatum.Frame? frame,
        SketchPointM centre,
        double diameterM,
        bool centreWasRequested)
    {
        if (face is null || frame is null)
        {
            return new OnMaterialPlacementResult(OnMaterialVerdict.Unchecked, centre, null);
        }

        // Source is null when the probe can't decide, false when a hit is on material, and true
        // when a miss was found.
        var (source, miss) = Probe(face, frame.Value, centre);
        if (source is null)
        {
            return new OnMaterialPlacementResult(OnMaterialVerdict.Unchecked, centre, null);
        }
        // No miss means the position is on material and stays where it is.
        if (source == false)
        {
            return new OnMaterialPlacementResult(OnMaterialVerdict.OnMaterial, centre, null);
        }

        var probedMm = MmOf(frame.Value, centre);
        var voidVerdict = new OnMaterialPlacementResult(
            OnMaterialVerdict.OverVoid,
            centre,
            FaceVoidCheck.Describe(miss!.Value, probedMm.X, probedMm.Y, probedMm.Z));

        // A diameter near zero gives no clearance step, so the position is reported instead of
        // moved.
        if (centreWasRequested || diameterM <= 1e-9) return voidVerdict;

        // The nearest on-face point comes back in model mm and is turned into sketch coordinates
        // before stepping.
        var clearOf = ClearOf(
            SketchDatum.ModelToSketch(frame.Value, NearestModelM(miss!.Value)),
            centre,
            diameterM);
        // The move is accepted only when a second probe confirms material at the new spot; an
        // unknown result or another miss keeps the void verdict.
        if (Probe(face, frame.Value, clearOf).Source != false) return voidVerdict;

        return new OnMaterialPlacementResult(
            OnMaterialVerdict.Moved,
            clearOf,
            "the face's centre holds no material, so the default position was moved to " +
            $"({UnitConvert.MetersToMm(clearOf.XM):F1}, {UnitConvert.MetersToMm(clearOf.YM):F1}) mm on the " +
            "face — pass positionXMm/positionYMm to choose the position yourself");
    }

    /// <summary>
    /// <paramref name="nearest"/>, pushed a further <see cref="ClearanceInDiameters"/>
    /// diameters in the direction from <paramref name="from"/> towards it. When the two
    /// coincide there is no direction to choose, and the nearest point itself is the answer.
    /// </summary>
    internal static SketchPointM ClearOf(SketchPointM nearest, SketchPointM from, double diameterM)
    {
        // Example: nearest (3,4) mm from (0,0) with a 2 mm diameter gives (4.2,5.6).
        var step = nearest.Minus(from);
        double length = Math.Sqrt(step.XM * step.XM + step.YM * step.YM);
        // Coincident points give no direction, and dividing by a zero length would give NaN.
        if (length <= 1e-9) return nearest;
        double scale = diameterM * ClearanceInDiameters;
        return nearest.Plus(new SketchPointM(step.XM / length * scale, step.YM / length * scale));
    }

    private static (bool? Source, FaceMiss? Miss) Probe(
        IFace2 face,
        SketchDatum.Frame frame,
        SketchPointM centre)
    {
        // The probe takes model coordinates in mm, so the sketch point goes through the frame and
        // then unit conversion.
        var mm = MmOf(frame, centre);
        return (FaceVoidCheck.TryFindMiss(face, mm.X, mm.Y, mm.Z, out var miss), miss);
    }

    private static Vec3 MmOf(SketchDatum.Frame frame, SketchPointM centre)
    {
        var modelM = SketchDatum.SketchToModel(frame, centre);
        return new Vec3(
            UnitConvert.MetersToMm(modelM.X),
            UnitConvert.MetersToMm(modelM.Y),
            UnitConvert.MetersToMm(modelM.Z));
    }

    private static Vec3 NearestModelM(FaceMiss miss)
    {
        var nm = miss.NearestOnFaceMm;
        return new Vec3(
            UnitConvert.MmToMeters(nm[0]),
            UnitConvert.MmToMeters(nm[1]),
            UnitConvert.MmToMeters(nm[2]));
    }
}
