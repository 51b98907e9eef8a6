using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// Runs the manufacturability rules across the solid bodies of a document and
/// records a reading for every face it reads.
///
/// This is the place that talks to SolidWorks for this feature: it reads faces,
/// surfaces, bodies and rays off a live IModelDoc2.
///
/// A face the host could not express a verdict for keeps an Unknown draft, an unset
/// radius, an unset wall thickness, an Unreadable undercut and an absent depth.
/// None of them is ever written as zero where the host produced nothing to read.
///
/// Past MaxFacesPerBody a body keeps its first faces in the host's own order and
/// the report says so (FacesTrimmed). Faces the budget left without verdicts are
/// counted into the report's Caveat.
/// </summary>
public static class ManufacturabilityAnalyzer
{
    /// <summary>
    /// How far along its outward normal a face's sample point is moved before the
    /// rays are cast from it.
    /// </summary>
    private const double ProbeStandoffMm = 1.0;

    /// <summary>
    /// The most faces read on one body. The cap is what keeps one pathological body
    /// from holding the whole call.
    /// </summary>
    public const int MaxFacesPerBody = 600;

    /// <param name="doc">A model with geometry loaded. Never opened or closed by this method.</param>
    /// <param name="bodies">The solid bodies to analyze, in the order the caller resolved them.</param>
    /// <param name="pullDirection">The mold pull, unit.</param>
    /// <param name="requiredDraftDeg">The required draft angle, in degrees.</param>
    public static ManufacturabilityReport Analyze(
        IModelDoc2 doc,
        IReadOnlyList<IBody2> bodies,
        double[] pullDirection,
        double requiredDraftDeg) => Analyze(doc, bodies, pullDirection, requiredDraftDeg, TimeProvider.System);

    /// <summary>
    /// The seam under the real clock: a test that needs the geometry budget spent
    /// feeds a clock rather than sleeping.
    /// </summary>
    internal static ManufacturabilityReport Analyze(
        IModelDoc2 doc,
        IReadOnlyList<IBody2> bodies,
        double[] pullDirection,
        double requiredDraftDeg,
        TimeProvider time)
    {
        // Only the document is checked here; bodies and pullDirection are used as given, so a null
        // list or a pull direction shorter than three entries fails further in rather than here.
        ArgumentNullException.ThrowIfNull(doc);

        var report = new ManufacturabilityReport
        {
            PullDirection = pullDirection,
            RequiredDraftDeg = requiredDraftDeg,
        };
        // The geometry budget starts at the call, not at the first face.
        var budget = new ManufacturabilityBudget(time);
        // One caster serves every body, so each face's rays are cast into all the solid bodies of
        // the call, not only the body the face belongs to.
        var caster = new RayCaster(doc, bodies);

        for (int b = 0; b < bodies.Count; b++)
        {
            // Bodies are appended in input order, so Bodies[b] in the report always matches
            // bodies[b] and the body[b] fault keys.
            report.Bodies.Add(AnalyzeBody(bodies[b], b, caster, pullDirection, requiredDraftDeg, budget, report));
        }

        report.Caveat = budget.Caveat;
        return report;
    }

    private static BodyManufacturability AnalyzeBody(
        IBody2 body,
        int bodyIndex,
        RayCaster caster,
        double[] pullDirection,
        double requiredDraftDeg,
        ManufacturabilityBudget budget,
        ManufacturabilityReport report)
    {
        // A name, box or face list that cannot be read is recorded as a fault and the body is
        // still added, so the report keeps one entry per input body.
        var result = new BodyManufacturability { BodyName = ReadName(body, bodyIndex, report) };

        double[]? bodyBoxM = ReadBodyBox(body, bodyIndex, report);
        object[] boxedFaces = ReadFaces(body, bodyIndex, report);

        // Only the flag is set; the count of faces dropped is not kept, so the report cannot say
        // how many faces a body lost.
        if (boxedFaces.Length > MaxFacesPerBody)
        {
            report.FacesTrimmed = true;
        }

        // For example, a body with 750 faces reads faces 0 to 599 and reports FacesRead = 600.
        int faceCount = Math.Min(boxedFaces.Length, MaxFacesPerBody);
        for (int f = 0; f < faceCount; f++)
        {
            // A slot that is not an IFace2 adds no face entry but still counts toward FacesRead,
            // so Faces.Count can be lower than FacesRead.
            if (boxedFaces[f] is not IFace2 face)
            {
                // The face index in the key is the slot position, which matches FaceIndex on the
                // entries that were read.
                report.NoteFault(FaceKey(bodyIndex, f), "SolidWorks handed back a face slot that is not an IFace2.");
                continue;
            }

            result.Faces.Add(AnalyzeFace(
                face, bodyIndex, f, caster, pullDirection, requiredDraftDeg,
                bodyBoxM, budget, report));
        }

        result.FacesRead = faceCount;
        return result;
    }

