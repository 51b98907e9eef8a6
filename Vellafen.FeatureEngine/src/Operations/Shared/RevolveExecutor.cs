using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Shared Revolve implementation powering both <c>operation.boss-revolve</c>
/// (a new Revolved Boss/Base) and <c>operation.cut-revolve</c> (a Revolved
/// Cut). They run the identical pipeline — same sketch resolution, same
/// axis-selection fallback chain (named axis -> construction-line retry),
/// same thin-feature and merge handling on the shared
/// <see cref="FeatureManager.FeatureRevolve2_2"/> builder — and differ only in
/// the study effect they declare and the words the result and the two
/// disambiguating messages use.
///
/// <b>Component-context support.</b> Both revolve operations are
/// <see cref="IComponentContextCapable"/>: an explicit
/// <see cref="RevolveSpec.ComponentPath"/> scopes the revolve to that
/// component via the same nested "Edit Part" scope the sketch tools use.
/// When <c>ComponentPath</c> is null the operation runs on the active
/// document exactly as before.
///
/// <b>Why axis selection has an automatic fallback.</b> Most parts have both
/// a Centerline-tool entity AND at least one construction line. The API's
/// revolve picker often prefers the construction line, breaking designs that
/// spec a strict dash-dot Centerline. Callers can pass
/// <see cref="RevolveSpec.AxisName"/> to name a reference axis instead, or
/// rely on the auto-retry that first lets the builder pick the axis and then
/// tries each construction line in the sketch as the axis.
//
// Selection caution: the profile carries Mark=0 and the axis Mark=4.
// ClearSelection2(true) before every selection attempt prevents the
// previous Mark=4 (axis) from leaking through.
public abstract class RevolveExecutor : FeatureOperatorBase<RevolveSpec>
{
    // Selection marks — these values are critical to revolve semantics.
    // Mark=4 = axis (centerline) selection — tells revolve which line is the rotation center.
    // Mark=0 = profile (sketch) selection — tells revolve which geometry to spin.
    // DO NOT EXPOSE as parameters; always pass mark=0 for profile, mark=4 for axis.
    private const int AxisSelectionMark = 4;
    private const int ProfileSelectionMark = 0;

    /// <summary>
    /// Supplies the effect, merge policy, tool name, labels and failure text that set the boss and
    /// cut operations apart.
    /// </summary>
    private readonly RevolveVariant _variant;

    protected RevolveExecutor(RevolveVariant variant)
    {
        _variant = variant;
    }

    protected override GeometricEffect ExpectedEffect => _variant.Effect;

