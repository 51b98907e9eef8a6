using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.CircularPattern;

/// <summary>Executor for the create_circular_pattern tool.</summary>
public sealed class CircularPatternExecutor : FeatureOperatorBase<CircularPatternSpec>
{
    // How close the seed face's centre must sit to the part origin for a face-normal axis
    // through that origin to be usable as a rotation axis. Within this, the axis runs through
    // the face centre and the pattern is centred correctly.
    internal const double FaceCenterOriginToleranceMm = 0.1;

    protected override GeometricEffect ExpectedEffect => GeometricEffect.ReplicatesTopology;

    protected override PreconditionResult CheckPreconditions(
        IModelDoc2 doc, CircularPatternSpec spec)
    {
        // Count includes the seed, so 2 is the smallest pattern that adds anything; ValidateSpec
        // repeats this rule so both entry paths reject it.
        if (spec.Count < 2)
            return PreconditionResult.Fail(
                "Count must be at least 2 (includes the seed instance).",
                "Provide count ≥ 2.");
        // Only checked when equalSpacing is false, because equal spacing ignores the supplied
        // angle and uses a full turn instead.
        if (!spec.EqualSpacing && spec.SpacingAngleDeg <= 0)
            return PreconditionResult.Fail(
                "SpacingAngleDeg must be greater than zero when equalSpacing is false.",
                "Provide a positive spacing angle in degrees.");
        // Runs last so the cheap spec checks fail first; CheckPreconditionsPublic passes a null
        // document, so anything placed before this line must not touch doc.
        var compPre = DocumentContext.RequireComponentPathInAssembly(
            doc, "create_circular_pattern", spec.ComponentPath, "the pattern");
        if (!compPre.IsMet) return compPre;
        return PreconditionResult.Ok();
    }

    /// <summary>Public wrapper so the live-contract guard test can inspect preconditions.</summary>
    public IOperationResult ValidateSpecPublic(CircularPatternSpec spec) => ValidateSpec(spec);

    /// <summary>Public wrapper so the live-contract guard test can inspect preconditions.</summary>
    public PreconditionResult CheckPreconditionsPublic(CircularPatternSpec spec)
        => CheckPreconditions(null!, spec);