    private static FaceManufacturability AnalyzeFace(
        IFace2 face,
        int bodyIndex,
        int faceIndex,
        RayCaster caster,
        double[] pullDirection,
        double requiredDraftDeg,
        double[]? bodyBoxM,
        ManufacturabilityBudget budget,
        ManufacturabilityReport report)
    {
        // Every rule that needs the face's points reads them from the same samples.
        IReadOnlyList<FaceSample> samples = FaceNormalSampler.Sample(face);

        // The draft verdict costs no ray casts, so it is read for every face whatever the ray
        // budget has left.
        DraftReading draft = DraftRule.Read(
            FaceNormalSampler.OutwardNormals(samples), pullDirection, requiredDraftDeg);
        // This count and FacesWithoutRays feed the report's Caveat; BodyManufacturability counts
        // its own faces separately from its Faces list.
        if (draft.Verdict == DraftVerdict.Unknown)
        {
            budget.NoteFaceWithoutDraft();
        }

        FaceSurfaceReading surface = MinimumRadiusRule.Read(face);

        // Absent, not 0: 0 would read as "there is no wall" and trip the thin-wall gate.
        double? wallThicknessMm = null;
        UndercutReading undercut = UndercutReading.Unreadable;
        // A face with no samples or no body to cast into is counted without drawing on the ray
        // cap, so it never takes a ray slot from a later face.
        if (samples.Count == 0 || !caster.CanCast)
        {
            budget.NoteFaceWithoutRays();
        }
        else if (budget.TryTakeRayCastFace())
        {
            (wallThicknessMm, undercut) = CastAcross(caster, face, samples, pullDirection);
        }

        // Area and depth are read even when the ray budget refused the face, so only wall
        // thickness and undercut depend on the budget.
        return new FaceManufacturability
        {
            FaceIndex = faceIndex,
            SurfaceType = surface.SurfaceType,
            AreaMm2 = ReadAreaMm2(face, bodyIndex, faceIndex, report),
            Draft = draft,
            InternalRadiusMm = surface.InternalRadiusMm,
            WallThicknessMm = wallThicknessMm,
            Undercut = undercut,
            DepthAlongPullMm = StockDepthRule.DeepestAlongPullMm(samples, bodyBoxM, pullDirection),
        };
    }

