using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Operations.BoltCircle;

/// <summary>
/// Cuts a ring of evenly spaced holes into one face. The pitch radius is either taken from the
/// caller, and then refused rather than changed when it does not fit, or derived from the face and
/// then walked inward until the whole ring lies on it.
/// </summary>
public sealed class BoltCircleExecutor : FeatureOperatorBase<BoltCircleSpec>
{
    /// <summary>
    /// Both fractions are 0.30, so on an axis-aligned 40 x 20 x 0 mm face with an area of 800 mm²
    /// the extent rule gives 20/2 x 0.3 = 3 mm and the area rule gives sqrt(800/π) x 0.3 ≈ 4.8 mm.
    /// The smaller value, 3 mm, wins.
    /// </summary>
    public const double DefaultPcdFraction  = 0.30;
    public const double AreaPcdFraction     = 0.30;
    /// <summary>
    /// The derivation in this file never applies these two bounds; only MinAutoPcdM is used, as the
    /// fallback when nothing can size the ring.
    /// </summary>
    public const double MaxAutoPcdM         = 0.025;
    public const double MinAutoPcdM         = 0.005;
    public const double DefaultHoleDiameterM = 0.006;

    // "The new bolt circle" names the ring this call creates, so a caller whose recovery is to
    // RE-RUN a refusal never reads that as "the body we just built".
    private const string NewRing = "the new bolt circle";

    // When the pitch radius is auto-sized and the ring does not lie wholly on the face, walk the
    // radius inward by this factor until it does. 0.85 trims the radius by 15% a step.
    private const double PcdShrinkStep = 0.85;
    /// <summary>
    /// How far short of its full length a normal's largest component may fall in BoxMeasuresFacePlane.
    /// </summary>
    public const double AxisDominanceTolerance = 1e-6;