    protected override bool DeclaresMergeIntent(RevolveSpec spec)
        => _variant.HonoursMerge && spec.Merge;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, RevolveSpec spec)
    {
        // A null doc comes from CheckPreconditionsPublic. Document-type, component and sketch
        // checks are all skipped, and the spec alone passes.
        if (doc is null)
            return PreconditionResult.Ok();

        bool isPart = DocumentContext.IsPart(doc);
        bool isAssembly = DocumentContext.IsAssembly(doc);
        // Relaxed to Part OR Assembly by design (feedback), used in both the
        // unscoped case (ComponentPath == null) and the scoped case
        // (ComponentPath names a Part/Assembly component). A Drawing is
        // always refused: no 3D feature path exists for it.
        if (!isPart && !isAssembly)
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly(_variant.ToolName),
                resolution: "Open or activate a Part or Assembly document, then retry.");
        }

        // Component-context support. Leaving the component path to every
        // caller was how several tools silently mutated the wrong document,
        // so presence and document type are enforced here, at the bottom of
        // the pipeline.
        var componentContext = DocumentContext.RequireComponentPathInAssembly(
            doc, _variant.ToolName, spec.ComponentPath, "the " + _variant.Noun);
        // A failed component check is returned unchanged, so its message and precondition text
        // reach the caller as they are.
        if (!componentContext.IsMet)
            return componentContext;

        // A Part-level revolve needs an INACTIVE sketch and the assembly path
        // switches in place, the same constraint every sketch consumer
        // documents.
        return isPart
            ? DocumentContext.RequireNoActiveSketch(doc, _variant.ToolName)
            : PreconditionResult.Ok();
    }

    protected override IOperationResult ValidateSpec(RevolveSpec spec)
        => ThinFeatureThickness.Validate(spec.ThinFeature, spec.WallThicknessMeters);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, RevolveSpec spec)
    {
        // Revolve was the lone first-cohort operation to mutate the top-level
        // doc unconditionally: it ignored ComponentPath outright and mapped the
        // plain candidate list (components == null -> null). On a multi-body
        // assembly (idle-desk-clamp's lid living next to the base) that
        // resolved against the wrong component's documents. Scoping goes
        // through AssemblyEditPartScope, the same path the sketch tools use,
        // so the boss-revolve/cut-revolve paths are byte-for-byte unchanged
        // when ComponentPath is absent.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!scope.Success)
            return scope.FailureResult!;
        IModelDoc2 topDoc = scope.TopDoc!;
        IModelDoc2 targetDoc = scope.TargetDoc!;
        SolidWorks.Interop.sldworks.IFeatureManager featMgr = targetDoc.FeatureManager;
        // Clears before the topology snapshot and feature guard are taken, so neither a leftover
        // selection nor a later selection attempt can carry a stale Mark=4 axis into the first
        // revolve.
        topDoc.ClearSelection2(true);
        // Taken before any mutation. BuildSuccess diffs against it to report only the faces and
        // edges that the revolve created.
        var topoSnapshot = CapturePreMutationTopology(targetDoc);
        // This outer guard spans every attempt in this call, including retries whose features were
        // deleted. Its Delta is the net change reported on success, separate from the per-attempt
        // guard inside TryRevolve.
        var featureGuard = new FeatureCountGuard(targetDoc);

        var profileChoice = SketchTreeHelper.ResolveProfileSketch(
            targetDoc, spec.SketchName, _variant.ToolName, _variant.Noun + " profile");
        if (profileChoice.Refusal is not null)
            return profileChoice.Refusal;
        string? sketchName = profileChoice.SketchName;

        // Reached when the resolver neither refused nor picked a sketch.
        if (sketchName is null)
            return OperationResult.Error(
                $"No sketch found in the feature tree. Create a sketch first, exit it, then call {_variant.ToolName}. " +
                $"Alternatively pass 'sketchName' explicitly.");

        // A consumed sketch is invisible to GetFeatures (the consuming feature
        // absorbs it as a child) while still being the one resolved here,
        // which surfaced as an opaque SilentFailure below.
        // Refuse explicitly rather than letting FeatureRevolve2_2 bail on a
        // sketch it cannot select.
        if (SketchTreeHelper.TryFindConsumingFeature(targetDoc, sketchName, out var consumer))
        {
            return OperationResult.PreconditionFailed(
                $"Sketch '{sketchName}' is already consumed by feature '{consumer}' and cannot be " +
                $"reused for a {_variant.Noun}.",
                "Create a NEW sketch (profile + centerline) with create_sketch, then call " +
                _variant.ToolName + " with that new sketch's name.");
        }

        // Select the sketch (profile). Mark 0. Clear first to head off any
        // leftover Mark-4 selections from a prior attempt.
        if (!SketchTreeHelper.TrySelectSketchByName(topDoc, targetDoc, scope.Component, sketchName,
                mark: ProfileSelectionMark, append: false))
        {
            topDoc.ClearSelection2(true);
            return SketchTreeHelper.SketchSelectionFailed(targetDoc, sketchName);
        }

        // Built once and reused by every attempt, so the pid, named-axis, auto and
        // construction-line paths all send identical angles, thin settings and merge flags; only
        // the axis selection differs.
        var geometry = BuildGeometry(spec);

        // 1) spec.AxisPid — select the revolve axis by the pid the introspection
        // tool reported for that very segment, with no other fallback. A pid is
        // the only way to name a CONSTRUCTION LINE, which has no @sketch name:
        // the name-based axisName below cannot reach one, so construction-line
        // designs had no way to choose their axis on create at all — only the
        // repair stamp, after the feature already existed with the wrong one
        // (the construction-line blocker, which the
        // fallback chain resolved silently to a line that was not the one the
        // caller wanted).
        if (!string.IsNullOrWhiteSpace(spec.AxisPid))
        {
            // Appends with Mark=4 without clearing, so the profile already selected with Mark=0
            // stays in the selection set. Clearing here would drop the profile and leave the
            // builder with only an axis.
            if (!SketchSegmentPidSelector.TrySelectSegmentWithoutClear(
                    targetDoc, spec.AxisPid, append: true, mark: AxisSelectionMark))
            {
                topDoc.ClearSelection2(true);
                return OperationResult.Error(
                    $"Revolve axis pid '{spec.AxisPid}' did not resolve to a sketch segment in this " +
                    $"document. Re-read it from get_sketch_introspection(sketchName=...).segments[i].pid " +
                    $"— a pid is only valid for the document it was read from, and it goes stale once " +
                    $"the sketch is consumed by a feature.");
            }

            // One attempt only. TryRevolve clears the selection after the builder runs, so neither
            // the profile nor this axis survives for a retry.
            var (namePid, pidError) = TryRevolve(topDoc, targetDoc, featMgr, geometry);
            if (pidError is not null)
                return pidError;
            if (namePid is not null)
                return BuildSuccess(namePid, profileChoice, spec, spec.AxisPid, targetDoc, topoSnapshot, featureGuard.Delta);

            // Clears again so no partial selection outlives this failure result, even though
            // TryRevolve has already cleared once.
            topDoc.ClearSelection2(true);
            return OperationResult.SilentFailure(
                $"{_variant.ApiCall} returned no feature for sketch '{sketchName}' about the segment given as " +
                $"axisPid. The axis resolved and was selected, so this is the geometry: " +
                $"{ProfileGeometryDemands()} No other axis was tried — you named this one, so substituting a " +
                $"different one would build a different part.");
        }

        // 2) Named axis — try ONLY this reference, no centerline auto-fall-back.
        if (!string.IsNullOrWhiteSpace(spec.AxisName))
        {
            if (!NamedAxisSelector.TrySelect(targetDoc, spec.AxisName, spec.AxisEntityType, out string usedName))
            {
                topDoc.ClearSelection2(true);
                return OperationResult.Error(
                    NamedAxisSelector.NotFound(
                        spec.AxisName, NamedAxisSelector.TypesToTry(spec.AxisEntityType)));
            }

            var (namePid, nameError) = TryRevolve(topDoc, targetDoc, featMgr, geometry);
            if (nameError is not null)
                return nameError;
            if (namePid is not null)
                return BuildSuccess(namePid, profileChoice, spec, spec.AxisName!, targetDoc, topoSnapshot, featureGuard.Delta);

            topDoc.ClearSelection2(true);
            return OperationResult.SilentFailure(
                $"{_variant.ApiCall} returned no feature for sketch '{sketchName}' with axis '{spec.AxisName}'. " +
                $"Check: {ProfileGeometryDemands()} Verify the axis is correctly positioned relative to the profile.");
        }

        // 3) Auto-detect (Centerline + Line fallback).
        var (firstTryFeature, firstTryError) = TryRevolve(topDoc, targetDoc, featMgr, geometry);
        if (firstTryError is not null)
            return firstTryError;
        if (firstTryFeature is not null)
            return BuildSuccess(firstTryFeature, profileChoice, spec, usedAxisName: null, targetDoc, topoSnapshot, featureGuard.Delta);

        // Retry pass: try each construction line in the sketch as the
        // axis (mark=4).
        var axisRetry = TryWithConstructionLines(topDoc, targetDoc, featMgr, sketchName, geometry, scope.Component);
        if (axisRetry.Feature is not null)
            return BuildSuccess(axisRetry.Feature, profileChoice, spec, axisRetry.UsedLineName, targetDoc, topoSnapshot, featureGuard.Delta);

        topDoc.ClearSelection2(true);
        // A zero count means the sketch had no construction lines at all, not that every attempt
        // was skipped.
        string axisSummary = axisRetry.TriedLineCount > 0
            ? $" Auto-retry tried {axisRetry.TriedLineCount} construction line(s) from the sketch as axis — all failed."
            : " The sketch has no construction lines to try as auto-axis.";
        return OperationResult.SilentFailure(
            $"{_variant.ApiCall} returned no feature for sketch '{sketchName}'.{axisSummary} " +
            $"Possible causes:\n" +
            NumberedCauses() +
            $"If the sketch has construction lines, pass the centerline's pid from " +
            $"get_sketch_introspection(sketchName='{sketchName}').segments[i].pid as axisPid — " +
            $"that selects the segment itself, with no name to spell.");
    }

    /// <summary>
    /// What the geometry demands of the profile — the half of every failure a
    /// retry does NOT troubleshoot, since only the axis changes between
    /// attempts. Cut and boss DIFFER here, which is why build-chamber-brackets
    /// turned a correct cut-revolve into a boss: the agent's "Merge result"
    /// signal had no motive under the boss sentence.
    /// </summary>
    private string ProfileGeometryDemands() => _variant.IsCut
        ? "the revolved profile must intersect existing solid material, and must lie entirely to ONE SIDE " +
          "of the axis (no straddling), and be closed for a solid cut."
        : "the profile must be entirely to ONE SIDE of the axis (no straddling), and closed for a solid " +
          "revolve.";

    private string NumberedCauses()
    {
        var causes = new List<string>(_variant.ExtraFailureCauses)
        {
            "No revolve axis: the sketch needs either a Centerline-tool entity (dash-dot), a named reference axis (pass axisName), or a construction line usable as axis.",
            "Profile straddles the axis: all profile geometry must be entirely on ONE SIDE of the axis.",
            $"Open profile: for a solid {_variant.Noun} the profile must be a closed loop.",
            "Profile geometry issue: no self-intersecting contours, no zero-length lines.",
        };

        var lines = new System.Text.StringBuilder();
        // Numbering is 1-based and the variant's extra causes come first. For example, with two
        // extra causes the four generic ones are numbered 3 to 6.
        for (int i = 0; i < causes.Count; i++)
            lines.Append("  ").Append(i + 1).Append(". ").Append(causes[i]).Append('\n');
        return lines.ToString();
    }

    /// <summary>
    /// Single geometry mapping consumed by every revolve attempt and by
    /// <see cref="MapRevolveParamsPublic"/>, so callers always see the SAME
    /// parameters that the live attempts used.
    /// </summary>
    private RevolveGeometry BuildGeometry(RevolveSpec spec)
    {
        var (blind, revType2, endCond2) = RevolveFeatureBuilder.EndConditions(spec.RevolveType);
        double angleRad = UnitConvert.DegreesToRadians(spec.AngleDeg);
        double angle2Rad = UnitConvert.DegreesToRadians(spec.Angle2Deg);
        // A variant that does not honour merge always passes Merge=true. Only a variant that
        // honours merge lets spec.Merge turn it off. DeclaresMergeIntent applies the same
        // HonoursMerge gate.
        return new RevolveGeometry(
            SingleDir: blind,
            IsSolid: true,
            Dir1Type: revType2,
            Dir2Type: endCond2,
            Dir1Angle: angleRad,
            Dir2Angle: angle2Rad,
            ReverseDir: spec.ReverseDir,
            IsThin: spec.ThinFeature,
            ThinThickness: spec.ThinFeature ? spec.WallThicknessMeters : 0.0,
            Merge: !_variant.HonoursMerge || spec.Merge,
            IsCut: _variant.IsCut);
    }

    /// <summary>
    /// Returns the new feature on success, null on failure, and an error
    /// result when the builder threw. Always ClearSelection2(true) after the
    /// call so the next retry starts from a known-clean selection.
    /// </summary>
    private (IFeature?, IOperationResult?) TryRevolve(
        IModelDoc2 topDoc, IModelDoc2 targetDoc,
        SolidWorks.Interop.sldworks.IFeatureManager featMgr,
        RevolveGeometry geometry)
    {
        // A guard for this attempt only. Its FeatureWasAdded decides success for this single call,
        // independent of the outer guard.
        var featureGuard = new FeatureCountGuard(targetDoc);
        IFeature? resultPid;
        try
        {
            resultPid = RevolveFeatureBuilder.Invoke(featMgr, geometry);
        }
        catch (System.Exception ex)
        {
            topDoc.ClearSelection2(true);
            return (null, OperationResult.Error($"{_variant.ApiCall} threw an exception: {ex.Message}"));
        }

        // Cleanup — leaving a stale selection state makes the next
        // SelectByID2 look unhandled because the Mark prefix attaches to
        // already-selected entities.
        topDoc.ClearSelection2(true);

        // The feature count, not the builder's return value, decides success. A null return with a
        // new feature still counts, and a non-null return with no new feature counts as failure.
        if (!featureGuard.FeatureWasAdded)
            return (null, null);

        // When the builder returns null but a feature was added, the feature is looked up by its
        // new name. This can still yield null if the name lookup fails.
        return (resultPid ?? FeatureNamed(featureGuard.FindNewFeatureName(), targetDoc), null);
    }

    private AutoAxisRetry TryWithConstructionLines(
        IModelDoc2 topDoc, IModelDoc2 targetDoc,
        SolidWorks.Interop.sldworks.IFeatureManager featMgr,
        string sketchName, RevolveGeometry geometry,
        SolidWorks.Interop.sldworks.IComponent2? component)
    {
        var lineNames = SketchTreeHelper.CollectConstructionLineNames(targetDoc, sketchName);
        if (lineNames.Count == 0)
            return new AutoAxisRetry(null, null, 0);

        int tried = 0;
        foreach (var lineName in lineNames)
        {
            // Every candidate line starts from an empty selection, so an axis appended on the
            // previous iteration cannot combine with this one.
            topDoc.ClearSelection2(true);

            if (!SketchTreeHelper.TrySelectSketchByName(topDoc, targetDoc, component, sketchName,
                    mark: ProfileSelectionMark, append: false))
            {
                // A line whose profile reselection fails is skipped without being counted in
                // tried.
                continue;
            }

            // Append the line with Mark=4 (revolve axis).
            string axisId = lineName + "@" + sketchName;
            bool axisSelected = targetDoc.Extension.SelectByID2(
                axisId, "EXTSKETCHSEGMENT", 0, 0, 0,
                true, AxisSelectionMark, null, 0);
            // Counted once the axis selection has been attempted, even when it fails. With three
            // lines where one axis does not select, TriedLineCount is still 3.
            tried++;

            if (!axisSelected)
                continue;

            // Builder exceptions are ignored here, so one throwing line does not stop the
            // remaining lines from being tried.
            var (feature, _) = TryRevolve(topDoc, targetDoc, featMgr, geometry);
            if (feature is not null)
            {
                // A feature built with a blocking error is deleted and the loop moves on. Only an
                // error-free feature ends the retry, and none of the rejected attempts stay in the
                // tree.
                if (FeatureErrorScanner.FeatureHasBlockingError(feature, targetDoc, out _))
                    FeatureErrorScanner.TryDeleteFeatureByName(targetDoc, feature.Name, AbsorbedSubFeatures.Keep);
                else
                    return new AutoAxisRetry(feature, axisId, tried);
            }
            // Fell through to next axis attempt — e.g., line was a construction
            // chamfer reference, not a revolve axis.
        }

        return new AutoAxisRetry(null, null, tried);
    }

    private IOperationResult BuildSuccess(
        IFeature feature, ProfileSketchChoice profile, RevolveSpec spec,
        string? usedAxisName, IModelDoc2 doc, BodyTopologySnapshot topoSnapshot,
        int featureCountDelta)
    {
        // Falls back to an empty name so the message never shows "null".
        string usedSketchName = profile.SketchName ?? string.Empty;
        // The angles are shown with F0, so they are rounded to whole degrees. Example: a Mid Plane
        // of 90° reads "90° total, 45° per side", and 45° reads "45° total, 23° per side" because
        // 22.5 rounds.
        string directionDetail = spec.RevolveType switch
        {
            RevolveDirectionMode.MidPlane =>
                $" (Mid Plane — symmetric, {spec.AngleDeg:F0}° total, {spec.AngleDeg / 2.0:F0}° per side)",
            RevolveDirectionMode.TwoDirection =>
                $" ({spec.AngleDeg:F0}° + {spec.Angle2Deg:F0}°, two directions)",
            _ =>
                $" ({spec.AngleDeg:F0}°)",
        };
        string wallDetail = spec.ThinFeature
            ? $", thin wall {UnitConvert.MetersToMm(spec.WallThicknessMeters):F1} mm"
            : "";
        string axisDetail = !string.IsNullOrWhiteSpace(usedAxisName)
            ? $", axis: '{usedAxisName}'"
            : "";
        var result = new OperationResult
        {
            Success = true,
            FeatureName = feature.Name,
            FeatureCountDelta = featureCountDelta,
            Warnings = profile.AutoPickNote is not null
                ? new[] { profile.AutoPickNote }
                : System.Array.Empty<string>(),
            UserFacingMessage =
                $"{_variant.FeatureLabel} **{feature.Name}** created from sketch " +
                $"'{usedSketchName}'{directionDetail}{wallDetail}{axisDetail}.",
        };
        var topologyDiff = BodyTopologyHelper.Diff(doc, topoSnapshot);
        if (topologyDiff.HasAny)
        {
            result = result
                .WithDetail("createdFaces", topologyDiff.CreatedFacesForResult)
                .WithDetail("createdEdges", topologyDiff.CreatedEdgesForResult);
        }

        // Read the committed angle(s) back through SolidWorks and
        // attach the shared committed-parameter receipt when the declared angle differs. Every
        // speced revolve had no post-commit check of its angle.
        string compactId = System.Guid.NewGuid().ToString("N");
        var angleReadback = RevolveAngleReadback.TryBuild(
            feature, spec.AngleDeg, compactId, spec.ComponentPath, _variant.ToolName);
        // A null readback means no receipt is attached and the plain result is returned unchanged.
        return angleReadback is null
            ? result
            : CommittedParameterReadback.AttachReceipt(
                result, _variant.ToolName,
                Vellafen.FeatureEngine.Contracts.MutationIntent.Create, spec.ComponentPath,
                expectedFeatureName: feature.Name, mutationId: compactId,
                readbacks: new[] { angleReadback });
    }

    /// <summary>
    /// Resolves a feature by name (case-insensitive) by walking the
    /// document's top-level feature list from <c>FirstFeature()</c>.
    /// Returns null if nothing matches.
    /// </summary>
    private static IFeature? FeatureNamed(string? name, IModelDoc2 doc)
    {
        // A null or blank name returns null without walking the tree.
        if (string.IsNullOrWhiteSpace(name))
            return null;
        try
        {
            // Only top-level features are walked, so a feature nested under another is not found
            // here.
            for (IFeature? f = doc.FirstFeature() as IFeature; f is not null; f = f.GetNextFeature() as IFeature)
            {
                if (string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase))
                    return f;
            }
        }
        catch { /* best-effort resolution */ }
        return null;
    }

    /// <summary>
    /// Outcome of the construction-line auto-retry. Carries the feature
    /// (when a revolve succeeded), the axis-selection ID used to
    /// achieve it, and how many attempts were made — context primarily
    /// for the diagnostic message on full failure.
    /// </summary>
    private readonly record struct AutoAxisRetry(IFeature? Feature, string? UsedLineName, int TriedLineCount);

    // -------------------------------------------------------------------
    // Public wrappers used by SeededOperations when the agent invokes the
    // operation directly and we want the same geometry mapping/precondition/
    // validation that the executor applies internally.
    // -------------------------------------------------------------------

    public PreconditionResult CheckPreconditionsPublic(RevolveSpec spec) => CheckPreconditions(null, spec);
    public IOperationResult ValidateSpecPublic(RevolveSpec spec) => ValidateSpec(spec);
    /// <summary>
    /// Returns the same mapping that the live attempts use, so the geometry previewed here matches
    /// what is sent to the builder.
    /// </summary>
    public RevolveGeometry MapRevolveParamsPublic(RevolveSpec spec) => BuildGeometry(spec);
}