    /// <summary>
    /// IBody2.GetBodyBox returns the host's own axis-aligned box of the body in
    /// metres, or nothing on failure.
    /// </summary>
    /// <remarks>
    /// A missing box is reported as one fault for the body, not once per face.
    /// Depth stays null for its faces, which means not measured rather than zero.
    /// </remarks>
    private static double[]? ReadBodyBox(IBody2 body, int bodyIndex, ManufacturabilityReport report)
    {
        try
        {
            // The box is returned just as the host gave it, in metres; its length is not checked
            // here.
            if (body.GetBodyBox() is double[] box)
            {
                return box;
            }
            report.NoteFault(BodyKey(bodyIndex), "IBody2.GetBodyBox did not return a box, so no face on this body carries a depth to the stock surface. Depth is ABSENT for them, which means not measured, never zero.");
            return null;
        }
        catch (Exception ex)
        {
            report.NoteFault(BodyKey(bodyIndex), "IBody2.GetBodyBox threw: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Casts the rays of every ray origin of a face in one RayIntersections call and
    /// folds the host's answers into the two ray-cast readings.
    ///
    /// From each origin, moved ProbeStandoffMm off the face, one ray points back into
    /// the face; the thinnest wall any of them reports is the face's WallThicknessMm.
    /// Where the sample has a release direction relative to the pull, a second ray is
    /// cast along it, and whether it is trapped decides the undercut verdict.
    /// </summary>
    private static (double? wallThicknessMm, UndercutReading undercut) CastAcross(
        RayCaster caster,
        IFace2 face,
        IReadOnlyList<FaceSample> samples,
        double[] pullDirection)
    {
        // Outward and release rays share one list, so each rule must read the hits through the
        // index it recorded for its own rays.
        var rays = new List<Ray>();
        var outwardIndices = new List<int>();
        var releaseIndices = new List<int>();
        int alongTheWallProbes = 0;

        // Ray origins can be a different set from the samples used for draft and depth.
        foreach (FaceSample sample in FaceNormalSampler.RayOrigins(face, samples))
        {
            // The standoff is 1 mm, so with the point in metres the origin moves 0.001 m along the
            // outward normal.
            double[] probeM = OffsetAlong(sample.PointM, sample.OutwardNormal, ProbeStandoffMm);
            outwardIndices.Add(rays.Count);
            // The inward ray starts outside the face and crosses it, which is what lets the wall
            // rule measure from one side of the wall to the other.
            rays.Add(new Ray(probeM, Reversed(sample.OutwardNormal)));

            SampleRelease release = UndercutRule.Classify(sample.OutwardNormal, pullDirection);
            // An along-the-wall sample is only counted, and gets a release ray only if DirectionOf
            // returns one for it.
            if (release == SampleRelease.AlongTheWall) alongTheWallProbes++;

            double[]? releaseDirection = UndercutRule.DirectionOf(release, pullDirection);
            if (releaseDirection is not null)
            {
                // The index is recorded before Add, so it equals the ray's position in the list.
                releaseIndices.Add(rays.Count);
                rays.Add(new Ray(probeM, releaseDirection));
            }
        }

        RayCast cast = caster.Cast(rays);
        // A failed cast leaves both readings unset, never zero or open, so a host error cannot
        // read as a passing face.
        if (!cast.Measured)
        {
            return (null, UndercutReading.Unreadable);
        }

        IReadOnlyList<RayHit> hits = cast.Hits;

        // The face's wall is the THINNEST wall any of its outward rays reports.
        double? wallThicknessMm = null;
        foreach (int index in outwardIndices)
        {
            double? distance = WallThicknessRule.LocalWallThicknessMm(hits, rays[index].OriginM, index);
            if (distance is not { } d)
            {
                continue;
            }
            // Outward rays that report no wall are skipped, so one measured ray is enough to give
            // the face a thickness; with none it stays null.
            if (wallThicknessMm is not { } known || d < known)
            {
                wallThicknessMm = d;
            }
        }

        int trappedCount = 0, openedCount = 0;
        foreach (int index in releaseIndices)
        {
            if (UndercutRule.IsTrapped(hits, rays[index].OriginM, index))
            {
                trappedCount++;
            }
            else
            {
                openedCount++;
            }
        }

        // For example, 3 trapped, 1 opened and 2 along-the-wall probes go to UndercutRule.Read as
        // (3, 1, 2).
        return (wallThicknessMm, UndercutRule.Read(trappedCount, openedCount, alongTheWallProbes));
    }

    /// <summary>
    /// A point moved along a unit vector. The direction itself is never touched;
    /// the offset goes through UnitConvert, exactly once, here.
    /// </summary>
    private static double[] OffsetAlong(double[] pointM, double[] directionUnit, double offsetMm)
    {
        // For example, 1.0 mm gives an offset of 0.001 m, added to a point that is already in
        // metres.
        double offsetM = UnitConvert.MmToMeters(offsetMm);
        return new[]
        {
            pointM[0] + directionUnit[0] * offsetM,
            pointM[1] + directionUnit[1] * offsetM,
            pointM[2] + directionUnit[2] * offsetM,
        };
    }

    private static double[] Reversed(double[] directionUnit) =>
        new[] { -directionUnit[0], -directionUnit[1], -directionUnit[2] };

    /// <summary>
    /// These keys are the names faults are recorded under, so changing their text changes what
    /// report consumers match on.
    /// </summary>
    private static string FaceKey(int bodyIndex, int faceIndex) => $"body[{bodyIndex}].face[{faceIndex}]";

    private static string BodyKey(int bodyIndex) => $"body[{bodyIndex}].box";

    private static string? ReadName(IBody2 body, int bodyIndex, ManufacturabilityReport report)
    {
        try
        {
            return body.Name;
        }
        catch (Exception ex)
        {
            report.NoteFault($"body[{bodyIndex}].name", ex.Message);
            return null;
        }
    }

    private static object[] ReadFaces(IBody2 body, int bodyIndex, ManufacturabilityReport report)
    {
        try
        {
            // A null or non-array result reads as a body with no faces and records no fault,
            // unlike a throw.
            return body.GetFaces() as object[] ?? [];
        }
        catch (Exception ex)
        {
            report.NoteFault($"body[{bodyIndex}].faces", ex.Message);
            return [];
        }
    }

    private static double? ReadAreaMm2(IFace2 face, int bodyIndex, int faceIndex, ManufacturabilityReport report)
    {
        try
        {
            // The host reports the area in m^2.
            return MeasurementPrecision.AreaMm2FromSquareMeters(face.GetArea());
        }
        catch (Exception ex)
        {
            report.NoteFault(FaceKey(bodyIndex, faceIndex) + ".area", ex.Message);
            return null;
        }
    }
}