    protected override GeometricEffect ExpectedEffect => GeometricEffect.RemovesMaterial;

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, BoltCircleSpec spec)
    {
        // Either field is enough here. Which one applies to which document type is settled later
        // in ExecuteCore.
        if (string.IsNullOrWhiteSpace(spec.FacePid) && string.IsNullOrWhiteSpace(spec.FaceSelector))
        {
            // The face is the whole input here. Say which field is missing and the exact values
            // that need no lookup.
            return PreconditionResult.Fail(
                "create_bolt_circle requires a target face — pass faceSelector (Part) or facePid.",
                "Autonomous build: pass faceSelector='top'. Otherwise call get_selection and pass items[0].pid as facePid.");
        }
        if (spec.Count < 2)
            return PreconditionResult.Fail(
                "Count must be ≥ 2.",
                "Pass count=6 for a 6-hole bolt circle.");

        // A ring pointed at a component that does not exist in an assembly is refused rather than
        // built on whatever part happens to be open.
        var componentGate = DocumentContext.RequireComponentPathInAssembly(
            doc, "create_bolt_circle", spec.ComponentPath, "the bolt circle");
        if (!componentGate.IsMet)
            return componentGate;

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Passes a null document, so it is only safe for checks that do not touch the document. The
    /// component gate does take the document, which this call gives as null.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(BoltCircleSpec spec) => CheckPreconditions(doc: null!, spec);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, BoltCircleSpec spec)
    {
        if (DocumentContext.IsPart(doc))
        {
            if (!FaceTargetResolver.TryResolve(doc, spec.FacePid, spec.FaceSelector,
                    "create_bolt_circle", FaceTargetFields.Default, out var resolvedFace, out var refusal))
                return refusal;
            if (string.IsNullOrWhiteSpace(resolvedFace.FacePid))
                return OperationResult.PreconditionFailed(
                    "create_bolt_circle resolved a target face but could not derive a persistent reference for it.",
                    "Call locate_face to confirm the face, or pass an explicit facePid, then retry.");
            // From this point on FacePid is always set on Parts, and every later face lookup keys
            // on it alone.
            spec = spec with { FacePid = resolvedFace.FacePid };
        }
        else if (string.IsNullOrWhiteSpace(spec.FacePid))
        {
            return OperationResult.PreconditionFailed(
                "create_bolt_circle needs a facePid on this document — faceSelector is supported only in Part documents. " +
                "In an Assembly, select the component face, pass its facePid, and set componentPath.",
                "Provide facePid (+ componentPath for assemblies), then retry.");
        }

        // A Simple ring is cut to the resolved hole diameter, so a size that cannot be trusted is
        // refused before anything is built.
        if (spec.HoleFamily == HoleFamily.Simple)
        {
            var sizeGate = HoleSizeTarget.RefuseImplausible("create_bolt_circle", NewRing,
                UsesHoleWizardRing(spec)
                    ? HoleSizeSeed.HoleWizardSize
                    : HoleSizeSeed.Default,
                ResolveSimpleHoleDiameterMetres(spec), spec.HoleDiameterKey);
            if (sizeGate is not null)
                return sizeGate;
        }

        // Returns 0 when nothing can measure the face, so the guard below is what stops a
        // zero-radius ring.
        var pcd = ResolvePcdMetres(doc, spec);
        // A caller radius of zero or less never reaches here as caller-specified. The overlap test
        // refuses it anyway with "must be greater than zero".
        if (!spec.CallerSpecifiedPcd && pcd <= 0)
            return OperationResult.PreconditionFailed(
                "Could not derive a bolt-circle pitch radius from the target face — its extents and area both " +
                "read as zero, so there is nothing to size a ring against.",
                "Pass pcdRadiusMm or pcdDiameterMm explicitly, or select a face the tool can measure.");

        // A caller-chosen pitch radius is a contract the ring is built to. A chosen radius whose holes
        // overlap or leave the face is refused with what went wrong rather than silently shrunk.
        if (spec.CallerSpecifiedPcd && !ExplicitRingFits(doc, spec, pcd,
                ResolveSimpleHoleDiameterMetres(spec), out var overrideFailure))
            return OperationResult.PreconditionFailed(
                $"create_bolt_circle: {overrideFailure}",
                "Pick a pitch radius that keeps every hole inside the face, or reduce the hole diameter or the hole count.");

        // Shrinking only ever makes the radius smaller, and it falls back to the input radius when
        // no smaller radius fits.
        if (!spec.CallerSpecifiedPcd)
        {
            // Clamp the auto-sized pitch radius so the FULL ring — every hole, not just its centre
            // line — sits wholly on the face.
            pcd = ShrinkPcdUntilRingFitsFace(doc, spec.FacePid, pcd, spec.Count,
                ResolveSimpleHoleDiameterMetres(spec));
        }

        var startRad = UnitConvert.DegreesToRadians(spec.StartAngleDeg);

        // A Toolbox family hole cannot be modelled as a Cut-Extrude from a bare circle — a counterbore's
        // step, or a countersink's 90° cone, has no depiction in the flat sketch-and-cut build.
        if (spec.HoleMethod == BoltCircleHoleMethod.CutExtrude && spec.HoleFamily != HoleFamily.Simple)
            return OperationResult.ValidationFailed(
                $"holeMethod='cutExtrude' cannot produce a {spec.HoleFamily} hole — a Cut-Extrude has no " +
                "thread, counterbore or countersink geometry. Pass holeMethod='holeWizard' for a Toolbox family, or holeFamily='Simple' for plain drilled holes.");

        if (!UsesHoleWizardRing(spec))
            return ExecuteSketchAndCut(doc, spec, pcd, startRad,
                ResolveSimpleHoleDiameterMetres(spec));
        // The wizard path runs no Simple-size gate or fit check of its own beyond those above. Its
        // Simple size string comes from WizardRingSize.
        return ExecuteWizardRing(doc, spec, pcd, startRad);
    }

    // HoleWizard drills accurate Toolbox fasteners, but in an assembly it creates geometry on the
    // top-level assembly rather than inside the target part. Simple bolt circles therefore stay on
    // the explicit sketch + plain Cut-Extrude path.
    public static bool UsesHoleWizardRing(BoltCircleSpec spec)
        => spec.HoleMethod == BoltCircleHoleMethod.HoleWizard
           || (spec.HoleMethod != BoltCircleHoleMethod.CutExtrude && spec.HoleFamily != HoleFamily.Simple);

    /// <summary>
    /// The returned message and notes report the ring centre that was really used, which is either
    /// the measured face centre or the sketch origin.
    /// </summary>
    private static IOperationResult ExecuteSketchAndCut(
        IModelDoc2 doc, BoltCircleSpec spec, double pcdM, double startRad, double diameterM)
    {
        // The circles-on-the-face sketch and the Cut-Extrude go INTO the part.
        using var editScope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!editScope.Success)
            return editScope.FailureResult!;

        var ringSketchPoints = RingCentresInSketchSpace(spec.Count, pcdM, startRad);
        // The face is measured in the top document, where FacePid was resolved, not in the edited
        // part.
        var facePlacementOk = FaceMetrics.TryGetCenterModelM(editScope.TopDoc, spec.FacePid, out var faceCenter);
        var center = facePlacementOk ? (Vec3?)faceCenter : null;
        // True means "centred on the face centre". This flag decides both the message and the
        // extra warning note.
        var atOrigin = center.HasValue;
        var cut = SketchCircleCutHelper.Execute(
            editScope.TopDoc,
            editScope.TargetDoc,
            spec.FacePid,
            ringSketchPoints,
            diameterM,
            spec.EndCondition,
            spec.Depth,
            editScope.Component,
            center,
            centresRequested: true,
            HoleLayout.RingAboutDatum);

        if (!cut.Success)
            return cut.FailureResult!;

        var cutName = cut.CutFeatureName ?? string.Empty;
        // The depth is clamped to at least 1 mm for display only: a 0 depth reads as "1.0 mm
        // deep".
        var endNote = spec.EndCondition == HoleEndCondition.Blind
            ? $"blind, {UnitConvert.MetersToMm(Math.Max(spec.Depth, 0.001)):F1} mm deep"
            : "through all";
        // One of the two answers the centre could take, never "probably centred": left at the model
        // origin is rotational symmetry reported as confidence, and on an offset part nothing else
        // would ever say so.
        var datumNote = atOrigin
            ? "centred on the face"
            : "centred on the sketch origin (the model origin projected onto the face) — NOT the face centre";

        var definitionNotes = new List<string>(cut.DefinitionNotes);
        if (!atOrigin)
            definitionNotes.Add(
                "This bolt circle is centred on the SKETCH ORIGIN — the model origin projected onto the face — not on " +
                "the face's centre, because the target face could not be measured from its facePid. If the part is not " +
                "modelled on its origin the ring will sit off-centre (possibly off the material entirely). Call " +
                "locate_face for a fresh facePid and reissue to centre it exactly.");

        // The hole count reported may be lower than requested. RingCount words the difference.
        return HoleWizardExecutor.HoleResult(
            editScope.TargetDoc,
            "create_bolt_circle",
            cutName,
            spec.Count,
            diameterM,
            cut.FeatureCountDelta,
            definitionNotes,
            cut.Material,
            built => $"Created {RingCount(built, spec.Count)} bolt circle " +
                     $"(Ø{UnitConvert.MetersToMm(diameterM):F1} mm at PCD radius {UnitConvert.MetersToMm(pcdM):F1} mm, {datumNote}, {endNote}): " +
                     $"**{cutName}**.");
    }

    // The ring is worded by the number of holes actually built, not the number requested; a count
    // that could not be read says so.
    private static string RingCount(int? built, int requested) => built switch
    {
        null => $"a {requested}-hole (bore count unread)",
        var n when n == requested => $"**{requested}**-hole",
        var n => $"**{n} of {requested}**-hole",
    };

    // Ring centres about the sketch origin, in metres.
    private static List<SketchPointM> RingCentresInSketchSpace(int count, double pcdM, double startRad)
    {
        // Angles are measured from the sketch u-axis, counter-clockwise, with step 2π/count. For
        // count 6 and start 0 they are 0°, 60° and so on up to 300°.
        var cs = new List<SketchPointM>(count);
        for (var i = 0; i < count; i++)
        {
            var θ = startRad + i * 2.0 * Math.PI / count;
            cs.Add(new SketchPointM(pcdM * Math.Cos(θ), pcdM * Math.Sin(θ)));
        }
        return cs;
    }

    private static IOperationResult ExecuteWizardRing(
        IModelDoc2 doc, BoltCircleSpec spec, double pcdM, double startRad)
    {
        // count is at least 2 after the preconditions, so centers[0] and GetRange(1, count-1) are
        // always valid.
        var centers = RingCentresInSketchSpace(spec.Count, pcdM, startRad);
        var wizardSpec = new HoleWizardSpec
        {
            FacePid       = spec.FacePid,
            ComponentPath = spec.ComponentPath,
            HoleFamily    = spec.HoleFamily,
            Size          = WizardRingSize(spec),
            EndCondition  = spec.EndCondition,
            Depth         = spec.EndCondition == HoleEndCondition.Blind
                            ? (spec.Depth > 0 ? spec.Depth : 0.010)
                            : 0,
            // First point as the primary hole, remainder as ExtraPositions.
            // This emits a single HoleWizard with N seed-points, which SW
            // propagates the chosen size to all of them.
            PositionX     = centers[0].XM,
            PositionY     = centers[0].YM,
            PositionSupplied = true,
            // The remaining seed points belong to the same named PCD layout, so
            // HoleWizardSpec must resolve that layout against the original target
            // face rather than trying to interpret bare seed coordinates by itself.
            PositionRef   = PlacementDatum.FaceCenter,
            ExtraPositions = centers.GetRange(1, centers.Count - 1),
        };

        var hwResult = new HoleWizardExecutor().Execute(doc, wizardSpec);
        if (!hwResult.Success || string.IsNullOrWhiteSpace(hwResult.FeatureName))
            return hwResult is OperationResult opResult
                ? opResult
                : OperationResult.Error(hwResult.UserFacingMessage ?? "Hole Wizard failed.");

        // The count is read back from the delegated result. It stays null when the wizard did not
        // publish one.
        var bores = HolesCreatedIn(hwResult);
        var warnings = hwResult.Warnings.ToList();
        var message = $"Created {RingCount(bores, spec.Count)} bolt circle ({spec.HoleFamily} {wizardSpec.Size}) " +
                      $"at PCD radius {UnitConvert.MetersToMm(pcdM):F1} mm, centred on the face: **{hwResult.FeatureName}**.";
        if (warnings.Count > 0)
            message += " ⚠ " + warnings[0];

        return new OperationResult
        {
            Success = true,
            FeatureName = hwResult.FeatureName,
            FeatureCountDelta = hwResult.FeatureCountDelta,
            Warnings = warnings,
            UserFacingMessage = message,
            Details = bores is { } built ? new Dictionary<string, object?> { ["holesCreated"] = built } : null,
            MutationReceipt = hwResult.MutationReceipt is { } delegatedReceipt
                ? delegatedReceipt with { ToolName = "create_bolt_circle" }
                : null,
        };
    }

    private static string WizardRingSize(BoltCircleSpec spec)
    {
        if (spec.HoleFamily != HoleFamily.Simple)
            return spec.Size;

        // Bolt circles often ask for SimpleHoleDiameter-style 6 mm through-holes. The Hole Wizard
        // catalog does not have a literal "0.006m" entry, so any Toolbox-backed fallback has to
        // request an equivalent catalog size while the Simple path cuts the raw diameter directly.
        return $"{UnitConvert.MetersToMm(ResolveSimpleHoleDiameterMetres(spec)):0.####}mm";
    }

    // The hole count is published under Details; a result without one yields null.
    private static int? HolesCreatedIn(IOperationResult result) =>
        (result as OperationResult)?.Details is { } d && d.TryGetValue("holesCreated", out var c) && c is int n
            ? n
            : null;

    /// <summary>
    /// Precedence is an explicit diameter, then the nominal size (such as an M-size), then 6 mm.
    /// The result is therefore always positive.
    /// </summary>
    public static double ResolveSimpleHoleDiameterMetres(BoltCircleSpec spec)
    {
        if (spec.HoleDiameterM > 0)
            return spec.HoleDiameterM;

        // Consuming a nominal metric size is the first-class entry path, not a
        // legacy fallback.
        if (HoleWizardSizeHelper.TryGetNominalDiameterMetres(spec.Size, out var nominalSizeDiameter)
            && nominalSizeDiameter > 0)
            return nominalSizeDiameter;

        return DefaultHoleDiameterM;
    }

    /// <summary>
    /// A caller-specified pitch radius is never silently adjusted: a radius whose holes overlap
    /// and a radius that lands partly outside the face both refuse, with a description of why.
    ///
    /// Containment is sampled as rays against the face. The check is skipped when the face, its
    /// centre or its normal cannot be resolved, or when the modeller call faults.
    /// </summary>
    private static bool ExplicitRingFits(IModelDoc2 doc, BoltCircleSpec spec, double pcdM,
        double holeDiameterM, out string failure)
    {
        // Overlap is arithmetic over the two inputs, so the neighbour test answers
        // even when neither the face resolver nor the ray probe can.
        if (!BoltCircleFit.HolesClearEachOther(pcdM, spec.Count, holeDiameterM, out failure))
            return false;

        try
        {
            // If the face cannot be measured, containment is reported as fitting. Only the overlap
            // test above still applies.
            if (!FacePidSelector.TryResolveFace(doc, spec.FacePid, out var face)
                || face is null
                || !FaceMetrics.TryGetCenterModelM(doc, spec.FacePid, out var faceCenter)
                || !FacePlaneHelper.TryGetOutwardNormal(face, out var nx, out var ny, out var nz))
                return true;

            var (u, v) = InPlaneBasis(new Vec3(nx, ny, nz));
            var holeRadiusM = (holeDiameterM > 0 ? holeDiameterM : DefaultHoleDiameterM) / 2;
            var samples = Math.Max(48, spec.Count * 8);

            // Only a proven miss refuses. A null verdict (the probes were unreachable) lets the
            // ring through.
            if (RingLiesOnFace(face, faceCenter, u, v, pcdM, holeRadiusM, samples) == false)
            {
                failure = BoltCircleFit.DescribeRingOffFace(pcdM, holeDiameterM);
                return false;
            }

            return true;
        }
        catch (Exception ex) when (
            ex is System.Runtime.InteropServices.ExternalException
                or System.Runtime.InteropServices.InvalidComObjectException)
        {
            // Only a faulted modeller call may open the gate: an argument or logic fault must not
            // disable the containment check.
            return true;
        }
    }

    /// <summary>
    /// When the pitch radius is auto-sized, shrink it inward until every hole of the ring lies on
    /// the face. If no radius above the floor fits, the original radius is returned unchanged.
    /// </summary>
    private static double ShrinkPcdUntilRingFitsFace(
        IModelDoc2 doc, string facePid, double pcdM, int count, double holeDiameterM)
    {
        try
        {
            // Each early return hands back the unshrunk radius, so the build proceeds at the
            // derived size.
            if (!FacePidSelector.TryResolveFace(doc, facePid, out var face) || face is null)
                return pcdM;
            if (!FaceMetrics.TryGetCenterModelM(doc, facePid, out var faceCenter))
                return pcdM;
            if (!FacePlaneHelper.TryGetOutwardNormal(face, out var nx, out var ny, out var nz))
                return pcdM;

            var (u, v) = InPlaneBasis(new Vec3(nx, ny, nz));
            var holeRadiusM = (holeDiameterM > 0 ? holeDiameterM : DefaultHoleDiameterM) / 2;
            // Enough points to find a miss between the nearest holes, where the shortfall is
            // deepest — an angular spacing wider than a hole's own width lets one ride the gap.
            var samples = Math.Max(48, count * 8);

            // Below this floor the ring is too tight to be worth searching.
            var floorPcdM = Math.Max(holeRadiusM * count / Math.PI, holeRadiusM * 1.5);

            for (var candidate = pcdM; candidate >= floorPcdM; candidate *= PcdShrinkStep)
            {
                // Only a definite true is accepted. A ring whose probes could not be checked keeps
                // shrinking.
                if (RingLiesOnFace(face, faceCenter, u, v, candidate, holeRadiusM, samples) == true)
                    return candidate;
            }

            // Nothing above the floor lies on the face either — hand back the requested radius and
            // let the build say where it fell off rather than inventing a third answer here.
            return pcdM;
        }
        catch
        {
            return pcdM;
        }
    }

    /// <summary>
    /// Does every sample point of the ring — a circle of the given radius about the face centre — sit
    /// inside the part? Each angle is probed at three radii: at and either side of the pitch radius,
    /// because a hole overhangs both ways. <c>null</c> when the probes themselves could not be reached.
    /// </summary>
    private static bool? RingLiesOnFace(
        IFace2 face, Vec3 centreM, Vec3 u, Vec3 v, double radiusM, double holeRadiusM, int samples)
    {
        // One unreachable probe downgrades the result to null, but a later proven miss still
        // returns false at once.
        var probesTrusted = true;
        for (var i = 0; i < samples; i++)
        {
            var a = i * 2.0 * Math.PI / samples;
            var ca = Math.Cos(a);
            var sa = Math.Sin(a);

            foreach (var r in new[] { radiusM - holeRadiusM, radiusM, radiusM + holeRadiusM })
            {
                // Inner probes at zero or negative radius would cross the centre, so they are
                // skipped.
                if (r <= 0) continue;

                var px = centreM.X + u.X * r * ca + v.X * r * sa;
                var py = centreM.Y + u.Y * r * ca + v.Y * r * sa;
                var pz = centreM.Z + u.Z * r * ca + v.Z * r * sa;

                // The ray test works in millimetres while the ring is built in metres, hence the
                // conversion.
                var verdict = FaceVoidCheck.TryFindMiss(
                    face,
                    UnitConvert.MetersToMm(px), UnitConvert.MetersToMm(py), UnitConvert.MetersToMm(pz),
                    out _);

                switch (verdict)
                {
                    case true:  return false;        // a ray proved it dips off the material
                    case null:  probesTrusted = false; break;
                }
            }
        }

        return probesTrusted ? true : null;          // null = "could not check", never "checked, fine"
    }

    private static (Vec3 U, Vec3 V) InPlaneBasis(Vec3 normal)
    {
        var n = normal.Normalized();
        // The seed axis is picked to be far from parallel to n, which keeps the cross product away
        // from zero length.
        var seed = Math.Abs(n.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
        var u = Cross(seed, n).Normalized();
        var v = Cross(n, u).Normalized();
        return (u, v);
    }

    private static Vec3 Cross(Vec3 a, Vec3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static double ResolvePcdMetres(IModelDoc2 doc, BoltCircleSpec spec)
    {
        // Any positive radius is used exactly as given. A zero or negative one falls through to
        // derivation.
        if (spec.PcdRadiusM > 0) return spec.PcdRadiusM;

        // Default: derive the pitch radius from the face's extents and area.
        return TryComputeDefaultPcd(doc, spec.FacePid);
    }

    private static double TryComputeDefaultPcd(IModelDoc2 doc, string facePid)
    {
        try
        {
            if (!FacePidSelector.TryResolveFace(doc, facePid, out var face)
                || face is null)
                return 0;

            var box = face.GetBox() as double[];
            if (box is null || box.Length < 6)
                return 0;

            var (dx, dy, dz) = (
                Math.Abs(box[3] - box[0]),
                Math.Abs(box[4] - box[1]),
                Math.Abs(box[5] - box[2]));

            var faceArea = 0.0;
            // An area that cannot be read stays 0, which drops the area rule rather than failing
            // the derivation.
            try { faceArea = face.GetArea(); } catch { }

            // The box only measures the face plane when the face is axis-aligned; otherwise only the
            // area sizes the ring.
            var boxMeasuresFacePlane = FacePlaneHelper.TryGetOutwardNormal(face, out var nx, out var ny, out var nz)
                                       && BoxMeasuresFacePlane(new Vec3(nx, ny, nz));

            return ComputeDefaultPcdFromBoxAndArea(dx, dy, dz, faceArea, boxMeasuresFacePlane);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Passing area 0 disables the area rule, so only extents decide.
    /// </summary>
    public static double ComputeDefaultPcdFromBox(double dx, double dy, double dz)
    {
        // The extent rule on its own: 30 % of half the middle extent of the box.
        return ComputeDefaultPcdFromBoxAndArea(dx, dy, dz, faceArea: 0);
    }

    /// <summary>
    /// True when the face normal lies along a model axis, so the face's axis-aligned bounding box
    /// measures the face plane itself.
    /// </summary>
    public static bool BoxMeasuresFacePlane(Vec3 faceNormal)
    {
        var dominant = Math.Max(Math.Abs(faceNormal.X), Math.Max(Math.Abs(faceNormal.Y), Math.Abs(faceNormal.Z)));
        var length = Math.Sqrt(faceNormal.X * faceNormal.X + faceNormal.Y * faceNormal.Y + faceNormal.Z * faceNormal.Z);

        // The normal passes when its largest component is at least 1 − 1e-6 of its length. A
        // zero-length normal never passes.
        return length > 1e-9 && dominant / length >= 1 - AxisDominanceTolerance;
    }

    public static double ComputeDefaultPcdFromBoxAndArea(
        double dx, double dy, double dz, double faceArea, bool boxMeasuresFacePlane = true)
    {
        // Extents are the answer when they measure the face; the face area can only make the
        // ring smaller.
        var extentBased = double.PositiveInfinity;
        if (boxMeasuresFacePlane)
        {
            var sorted = new[] { dx, dy, dz };
            Array.Sort(sorted);
            // The middle extent is used because a planar, axis-aligned face has one near-zero
            // extent. Example: 40, 20 and 0 mm sort to 0, 20, 40, and the middle is 20.
            extentBased = (sorted[1] / 2.0) * DefaultPcdFraction;
        }

        if (faceArea > 1e-9)
        {
            var radius = Math.Sqrt(faceArea / Math.PI);
            var areaBased = radius * AreaPcdFraction;
            if (areaBased < extentBased)
                extentBased = areaBased;
        }

        // This branch is reached with neither rule applicable, meaning a tilted face with no area.
        // It returns 5 mm rather than 0.
        return double.IsPositiveInfinity(extentBased)
            ? MinAutoPcdM
            : extentBased;
    }
}
