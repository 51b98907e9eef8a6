using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.RibCreate;

/// <summary>
/// Where a rib sketch's profile sits against the solid: every measured line endpoint, and the
/// number of segments that could not be measured.
/// </summary>
public sealed record RibProfileReach(
    IReadOnlyList<RibEndpointReach> Endpoints,
    int UnmeasuredSegments)
{
    /// <summary>
    /// An endpoint further off the body than this does not reach it (mm).
    /// </summary>
    public const double EndpointOffBodyToleranceMm = 0.001;

    /// <summary>A profile that could not be measured, which supports no conclusion.</summary>
    public static readonly RibProfileReach Unmeasured = new(Array.Empty<RibEndpointReach>(), 0);

    /// <summary>Endpoints that stand off the body, largest gap first.</summary>
    public IReadOnlyList<RibEndpointReach> OffBody =>
        Endpoints.Where(e => e.GapMm > EndpointOffBodyToleranceMm).OrderByDescending(e => e.GapMm).ToList();

    /// <summary>
    /// true ONLY when every line endpoint was measured and none stands off the body.
    ///
    /// <para>A sketch that could not be read endpoint-by-endpoint is <see cref="Unmeasured"/>
    /// and reaches neither conclusion.</para>
    /// </summary>
    public bool ReachesBody =>
        Endpoints.Count > 0 && UnmeasuredSegments == 0 && OffBody.Count == 0;
}

/// <summary>
/// Turns a measured profile reach into the text a caller reads after InsertRib built nothing, so
/// the cause it names must follow from the measurement alone.
/// </summary>
public static class RibProfileOutcome
{
    /// <summary>
    /// The message for an <c>InsertRib</c> that built nothing, naming the cause the profile
    /// reach supports.
    /// </summary>
    /// <remarks>
    /// An endpoint off the body names the geometry. No endpoint off the body names the plane
    /// the sketch cuts through. A profile that could not be measured names no cause.
    /// </remarks>
    public static string SilentFailureMessage(string sketchName, bool isTwoSided, RibProfileReach reach)
    {
        var head = $"InsertRib built no rib from sketch '{sketchName}' ({(isTwoSided ? "both-sides" : "one-side")} mode). "
                 + "The sketch is untouched — a failed InsertRib is a clean no-op.";

        // OffBody is re-filtered and re-sorted on every access, so it is read once here and that
        // list is passed on.
        var offBody = reach.OffBody;
        // Off-body endpoints are checked first because they prove a cause even when other segments
        // went unmeasured; ReachesBody would be false for that same profile.
        if (offBody.Count > 0)
        {
            return head + " " + ProfileMissesBody(sketchName, offBody);
        }

        // Reached only with no endpoint off the body; ReachesBody additionally needs at least one
        // endpoint and no unmeasured segment, so a partly read profile falls through to the
        // no-cause message.
        if (reach.ReachesBody)
        {
            return head + " " + ProfileReachesBody(reach);
        }

        return head + " " + NotMeasured(sketchName);
    }

    /// <summary>
    /// The target coordinates quoted here come from GetClosestPointOn, so they are points on a face
    /// and moving an endpoint onto one closes its gap.
    /// </summary>
    private static string ProfileMissesBody(string sketchName, IReadOnlyList<RibEndpointReach> offBody) =>
        "MEASURED: the profile does not reach the solid body. "
        + Describe(offBody)
        + " A rib profile must END ON a body face at every open end — with an endpoint off the body SolidWorks has "
        + "nothing to bound the rib against, so it builds nothing. "
        + "Fix the geometry: re-create '" + sketchName + "' with each endpoint AT the target coordinate given above — "
        + "those are measured points on the body, not estimates, so one edit is enough. "
        + "Do NOT retry with reverseDirection — it only flips which side of the profile material grows on, and the "
        + "profile reaches the body on neither side.";

    /// <summary>
    /// Only called when ReachesBody holds, which guarantees Endpoints is non-empty, so Max cannot
    /// throw on an empty sequence.
    /// </summary>
    private static string ProfileReachesBody(RibProfileReach reach) =>
        $"MEASURED: all {reach.Endpoints.Count} profile endpoints lie on the solid body "
        + $"(largest gap {Mm(reach.Endpoints.Max(e => e.GapMm))} mm), so the profile geometry is NOT the cause. "
        + "Direction is not the cause either: this call already tried BOTH material directions and BOTH thickness "
        + "directions before reporting, so reverseDirection changes nothing and a retry will fail identically. "
        + "What remains is the geometry the sketch plane cuts through — a rib fills open space flanked by two faces, "
        + "and a plane through solid material or through open air has none. "
        + "DO NOT call create_rib on this sketch again. Read the section with get_body_topology, and build the "
        + "stiffener as create_boss_extrude on a sketch of its cross-section instead — that is the same geometry "
        + "with no bounding requirement.";