    protected override IOperationResult ValidateSpec(CircularPatternSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.SeedFeatureName))
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("seedFeatureName"));
        // Either source is enough here; which one is actually used is decided in ExecuteCore,
        // where axisName is tried first and facePid is the fallback.
        if (string.IsNullOrWhiteSpace(spec.AxisName) && string.IsNullOrWhiteSpace(spec.FacePid))
            return OperationResult.ValidationFailed(
                "Either axisName or facePid must be provided to define the rotation axis.");
        if (spec.Count < 2)
            return OperationResult.ValidationFailed("count must be ≥ 2.");
        if (!spec.EqualSpacing)
        {
            // Mirror the CheckPreconditions guard so contract-driven callers see the rule
            // as well. NaN fails every comparison via the negation.
            if (spec.SpacingAngleDeg <= 0 || !double.IsFinite(spec.SpacingAngleDeg))
                return OperationResult.ValidationFailed(
                    "spacingAngleDeg must be a positive, finite number of degrees when equalSpacing is false.");
        }
        // Null means the spec passed validation; the base class is expected to treat it as
        // "continue".
        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, CircularPatternSpec spec)
    {
        // In an assembly this enters Edit Part on the component and leaves it when disposed, so
        // every return below exits the edit session. In a part, TopDoc and TargetDoc are the same
        // document.
        using var patScope =
            AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!patScope.Success) return patScope.FailureResult!;

        var topDoc = patScope.TopDoc;
        IModelDoc2 targetDoc = patScope.TargetDoc;
        var comp = patScope.Component;
        // Selection goes through topDoc, while features are looked up and counted in targetDoc;
        // the two differ only when Edit Part was entered.
        bool usedEditPart = comp != null && !ReferenceEquals(topDoc, targetDoc);

        var fm = topDoc.FeatureManager;

        // Stale selections would be passed into InsertAxis2 or FeatureCircularPattern5 as extra
        // inputs, so both documents are cleared before anything is selected.
        topDoc.ClearSelection2(true);
        if (usedEditPart) targetDoc.ClearSelection2(true);

        // Resolve the rotation axis. Prefer an explicit AXIS/EDGE name; fall back to the
        // cylindrical face itself, which SolidWorks accepts as the revolve direction.
        bool axisSelected = false;
        if (!string.IsNullOrWhiteSpace(spec.AxisName))
            axisSelected = PatternDirectionSelector.TrySelectRotationAxis(
                topDoc, targetDoc, comp, spec.AxisName, 1, append: false);

        // The cylinder or cone test runs before selecting, so a planar face drops through to the
        // synthesised-axis branch below instead of being passed as the rotation direction.
        if (!axisSelected && !string.IsNullOrWhiteSpace(spec.FacePid) &&
            FaceHasIntrinsicAxis(topDoc, spec.FacePid))
        {
            // Cylindrical / conical faces carry their own axis. Selecting one directly tells
            // FeatureCircularPattern5 exactly which axis to revolve about.
            try
            {
                if (FacePidSelector.TrySelectFace(topDoc, spec.FacePid, append: false, mark: 1))
                    axisSelected = true;
            }
            catch
            {
                /* fall through to axisSelected==false branch below */
            }
        }

        // The refusal has to come before TryCreateFaceNormalAxis, otherwise a refused request
        // would already have left a stray reference axis in the tree.
        if (!axisSelected && !string.IsNullOrWhiteSpace(spec.FacePid))
        {
            // Planar face: synthesise an axis through the model origin whose direction is
            // the face normal (InsertAxis2 with two perpendicular coordinate planes).
            if (FaceOriginAxisWouldMisCenter(topDoc, spec.FacePid, out var offsetMm))
            {
                topDoc.ClearSelection2(true);
                if (usedEditPart)
                {
                    try { targetDoc.ClearSelection2(true); } catch { /* swallow */ }
                }
                return OperationResult.PreconditionFailed(
                    $"The seed face centre is {offsetMm:F1} mm off the part origin, so a face-normal " +
                    $"axis synthesised through the origin would mis-centre the pattern (wrong " +
                    $"bolt-circle centre and radius). Note a plain axisName='X'/'Y'/'Z' ALSO runs " +
                    $"through the origin and would mis-centre it the same way. To pattern this bolt " +
                    $"circle correctly, give a rotation axis that runs through the FACE centre: " +
                    $"(1) a cylindrical face or circular edge concentric with the bolt circle — " +
                    $"pass its facePid (cylindrical) or axisName; (2) a Reference Axis you create " +
                    $"through the flange centre; or (3) re-model the flange centred on the part " +
                    $"origin. Do NOT fall back to emit_solidworks_macro.");
            }

            IFeature? axisFeat = TryCreateFaceNormalAxis(topDoc, targetDoc, comp, spec.FacePid);
            if (axisFeat != null)
            {
                try
                {
                    axisSelected = axisFeat.Select2(false, 1);
                }
                catch
                {
                    axisSelected = false;
                }

                // Select2 on the feature object can fail in Edit Part, so the axis is retried by
                // name, trying the component-qualified form "Axis1@comp-1" before the bare name.
                if (!axisSelected && !string.IsNullOrEmpty(axisFeat.Name))
                {
                    string axisBase = axisFeat.Name;
                    var variants = comp != null && !string.IsNullOrWhiteSpace(comp.Name2)
                        ? new[] { $"{axisBase}@{comp.Name2}", axisBase }
                        : new[] { axisBase };
                    foreach (var nameVariant in variants)
                    {
                        axisSelected = topDoc.Extension.SelectByID2(
                            nameVariant, "AXIS", 0, 0, 0, false, 1, null, 0);
                        if (axisSelected) break;
                    }
                }
            }
        }

        if (!axisSelected)
        {
            topDoc.ClearSelection2(true);
            string why = string.IsNullOrWhiteSpace(spec.AxisName)
                ? "No axisName was provided and a face-normal axis could not be created from facePid."
                : $"'{spec.AxisName}' was not found as an AXIS or EDGE entity.";
            string hint = comp != null
                ? " In assembly context pass componentPath and facePid from the seed face, or axisName='Y'/'X'/'Z'."
                : "";
            return OperationResult.Error(
                $"Circular pattern axis could not be resolved. {why}{hint} " +
                $"Pass axisName='Y' (top/bottom bolt circle), 'X', or 'Z', or reuse facePid from create_hole_wizard. Do NOT fall back to emit_solidworks_macro.");
        }

        // Pattern the seed alone. Selecting the feature patterns every body it produced, so on
        // a multi-body component that swarms the bodies that are not part of the ring too.
        PatternSeedBody? seedBody = PatternSeedTarget.WholeBodyOwnedBySeed(targetDoc, spec.SeedFeatureName);
        // Mark 4 tags the seed as the pattern body; the axis was selected earlier with mark 1, and
        // FeatureCircularPattern5 tells the two inputs apart by these marks.
        bool seedSelected = seedBody != null
            ? PatternSeedTarget.TrySelectBody(topDoc, seedBody.Body)
            : PatternDirectionSelector.TrySelectSeedFeature(
                topDoc, targetDoc, comp, spec.SeedFeatureName, mark: 4, append: true);
        if (!seedSelected)
        {
            topDoc.ClearSelection2(true);
            string seedHint = comp != null
                ? "Use list_component_features(componentName=...) to confirm the exact name inside the component."
                : "Use list_features to confirm the exact name.";
            return OperationResult.Error(
                $"Feature '{spec.SeedFeatureName}' not found. {seedHint}");
        }
        // Seed geometry and the feature count are both captured before the pattern call, so the
        // check after it can compare the instances against the seed and see the tree grow.
        var seedSamples = PatternInstanceGeometry.Capture(targetDoc, spec.SeedFeatureName);
        var guard = new FeatureCountGuard(targetDoc);

        // If EqualSpacing → use 2π (360°); otherwise use the caller-supplied angle.
        double spacingRadians = spec.EqualSpacing
            ? 2.0 * Math.PI
            : UnitConvert.DegreesToRadians(spec.SpacingAngleDeg);

        IFeature? patFeature = null;
        try
        {
            // When EqualSpacing is true, spacingRadians is a full 2π and SolidWorks spreads Count
            // instances across it, for example 6 instances land 60° apart. Otherwise the angle is
            // the step between instances, so 6 instances at 30° cover 150°. The second-direction
            // arguments are set so that only one direction is patterned.
            patFeature = fm.FeatureCircularPattern5(
                spec.Count,
                spacingRadians,
                spec.ReverseDir,
                "",
                spec.GeometryPattern,
                spec.EqualSpacing,
                false,  // VaryInstance
                false,  // SyncSubAssemblies
                false,  // BDir2
                false,  // BSymmetric
                1,      // Number2
                0.0,    // Spacing2
                "",     // DName2
                false); // EqualSpacing2
        }
        catch (Exception ex)
        {
            topDoc.ClearSelection2(true);
            if (usedEditPart)
            {
                try { targetDoc.ClearSelection2(true); } catch { /* swallow */ }
            }
            return OperationResult.Error(
                $"FeatureCircularPattern5 threw: {ex.Message}");
        }

        topDoc.ClearSelection2(true);
        if (usedEditPart)
        {
            try { targetDoc.ClearSelection2(true); } catch { /* swallow */ }
        }

        // Both checks are needed: the call can return null even though a feature was added, and a
        // returned object alone does not prove the tree grew.
        if (!guard.FeatureWasAdded || patFeature == null)
        {
            return OperationResult.SilentFailure(
                BuildPatternSilentFailureMessage(spec, usedEditPart, seedBody));
        }

        string patternName = patFeature.Name;

        // Deletion is treated as done only if the pattern can no longer be found by name
        // afterwards; AbsorbedSubFeatures.Keep leaves the seed in the tree.
        RegisterRestorePoint(
            $"removal of the pattern '{patternName}' this call created", () =>
        {
            FeatureErrorScanner.TryDeleteFeatureByName(
                targetDoc, patternName, AbsorbedSubFeatures.Keep);
            return SketchEditHelper.FindFeatureByName(targetDoc, patternName) == null;
        });

        var measurements = new System.Collections.Generic.Dictionary<string, double>();
        if (!spec.EqualSpacing)
            measurements["spacingAngleDeg"] = spec.SpacingAngleDeg;

        // Confirm the instances actually landed on material instead of assuming they did.
        return PatternArtifactCheck.BuildResult(
            "Circular pattern",
            targetDoc,
            seedSamples,
            patFeature,
            spec.Count,
            guard.Delta,
            circular: true,
            measurements);
    }

    /// <summary>
    /// Surface the usual cause — a seed sitting ON the rotation axis — when the pattern call
    /// returns no feature.
    /// </summary>
    private static string BuildPatternSilentFailureMessage(
        CircularPatternSpec spec, bool assemblyMode, PatternSeedBody? seedBody)
    {
        string target = PatternSeedTarget.SeparateBodySeedHint(spec.SeedFeatureName, seedBody);
        string cause = seedBody != null
            ? "The seed geometry is fine, so the rotation axis is the remaining variable: it " +
              "must NOT pass through the body being replicated. Pass a facePid for a " +
              "cylindrical face concentric with the circle you want, or a Reference Axis you " +
              "created through that centre."
            : "Most likely the seed lies ON the rotation axis — SolidWorks cannot revolve a " +
              "feature about an axis it sits on. If this is a bolt circle, the seed must be " +
              "offset from the axis by the PCD radius; otherwise pass a different " +
              "axisName='Y'/'X'/'Z' or a facePid.";
        string asm = assemblyMode
            ? " In assembly Edit-Part mode also confirm the axis was selected in the " +
              "COMPONENT namespace, not the assembly's, and re-send the same componentPath."
            : "";
        return $"FeatureCircularPattern5 returned no feature for seed '{spec.SeedFeatureName}'. {target} {cause}{asm}";
    }

    /// <summary>True when the face's surface is cylindrical or conical and thus has an intrinsic axis.</summary>
    private static bool FaceHasIntrinsicAxis(IModelDoc2 topDoc, string facePid)
    {
        try
        {
            IFace2? face;
            if (!FacePidSelector.TryResolveFace(topDoc, facePid, out face) || face == null)
                return false;
            ISurface? surf = face.GetSurface() as ISurface;
            if (surf == null) return false;
            return FaceCanServeAsRotationAxis(surf.IsCylinder(), surf.IsCone());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// FeatureCircularPattern5 needs an unambiguous rotation line. A cylindrical or conical
    /// face provides its own — the axis it was generated about — so it can serve directly as
    /// the rotation direction. A planar face has no line of its own, so an axis through the
    /// model origin along the face normal is synthesised instead. Making that distinction
    /// explicit stops the two cases being confused.
    /// </summary>
    internal static bool FaceCanServeAsRotationAxis(bool isCylinder, bool isCone)
        => isCylinder || isCone;

    /// <summary>
    /// Perpendicular distance in millimetres from a point to the part origin axis that runs
    /// through the origin along the given direction. The direction is normalised first; a
    /// zero-length direction gives zero. Pure so it is unit-testable without a SolidWorks
    /// session.
    /// </summary>
    internal static double PerpendicularOffsetFromOriginAxisMm(
        double cx, double cy, double cz,
        double nx, double ny, double nz)
    {
        // Returning zero for a degenerate normal makes the caller treat the face as centred, so
        // such a face is never refused.
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (len < 1e-12) return 0;
        nx /= len; ny /= len; nz /= len;

        // Project the centre onto the axis; the perpendicular remainder measures how far the
        // centre sits off the origin axis the fallback would synthesise.
        double t = cx * nx + cy * ny + cz * nz;
        double dx = cx - t * nx;
        double dy = cy - t * ny;
        double dz = cz - t * nz;
        return UnitConvert.MetersToMm(Math.Sqrt(dx * dx + dy * dy + dz * dz));
    }

    /// <summary>
    /// True when the centre sits farther than <see cref="FaceCenterOriginToleranceMm"/> from
    /// the origin axis — the case where an origin-based axis would mis-centre the pattern.
    /// </summary>
    internal static bool OriginAxisMisCentersFace(
        double cx, double cy, double cz,
        double nx, double ny, double nz) =>
        PerpendicularOffsetFromOriginAxisMm(cx, cy, cz, nx, ny, nz) > FaceCenterOriginToleranceMm;

    /// <summary>
    /// True when the face's centre lies off the part origin in a way that makes a face-normal
    /// axis through the origin a wrong rotation axis for FeatureCircularPattern5. <paramref
    /// name="offsetMm"/> is the perpendicular distance from the origin axis in millimetres.
    /// </summary>
    private static bool FaceOriginAxisWouldMisCenter(
        IModelDoc2 topDoc, string facePid, out double offsetMm)
    {
        offsetMm = 0;
        try
        {
            IFace2? face;
            if (!FacePidSelector.TryResolveFace(topDoc, facePid, out face) || face == null)
                return false;
            // The normal is read in whatever space topDoc reports for the face, and the box centre
            // comes from the same face, so the two are compared in one frame.
            double[]? n = face.Normal as double[];
            if (n == null || n.Length < 3) return false;
            if (!FacePlaneHelper.TryGetFaceBoxCenter(face, out double cx, out double cy, out double cz))
                return false;
            offsetMm = PerpendicularOffsetFromOriginAxisMm(cx, cy, cz, n[0], n[1], n[2]);
            return offsetMm > FaceCenterOriginToleranceMm;
        }
        catch
        {
            // If the face cannot be measured, this returns false so the request is not refused;
            // axis creation may then fail later and report its own error.
            offsetMm = 0;
            return false;
        }
    }

    private static IFeature? TryCreateFaceNormalAxis(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string facePid)
    {
        try
        {
            IFace2? face;
            if (!FacePidSelector.TryResolveFace(topDoc, facePid, out face) || face == null)
                return null;
            double[]? n = face.Normal as double[];
            if (n == null || n.Length < 3) return null;

            (string plane1, string plane2) = ChoosePlanesForNormal(n);

            topDoc.ClearSelection2(true);
            if (!TrySelectTwoPlanes(topDoc, component, plane1, plane2))
            {
                topDoc.ClearSelection2(true);
                return null;
            }

            var guard = new FeatureCountGuard(targetDoc);
            // The axis created from two planes lies along their intersection line, which passes
            // through the origin, so it can only be centred for a face whose centre sits on that
            // line.
            bool ok = topDoc.InsertAxis2(false);
            topDoc.ClearSelection2(true);
            if (!ok || !guard.FeatureWasAdded) return null;

            string newAxisName = guard.FindNewFeatureName();
            if (string.IsNullOrEmpty(newAxisName)) return null;

            // The axis feature is looked up in targetDoc because in Edit Part it is created inside
            // the component; the name comparison ignores case.
            for (var f = (IFeature)targetDoc.FirstFeature()!; f != null; f = (IFeature)f.GetNextFeature()!)
            {
                if (string.Equals(f.Name, newAxisName, StringComparison.OrdinalIgnoreCase))
                    return f;
            }
            return null;
        }
        catch
        {
            topDoc.ClearSelection2(true);
            return null;
        }
    }

    private static bool TrySelectTwoPlanes(
        IModelDoc2 topDoc, IComponent2? component, string plane1, string plane2)
    {
        foreach (string p1 in PlaneNameCandidates(plane1, component))
        {
            bool selected = TrySelectPlane(topDoc, p1, append: false);
            if (!selected) continue;
            foreach (string p2 in PlaneNameCandidates(plane2, component))
            {
                if (!TrySelectPlane(topDoc, p2, append: true)) continue;
                return true;
            }
            // Clearing here drops a half-made pair, so the next first-plane candidate does not
            // start with a stray selection.
            topDoc.ClearSelection2(true);
        }
        return false;
    }

    private static IEnumerable<string> PlaneNameCandidates(string planeName, IComponent2? component)
        => StandardPlaneNames.ComponentScopedCandidates(planeName, component?.Name2);

    private static bool TrySelectPlane(IModelDoc2 doc, string planeName, bool append)
    {
        // Standard planes are selected under the "PLANE" type first, then retried as "REFPLANE",
        // because the accepted type string differs by context.
        bool ok = doc.Extension.SelectByID2(
            planeName, "PLANE", 0, 0, 0, append, 0, null, 0);
        if (ok) return true;
        return doc.Extension.SelectByID2(
            planeName, "REFPLANE", 0, 0, 0, append, 0, null, 0);
    }

    private static (string plane1, string plane2) ChoosePlanesForNormal(double[] n)
    {
        // Pick the coordinate-plane pair whose cross product aligns with the face normal.
        // Right-handed: plane1 × plane2 = the missing axis.
        double ax = Math.Abs(n[0]), ay = Math.Abs(n[1]), az = Math.Abs(n[2]);
        // The normal's largest component picks the axis. Ties go to Y first, then X, so a 45°
        // normal (0.707, 0.707, 0) chooses the Y axis.
        string missing = ay >= ax && ay >= az ? "Y" : ax >= az ? "X" : "Z";
        return StandardPlaneNames.PlanePairForAxis(missing).Value;
    }
}