    /// <summary>
    /// Used both for a profile that could not be read at all and for one with unmeasured segments
    /// and no gap found; neither proves a cause.
    /// </summary>
    private static string NotMeasured(string sketchName) =>
        $"The profile could not be measured against the body, so the cause is NOT established — do not guess at one. "
        + $"Inspect '{sketchName}' and the body directly (get_body_topology, list_features) and confirm the profile's "
        + "endpoints land on existing faces before retrying.";

    /// <summary>
    /// Endpoints are listed in the order OffBody gives them, largest gap first, so the worst miss
    /// is read first.
    /// </summary>
    private static string Describe(IReadOnlyList<RibEndpointReach> offBody) =>
        string.Join(" ", offBody.Select(e =>
            $"{e.Label} at ({Mm(e.XMm)}, {Mm(e.YMm)}, {Mm(e.ZMm)}) mm is {Mm(e.GapMm)} mm off the nearest "
          + $"body face — move it TO ({Mm(e.TargetXMm)}, {Mm(e.TargetYMm)}, {Mm(e.TargetZMm)}) mm."));

    /// <summary>
    /// Three decimals keeps micrometre resolution, matching the 0.001 mm off-body tolerance;
    /// 12.34567 prints as 12.346.
    /// </summary>
    private static string Mm(double value) => value.ToString("F3");
}

/// <summary>
/// Measures how far each rib-profile line endpoint is from the faces of the solid body.
///
/// <para>Endpoints are read from the sketch segments in the sketch frame and mapped to model
/// coordinates through the sketch-to-model transform; the gap to each face comes from
/// <c>IFace2.GetClosestPointOn</c>. Anything that cannot be read makes the result
/// <see cref="RibProfileReach.Unmeasured"/> rather than an error.</para>
/// </summary>
public static class RibProfileProbe
{
    /// <summary>
    /// Never throws: every read failure, an absent sketch, an absent frame mapping or a part with
    /// no solid faces yields Unmeasured, so this diagnosis cannot replace the build failure it
    /// explains.
    /// </summary>
    public static RibProfileReach Measure(SolidWorks.Interop.sldworks.IModelDoc2 doc, string sketchName)
    {
        try
        {
            if (SketchEditHelper.FindFeatureByName(doc, sketchName)?.GetSpecificFeature2()
                is not SolidWorks.Interop.sldworks.ISketch sketch)
            {
                return RibProfileReach.Unmeasured;
            }

            // A sketch with no segments has nothing to measure and is not taken as evidence of
            // reaching or missing.
            if (sketch.GetSketchSegments() is not object[] segments || segments.Length == 0)
            {
                return RibProfileReach.Unmeasured;
            }

            var sketchToModel = SketchDatum.TryReadSketchToModel(sketch, out _);
            if (sketchToModel == null)
            {
                // No frame mapping means no model-space position, for any endpoint. An error
                // from here would only bury the original build failure.
                return RibProfileReach.Unmeasured;
            }

            // Faces of every solid body are gathered, so an endpoint counts as on the body if it
            // touches any one of them.
            var faces = CollectSolidFaces(doc);
            if (faces.Count == 0)
            {
                return RibProfileReach.Unmeasured;
            }

            var endpoints = new List<RibEndpointReach>();
            var unmeasured = 0;
            foreach (var raw in segments)
            {
                if (raw is not SolidWorks.Interop.sldworks.ISketchSegment segment ||
                    !SketchSegmentGeometry.TryGetLineEndpointsMeters(
                        segment,
                        out var x1, out var y1, out var z1,
                        out var x2, out var y2, out var z2))
                {
                    // A curve, or an endpoint the probe cannot read: counted, and a non-zero
                    // count means "could not prove this profile misses", not "it reaches".
                    unmeasured++;
                    continue;
                }

                // The fallback numbers segments by measured pairs: with two line segments read
                // before, the third is named Segment3; skipped curves do not advance the count.
                var name = SketchSegmentGeometry.TryGetSelectionName(segment)
                           ?? $"Segment{endpoints.Count / 2 + 1}";

                // Both ends must measure for a segment to contribute; a half-measured segment is
                // counted unmeasured so Endpoints always holds start and end pairs.
                if (TryMeasureEndpoint(name + ".start", sketchToModel, x1, y1, z1, faces, out var start) &&
                    TryMeasureEndpoint(name + ".end", sketchToModel, x2, y2, z2, faces, out var end))
                {
                    endpoints.Add(start);
                    endpoints.Add(end);
                }
                else
                {
                    unmeasured++;
                }
            }

            // Segments existed but yielded neither an endpoint nor a counted failure; this is kept
            // as Unmeasured rather than an empty result.
            if (endpoints.Count == 0 && unmeasured == 0)
            {
                return RibProfileReach.Unmeasured;
            }

            return new RibProfileReach(endpoints, unmeasured);
        }
        catch
        {
            return RibProfileReach.Unmeasured;
        }
    }

    /// <summary>
    /// Maps one sketch-frame endpoint into model space and keeps the nearest face point over all
    /// faces; false when no face could be measured.
    /// </summary>
    private static bool TryMeasureEndpoint(
        string label,
        double[] sketchToModel,
        double xM, double yM, double zM,
        IReadOnlyList<SolidWorks.Interop.sldworks.IFace2> faces,
        out RibEndpointReach reach)
    {
        reach = default!;

        var model = ComponentTransform.TransformPointMeters(
            sketchToModel, new Vec3(xM, yM, zM));

        // The smallest gap wins; a face whose query fails is skipped rather than counted as a zero
        // gap.
        var bestDistance = double.MaxValue;
        var foundAny = false;
        var bestPoint = model;

        foreach (var face in faces)
        {
            if (!TryGetGapMeters(face, model, out var gapMeters, out var pointOnFace))
            {
                continue;
            }

            if (!foundAny || gapMeters < bestDistance)
            {
                bestDistance = gapMeters;
                bestPoint = pointOnFace;
            }

            foundAny = true;
        }

        // Every face query failed, so there is no distance to report for this endpoint.
        if (!foundAny)
        {
            return false;
        }

        // Model metres are converted to millimetres here, so every RibEndpointReach field is in mm
        // as the tolerance and messages expect.
        reach = new RibEndpointReach(
            Label: label,
            XMm: Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(model.X),
            YMm: Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(model.Y),
            ZMm: Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(model.Z),
            GapMm: Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(bestDistance),
            TargetXMm: Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(bestPoint.X),
            TargetYMm: Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(bestPoint.Y),
            TargetZMm: Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(bestPoint.Z));
        return true;
    }

    /// <summary>
    /// Closest point on one face, in model metres.
    /// </summary>
    private static bool TryGetGapMeters(
        SolidWorks.Interop.sldworks.IFace2 face,
        Vec3 point,
        out double gapMeters,
        out Vec3 pointOnFace)
    {
        gapMeters = 0.0;
        pointOnFace = point;

        try
        {
            // Fewer than three coordinates cannot give a point, so that face is skipped for this
            // endpoint.
            if (face.GetClosestPointOn(point.X, point.Y, point.Z) is not double[] closest
                || closest.Length < 3)
            {
                return false;
            }

            pointOnFace = new Vec3(closest[0], closest[1], closest[2]);
            gapMeters = point.DistanceTo(pointOnFace);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns an empty list instead of throwing for a non-part document, absent bodies or
    /// unreadable faces; the caller turns empty into Unmeasured.
    /// </summary>
    private static IReadOnlyList<SolidWorks.Interop.sldworks.IFace2> CollectSolidFaces(
        SolidWorks.Interop.sldworks.IModelDoc2 doc)
    {
        var faces = new List<SolidWorks.Interop.sldworks.IFace2>();
        try
        {
            // Only an IPartDoc is searched, so in an assembly no faces are found and the profile
            // is reported as not measured.
            if (doc is not SolidWorks.Interop.sldworks.IPartDoc part ||
                part.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swSolidBody, false)
                    is not object[] bodies)
            {
                return faces;
            }

            foreach (var rawBody in bodies)
            {
                if (rawBody is not SolidWorks.Interop.sldworks.IBody2 body)
                {
                    continue;
                }

                try
                {
                    if (body.GetFaces() is not object[] rawFaces)
                    {
                        continue;
                    }

                    foreach (var rawFace in rawFaces)
                    {
                        if (rawFace is SolidWorks.Interop.sldworks.IFace2 face)
                        {
                            faces.Add(face);
                        }
                    }
                }
                catch
                {
                    // A body whose faces cannot be enumerated is simply not offered as a target.
                }
            }
        }
        catch
        {
            // No faces is reported to the caller as "not measured".
        }

        return faces;
    }
}
