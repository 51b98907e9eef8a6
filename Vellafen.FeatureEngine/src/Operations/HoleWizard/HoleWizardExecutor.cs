/*
 * Builds a hole on a chosen model face, in a part or inside an assembly component. Preconditions
 * refuse a missing or unsuitable document or a face that cannot take a hole. ExecuteCore then
 * turns a faceSelector into a facePid, binds the target and enters the component edit scope. Plain
 * diameters go to the drilled path (SimpleHole2 for one position, otherwise a sketch-and-cut);
 * named sizes go to a HoleWizard5 sweep over Toolbox triplets, which can fall back to a clearance
 * or tap-drill bore. After a native feature is built, MovePlacementPoints rewrites its placement
 * sketch, and a hard placement failure deletes the feature again through TryRemoveFeature. The
 * model point of the first moved hole is kept in an instance field for ResolveSpatialOutcome, and
 * the building paths end in HoleResult, which checks the bore count.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using static Vellafen.FeatureEngine.Base.FeatureEngineErrors;
namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Create a hole on a specified face. Plain drilled diameters go through SimpleHole2, or through a
/// sketch-and-cut when SimpleHole2 cannot serve the call; named sizes go through a Hole Wizard Toolbox
/// sweep, with a clearance or tap-drill bore as the disclosed fallback.
/// </summary>
public sealed class HoleWizardExecutor : FeatureOperatorBase<HoleWizardSpec>
{
    /// <summary>
    /// Model-space point, in metres, where the first hole's placement point was moved. It is set
    /// only after a successful move in the SimpleHole2 or Toolbox path. TryNativeSimpleHole and
    /// ExecuteSimpleHole reset it to null, so the sketch-and-cut route never leaves a value.
    /// Because it is instance state, every build run on the same executor writes to this one field.
    /// </summary>
    private Vec3? _placementTargetModelM;

    private const double PlacementToleranceMm = 1d;

    private const string NativeCalloutNote = " It is a native hole feature, so it carries hole callout metadata.";
    /// <summary>
    /// Text used in messages when a SimpleHole2 bore is left where SimpleHole2 put it.
    /// SketchOriginPlacement below plays the same part for Toolbox features and is also DatumNote's
    /// wording for the sketch-origin datum.
    /// </summary>
    private const string NativeDrilledPlacement = "the centre of the selected face";
    private const string SketchOriginPlacement = "the sketch origin (the model origin projected onto the face)";

    /// <summary>
    /// These prefixes open the placement warnings built in MovePlacementPoints: a position found
    /// over an opening, a void check that could not run, a sketch frame too unreadable to resolve
    /// the face-centre datum, and (through UnmovedPlacementWarning) a hole that was removed because
    /// its point could not be moved.
    /// </summary>
    internal const string VoidDiagnosisPrefix = "PLACED OVER A VOID:";
    internal const string VoidUncheckedPrefix = "VOID CHECK UNAVAILABLE:";
    internal const string DatumFailurePrefix = "PLACEMENT DATUM UNRESOLVED:";
    internal const string UnmovedPlacementPrefix = "PLACEMENT NOT APPLIED:";
    /// <summary>
    /// Extra drill depth beyond the thread, in metres, used by ApplyTapDepth. A 10 mm thread depth
    /// (0.010 m) gives a tap-drill depth of 0.010 + 0.0025 = 0.0125 m.
    /// </summary>
    internal const double TapDrillTipAllowanceM = 0.0025;

    /// <summary>
    /// Each triplet is tried with the face selected under mark 1 first, then mark 0. The sweep
    /// stops at the first mark that yields a feature.
    /// </summary>
    private static readonly int[] HoleWizardSelectionMarks = { 1, 0 };

    protected override GeometricEffect ExpectedEffect => GeometricEffect.RemovesMaterial;

    /// <summary>
    /// A hole declares a location when it is not inside a component and either carries an in-plane offset
    /// or is placed at the face centre.
    /// </summary>
    protected override bool DeclaresSpatialExpectation(HoleWizardSpec spec)
    {
        // Example: with no ComponentPath, a position of (0, 0) and the SketchOrigin datum, this
        // returns false. No spatial check is then declared, and PlacementNeedsAPlanarFace does not
        // refuse curved faces. A componentPath always returns false here.
        return string.IsNullOrWhiteSpace(spec.ComponentPath) && (HasOffset(spec) || spec.PositionRef == PlacementDatum.FaceCenter);
    }

    /// <summary>
    /// The hole axis must pass through the model point the placement was moved to.
    /// </summary>
    protected override SpatialExpectation? ResolveSpatialOutcome(IModelDoc2 doc, HoleWizardSpec spec, string? featureName)
    {
        // Nothing is expected when no placement move was recorded, for example a hole left at the
        // sketch origin or one cut through the sketch-and-cut route.
        if (_placementTargetModelM is not { } target) { return null; }

        // The region collapses to the single target point. With SpatialFit.Intersects, the built
        // hole must reach that point for the expectation to hold.
        double[] region = PointRegionMm(target);
        return new SpatialExpectation(
            region, 1.0,
            $"{"create_hole_wizard"} placement at model ({UnitConvert.MetersToMm(target.X):F1}, " +
            $"{UnitConvert.MetersToMm(target.Y):F1}, {UnitConvert.MetersToMm(target.Z):F1}) mm, " +
            $"measured from {DatumNote(spec)}",
            SpatialFit.Intersects);
    }

    /// <summary>Zero-extent box around a single model point, in millimetres.</summary>
    private static double[] PointRegionMm(Vec3 pointM) => new[]
        {
        UnitConvert.MetersToMm(pointM.X), UnitConvert.MetersToMm(pointM.Y), UnitConvert.MetersToMm(pointM.Z),
        UnitConvert.MetersToMm(pointM.X), UnitConvert.MetersToMm(pointM.Y), UnitConvert.MetersToMm(pointM.Z)
    };

    /// <summary>
    /// Checks run in this order: open document, part or assembly, componentPath valid for the
    /// document, then a facePid the hole builder would refuse. The first failing check is returned.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, HoleWizardSpec spec)
    {
        if (doc == null) return PreconditionResult.Fail("No SolidWorks document is currently open.", "");
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                RequiresPartOrAssembly("create_hole_wizard"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");
        }
        PreconditionResult compPrecheck = DocumentContext.RequireComponentPathInAssembly(doc, "create_hole_wizard", spec.ComponentPath, "the new hole");
        if (!compPrecheck.IsMet) return compPrecheck;

        /* A face this builder cannot place on is refused before any hole is attempted. */
        if (!string.IsNullOrWhiteSpace(spec.FacePid))
        {
            // The refusal stays empty when the face cannot be selected or any step throws. Only an
            // explicit TryRefuse verdict blocks the call here; other face problems surface later
            // in the operation.
            string refusal = string.Empty;
            try
            {
                if (FacePidSelector.TrySelectFace(doc, spec.FacePid))
                {
                    ISelectionMgr selectionMgr = (ISelectionMgr)doc.SelectionManager;
                    // The first selected object is read as IFace2, which is null when the
                    // selection is not a face. The selection is cleared afterwards so later steps
                    // start from an empty selection.
                    HoleWizardTargetFace.TryRefuse(selectionMgr.GetSelectedObject6(1, -1) as IFace2, out refusal);
                    doc.ClearSelection2(true);
                }
            }
            catch
            {
                /* A face that cannot be selected here is reported by the operation itself. */
            }
            if (refusal.Length > 0)
            {
                return PreconditionResult.Fail(refusal,
                    $"Target a planar face: faceSelector='top'/'bottom'/'largest' picks one autonomously, or " +
                    "call locate_face to read the planar candidates and pass the facePid you mean. To cut " +
                    "through a curved wall instead, create_reference_plane(planeType='offset', " +
                    "reference1=<standard plane through the axis>, offsetMm=<radius>) then " +
                    "create_sketch(sketchPlane=<that plane name>) + create_cut_extrude. Do NOT pass this " +
                    "facePid to create_sketch — a 2D sketch cannot open on it either.");
            }
        }
        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Exposes the same spec checks that ValidateSpec applies, so a caller can validate a spec
    /// without executing it.
    /// </summary>
    public IOperationResult ValidateSpecPublic(HoleWizardSpec spec) => ValidateSpec(spec);

    protected override IOperationResult? ValidateSpec(HoleWizardSpec spec)
    {
        // At least one way to find the face is required. Depth is in metres and is only checked
        // for Blind, because ThroughAll ignores it (see DrilledDepthMetres).
        if (string.IsNullOrWhiteSpace(spec.FacePid) && string.IsNullOrWhiteSpace(spec.FaceSelector))
            return OperationResult.ValidationFailed("facePid or faceSelector must be provided.");
        if (string.IsNullOrWhiteSpace(spec.Size))
            return OperationResult.ValidationFailed(MustBeNonEmpty("size"));
        if (spec.EndCondition == HoleEndCondition.Blind && spec.Depth <= 0.0)
            return OperationResult.ValidationFailed(
                "depth must be > 0 for Blind end condition.");
        // Null means the spec passed every check.
        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, HoleWizardSpec spec)
    {
        // Everything below runs inside the rebuild deferral, including every early return, so the
        // scope is disposed on each exit path.
        using (RebuildDeferral.Begin())
        {
        FaceResolution? faceResolution = null;
        /* A faceSelector is resolved to a facePid up front; only Part documents support it. */
        if (string.IsNullOrWhiteSpace(spec.FacePid) && !string.IsNullOrWhiteSpace(spec.FaceSelector))
        {
            // faceSelector is resolved only in Part documents; in an assembly the caller must give
            // a facePid plus componentPath.
            if (!DocumentContext.IsPart(doc))
                return OperationResult.PreconditionFailed(
                    "faceSelector is supported only in Part documents. In an Assembly, select the component face, pass its facePid, and set componentPath.",
                    "Provide facePid + componentPath for assembly holes, then retry.");
            if (!FaceTargetResolver.TryResolve(doc, null, spec.FaceSelector!, "create_hole_wizard",
                FaceTargetFields.Default, out faceResolution, out IOperationResult? meldFailure))
            {
                return meldFailure!;
            }
            if (string.IsNullOrWhiteSpace(faceResolution!.FacePid))
            {
                return OperationResult.PreconditionFailed(
                    $"{"create_hole_wizard"} resolved faceSelector='{spec.FaceSelector}' but could not derive a face " +
                    "reference.",
                    "Call locate_face to confirm the face, or pass an explicit facePid, then retry.");
            }
            if (HoleWizardTargetFace.TryRefuse(faceResolution.Face, out string fallbackRefusal))
            {
                return OperationResult.PreconditionFailed(fallbackRefusal,
                    $"Target a planar face: faceSelector='top'/'bottom'/'largest' picks one autonomously, or " +
                    "call locate_face to read the planar candidates and pass the facePid you mean. To cut " +
                    "through a curved wall instead, create_reference_plane(planeType='offset', " +
                    "reference1=<standard plane through the axis>, offsetMm=<radius>) then " +
                    "create_sketch(sketchPlane=<that plane name>) + create_cut_extrude. Do NOT pass this " +
                    "facePid to create_sketch — a 2D sketch cannot open on it either.");
            }
            // From here on the spec carries the resolved facePid, so every later step uses the
            // same face. faceResolution is kept only to attach the "resolvedFace" detail at the
            // end.
            spec = spec with { FacePid = faceResolution.FacePid };
        }
        // Binds the face target; on success the binding is returned as the "targetRef" detail.
        if (!CadTargetResolver.TryResolveFace(doc, spec.TargetRef, spec.FacePid, spec.ComponentPath, out CadTargetRef binding, out OperationResult? targetFailure))
            return targetFailure!;
        /* A positioned hole on a face without a single normal is refused before anything is built. */
        if (PlacementNeedsAPlanarFace(doc, spec) is { } datumRefusal) return datumRefusal;
        using AssemblyEditPartScope scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        // The edit-part scope is disposed at the end of ExecuteCore; its TopDoc and TargetDoc are
        // the documents every build path works on.
        if (!scope.Success)
            return scope.FailureResult!;

        // Checked before any feature is built, because the component's transform is later needed
        // to map face geometry into the component's placement sketch.
        if (!ComponentTransform.TransformIsReadable(scope.Component!))
            return OperationResult.PreconditionFailed(
                "The component's placement transform (IComponent2.Transform2) could not be read, so a face measured in the assembly cannot be projected into the component part's placement sketch. Placing at the part's own coordinates would put the holes wherever the component's local origin falls, so nothing was cut.",
                "Resolve/reload the component (a suppressed, lightweight or virtual instance often will not report a transform), then retry. Opening the component's part and drilling there also works.");

        /*
        * Regular drilled holes go straight to the SimpleHole2 / sketch-and-cut path;
        * native HoleWizard5 remains for named fastener holes.
        */
        IOperationResult bypass = IsPlainDrilledHole(spec)
            ? ExecuteDrilledHole(scope, spec)
            : ExecuteToolboxHole(scope, spec);

        // Only a successful concrete OperationResult gets the extra details; failures and other
        // result types pass through unchanged.
        if (bypass is not OperationResult drilledHoleOutcome || !drilledHoleOutcome.Success)
            return bypass;

        OperationResult annotated = drilledHoleOutcome.WithDetail("targetRef", binding);
        // The "resolvedFace" detail is added only when a faceSelector was resolved at the start of
        // ExecuteCore.
        return faceResolution is null
            ? annotated
            : annotated.WithDetail("resolvedFace", faceResolution.ToResultDetail(), faceResolution.WarningTheDetailDoesNotAlreadyState());
        }
    }

    /// <summary>
    /// Refuses a positioned hole on a face that has no single plane normal to measure the offset against,
    /// before any Toolbox sweep or feature is built.
    /// </summary>
    private IOperationResult? PlacementNeedsAPlanarFace(IModelDoc2 doc, HoleWizardSpec spec)
    {
        // The same conditions as DeclaresSpatialExpectation, so an unpositioned hole or a hole
        // inside a component is never refused here.
        if (!DeclaresSpatialExpectation(spec)) { return null; }

        // A missing or unresolvable face is not refused here; the later face resolution reports
        // it.
        if (string.IsNullOrWhiteSpace(spec.FacePid)) { return null; }
        if (!FacePidSelector.TryResolveFace(doc, spec.FacePid, out IFace2? resolved) || resolved is null) { return null; }

        // A face with an outward normal counts as planar and passes. Otherwise the surface type is
        // named in the refusal, and "curved" is used when it cannot be read.
        if (FacePlaneHelper.TryGetOutwardNormal(resolved, out double nx, out double ny, out double nz)) { return null; }
        string surface = SurfaceClassificationReader.TryReadSurfaceType(resolved) ?? "curved";
        return OperationResult.PreconditionFailed(
            $"{"create_hole_wizard"}: the target face is {surface}, and a positioned hole needs a face with one normal to measure the offset against — on a curved face " +
            "the normal turns under the hole, so there is nowhere for the requested position to mean anything. Nothing was built; no Toolbox sweep was run.",
            "Build the port the way a curved wall is normally drilled: create_reference_plane tangent to the face (or offset from the plane the axis lies in), " +
            "then create_hole_wizard on THAT plane with the same size and depth. To pierce the wall radially without a plane, use create_bolt_circle " +
            "(one hole is count=1) or a create_sketch + create_cut_extrude on a plane through the axis.");
    }

    /// <summary>
    /// Drilled hole: SimpleHole2 for a single position, otherwise (or when SimpleHole2 declines)
    /// a sketch-and-cut on the resolved face.
    /// </summary>
    private IOperationResult ExecuteDrilledHole(AssemblyEditPartScope scope, HoleWizardSpec spec, double? diameterOverrideMetres = null)
    {
        double diameter;
        // The Toolbox fallbacks pass a clearance or tap-drill diameter, which skips parsing size
        // as a diameter.
        if (diameterOverrideMetres is { } diameterOverride) { diameter = diameterOverride; }
        else if (!TryResolveDrillDiameter(spec, out diameter, out IOperationResult? failure))
        {
            return failure!;
        }

        IModelDoc2? topDoc = scope.TopDoc;
        // required:false: a stale facePid with no usable selector passes through unchanged and
        // fails later at selection, not here.
        if (topDoc is not null && !string.IsNullOrWhiteSpace(spec.FacePid))
        {
            (spec, IOperationResult? drillFaceFailure) =
                ResolvePlacementFace(topDoc, spec, required: false);
            if (drillFaceFailure is not null)
            {
                return drillFaceFailure;
            }
        }

        // The anchor is resolved once and handed to SimpleHole2. The sketch-and-cut route resolves
        // it again in ExecuteSimpleHole after its own face resolution.
        if (!TryResolveFaceCenterAnchor(scope, spec,
            out Vec3? anchorModelM, out IOperationResult? datumFailure))
        {
            return datumFailure!;
        }

        // Several positions always go to sketch-and-cut, with the reason stated. For example, 3
        // positions give "...so 3 positions cannot come from one SimpleHole2 feature".
        if (!OneSimpleHole2CanDrill(spec))
        {
            return SketchCutInstead(scope, spec, diameter,
                SimpleHole2HoldsOneBore(AllPositions(spec).Count));
        }
        // A null result means SimpleHole2 declined or its placement failed and the feature was
        // removed; attempted then carries the reason into the substitution warning.
        if (TryNativeSimpleHole(scope, spec, diameter, anchorModelM, out string attempted) is { } hole)
        {
            return hole;
        }
        return SketchCutInstead(scope, spec, diameter, attempted);
    }

    /// <summary>
    /// SimpleHole2 builds exactly one bore per feature, so it is only used for a single position.
    /// </summary>
    internal static bool OneSimpleHole2CanDrill(HoleWizardSpec spec) => AllPositions(spec).Count == 1;

    /// <summary>The reason <see cref="OneSimpleHole2CanDrill"/> refuses a multi-point call.</summary>
    internal static string SimpleHole2HoldsOneBore(int positions) =>
        "SimpleHole2 was not attempted: it builds exactly one bore per feature and ignores extra placement points, " +
        $"so {positions} positions cannot come from one SimpleHole2 feature";

    /// <summary>The sketch-and-cut route, with the substitution stated in the result.</summary>
    private IOperationResult SketchCutInstead(AssemblyEditPartScope scope,
        HoleWizardSpec spec, double diameter, string attempted)
    {
        // A failed cut is returned as is, without an advisory. On success, the same advisory goes
        // into Warnings and Substitutions and is appended to the user-facing message after a ⚠
        // marker.
        IOperationResult outcome = ExecuteSimpleHole(scope, spec, diameter);
        if (!outcome.Success)
        {
            return outcome;
        }
        string advisory = SketchCutSubstitutionWarning(spec, attempted);
        return OperationResult.From(outcome) with
        {
            Warnings = new List<string>(outcome.Warnings!) { advisory },
            Substitutions = new List<string>(outcome.Substitutions!) { advisory },
            UserFacingMessage = outcome.UserFacingMessage + " ⚠ " + advisory
        };
    }

    /// <summary>
    /// Tries a native SimpleHole2 bore on the selected face and moves its placement point. Returns null
    /// (with the reason in <paramref name="attempted"/>) when the sketch-and-cut route should be used instead.
    /// </summary>
    private IOperationResult? TryNativeSimpleHole(
        AssemblyEditPartScope scope,
        HoleWizardSpec spec,
        double diameter,
        Vec3? anchorModelM, out string attempted)
    {
        // Reset first, so a declined attempt or an unmoved hole never leaves the target of an
        // earlier build.
        _placementTargetModelM = null;
        IModelDoc2? topDoc = scope.TopDoc;
        IModelDoc2? targetDoc = scope.TargetDoc;
        // SimpleHole2 works on the current selection, so both documents and a facePid to select
        // are needed.
        if (topDoc is null || targetDoc is null || string.IsNullOrWhiteSpace(spec.FacePid))
        {
            attempted = "SimpleHole2 was not attempted: no durable face reference was available to select";
            return null;
        }
        // The count snapshot is taken before the call, so Delta and FindNewFeatureName reflect
        // only what SimpleHole2 adds.
        FeatureCountGuard featureGuard = new(targetDoc);
        // The error window is opened before the call so that, when no feature comes back,
        // Reported() can add what SolidWorks reported meanwhile.
        SwErrorWindow ctx = SwErrorMessages.Open();
        IFeature? nativeFeature = null;
        try
        {
            topDoc.ClearSelection2(true);
            if (!FacePidSelector.TrySelectFace(topDoc, spec.FacePid))
            {
                attempted = "SimpleHole2 was not attempted: the placement face could not be selected";
                return null;
            }

            // The end condition is 1 for ThroughAll and 0 otherwise. The depth is the spec depth
            // for Blind and 0.0 otherwise. The remaining literal arguments are passed as written.
            nativeFeature = targetDoc.FeatureManager.SimpleHole2(
                diameter,
                true,
                false, false,
                EndConditionCode(spec.EndCondition),
                EndConditionCode(HoleEndCondition.Blind),
                DrilledDepthMetres(spec),
                0.0, false, false, false, false, 0.0, 0.0,
                false, false, false, false,
                false, true, false, true, false);
        }
        catch (Exception ex)
        {
            attempted = "SimpleHole2 threw " + ex.GetType().Name + ": " + ex.Message;
            return null;
        }
        finally
        {
            // Clears the selection on every exit from the try, including the early return when the
            // face could not be selected and the exception path.
            try { topDoc.ClearSelection2(true); } catch { }
        }
        if (nativeFeature is null)
        {
            attempted = "SimpleHole2 returned no feature; " + ctx.Reported();
            return null;
        }

        // The name comes from the returned feature, then from the feature-count guard's newly
        // added feature, then falls back to an empty string.
        string nativeName = nativeFeature.Name ?? featureGuard.FindNewFeatureName() ?? string.Empty;
        attempted = "SimpleHole2 created the bore natively";
        // No position supplied and a sketch-origin datum: SimpleHole2's own placement is kept,
        // nothing is moved, and no spatial target is recorded.
        if (!spec.PositionSupplied && spec.PositionRef == PlacementDatum.SketchOrigin)
        {
            return HoleResult(targetDoc, "create_hole_wizard", nativeName, 1, diameter, featureGuard.Delta, new List<string>(), PlacementMaterial.NotProbed,
                reported => DrilledHoleSummary(spec, diameter, nativeName, reported, 1) + NativeCalloutNote);
        }
        // For SimpleHole2 the unmoved placement is described as the face centre, and
        // positionsRequested is passed from PositionSupplied so the material check knows whether
        // the primary point was asked for.
        PlacementOutcome placement = MovePlacementPoints(targetDoc, topDoc, scope.Component, nativeName,
            AllPositions(spec), spec.FacePid, anchorModelM, NativeDrilledPlacement, diameter, spec.PositionSupplied);
        // A hard placement failure removes the bore and returns null, so the caller cuts a
        // sketch-and-cut instead. When the removal fails, a failure naming the leftover feature is
        // returned, so a second hole is not cut beside it.
        if (placement.Warning is { } placementWarning && TryHardPlacementFailure(placement, out string? placementResolution))
        {
            attempted = "SimpleHole2 bored the hole but " + placementWarning;
            if (!TryRemoveFeature(topDoc, targetDoc, scope.Component, nativeName))
            {
                return OperationResult.PreconditionFailed(
                    $"{"create_hole_wizard"}: {placementWarning} {LeftoverFeatureNote(nativeName)}", placementResolution!);
            }
            return null;
        }
        // Soft outcomes keep the bore; their warning, mirror note and definition note become
        // result warnings.
        _placementTargetModelM = placement.TargetModelM;
        var notes = new List<string>();
        if (placement.Warning is { } warning) notes.Add(warning);
        if (placement.MirrorWarning is { } mirroredWarning) notes.Add(mirroredWarning);
        if (placement.DefinitionNote is { } definitionNote) notes.Add(definitionNote);
        return HoleResult(targetDoc, "create_hole_wizard", nativeName, 1, diameter,
            featureGuard.Delta, notes, placement.Material,
            reported => DrilledHoleSummary(spec, diameter, nativeName, reported, 1) + NativeCalloutNote);
    }

    /// <summary>The result every hole-creating path returns after its holes are built, with the requested
    /// bore count checked against the feature.
    /// </summary>
    /// <remarks>
    /// When the count cannot be read, it is left un-asserted and the shortfall note is added as a warning.
    /// </remarks>
    internal static OperationResult HoleResult(
        IModelDoc2 doc,
        string toolName,
        string? featureName,
        int requested,
        double? requestedDiameterM,
        int featureCountDelta,
        List<string> warnings,
        PlacementMaterial material,
        Func<int?, string>? describe)
    {
        // A blank feature name measures with no feature. The requested diameter is passed along
        // for the tally (null from the Toolbox path).
        BoreTally tally = BoreTally.Measure(
            string.IsNullOrWhiteSpace(featureName) ? null : FindFeatureByName(doc, featureName), requested, requestedDiameterM);
        MutationReceipt receipt = tally.Receipt(toolName, featureName);

        // A readable count below the request turns the call into a silent failure, even though the
        // feature exists, and carries the reported count as "holesCreated".
        if (tally.IsReadable && !tally.Satisfied)
        {
            return (OperationResult.SilentFailure(tally.Shortfall(featureName!, material))
                with { FeatureName = featureName, Warnings = warnings, MutationReceipt = receipt })
                .WithDetail("holesCreated", tally.Reported);
        }
        // An unreadable count does not fail the call; the shortfall note is added as a warning
        // instead.
        if (!tally.IsReadable)
        {
            warnings.Add(tally.Shortfall(featureName!, material));
        }
        OperationResult outcome = (warnings.Count == 0
            ? OperationResult.Ok(featureName!, featureCountDelta)
            : OperationResult.OkWithWarnings(featureName!, warnings, featureCountDelta))
            .WithMutationReceipt(receipt);
        if (tally.IsReadable)
        {
            outcome = outcome.WithDetail("holesCreated", tally.Measured);
        }
        if (describe is null)
        {
            return outcome;
        }
        // describe gets the measured count, or null when unreadable, in which case
        // DrilledHoleSummary says the count could not be read.
        string message = describe(tally.IsReadable ? tally.Measured : null);
        if (warnings.Count > 0)
        {
            /* The first warning rides on the sentence a caller relays, not only in "warnings". */
            message = message + " ⚠ " + warnings[0];
        }
        return outcome with { UserFacingMessage = message };
    }

    /// <summary>
    /// ThroughAll maps to 1 and every other end condition to 0. SimpleHole2 uses this code
    /// directly, and HoleWizard5 receives it cast to short.
    /// </summary>
    private static int EndConditionCode(HoleEndCondition end) => end == HoleEndCondition.ThroughAll ? 1 : 0;

    /// <summary>The drilled-hole depth in metres, zero unless the end condition is Blind.</summary>
    internal static double DrilledDepthMetres(HoleWizardSpec spec) =>
        spec.EndCondition == HoleEndCondition.Blind ? spec.Depth : 0.0;

    /// <summary>
    /// Example: a 0.006 m diameter, Blind at 0.012 m, offset (0.02, 0.01) from the face centre
    /// gives "Created Ø6.0 mm hole at (20.0, 10.0) mm from the face centre (blind, 12.0 mm deep):
    /// **Hole1**.". With 3 requested and 2 reported, the count reads "**2 of 3**".
    /// </summary>
    private static string DrilledHoleSummary(HoleWizardSpec spec, double diameterM, string? featureName, int? holeCount,
        int requestedCount = 1)
    {
        string end = spec.EndCondition == HoleEndCondition.Blind
            ? $"blind, {UnitConvert.MetersToMm(spec.Depth):F1} mm deep"
            : "through all";
        double diameterMm = UnitConvert.MetersToMm(diameterM);
        if (holeCount is not { } reported)
        {
            return $"Wrote the Ø{diameterMm:F1} mm hole feature **{featureName}** ({end}); how many bores it " +
                   $"holds of the {requestedCount} requested could not be read.";
        }
        if (requestedCount > 1)
        {
            string holes = reported == requestedCount ? $"**{requestedCount}**" : $"**{reported} of {requestedCount}**";
            return $"Created {holes} Ø{diameterMm:F1} mm holes around {DatumNote(spec)} " +
                   $"({end}): **{featureName}**.";
        }
        string offset = HasOffset(spec)
            ? $" at ({UnitConvert.MetersToMm(spec.PositionX):F1}, {UnitConvert.MetersToMm(spec.PositionY):F1}) mm " +
              $"from {DatumNote(spec)}"
            : " at " + DatumNote(spec);
        return $"Created Ø{diameterMm:F1} mm hole{offset} ({end}): **{featureName}**.";
    }

    /// <summary>States that a sketch-and-cut was built instead of a native hole feature, and why.</summary>
    private static string SketchCutSubstitutionWarning(HoleWizardSpec spec, string attempted) =>
        $"The Ø{spec.Size} bore is exact, but the feature is a Cut-Extrude, not a Hole Wizard hole — so it " +
        "carries no hole callout metadata and will not annotate as a hole in a drawing. On this call, " +
        $"{attempted}, so the sketch-and-cut route was used to produce the requested geometry.";

    /// <summary>
    /// Toolbox sweep: for each end condition in order, each triplet and each selection mark, the
    /// face is selected and HoleWizard5 is called. The first feature that survives the depth and
    /// rebuild checks is returned. When the sweep runs out, a drilled fallback may be built.
    /// </summary>
    private IOperationResult ExecuteToolboxHole(AssemblyEditPartScope scope, HoleWizardSpec spec)
    {
        IModelDoc2? topDoc = scope.TopDoc;
        IModelDoc2? targetDoc = scope.TargetDoc;
        if (topDoc is null || targetDoc is null)
            return OperationResult.Error(
                "Hole Wizard assembly scope has no top/target document.");

        (spec, IOperationResult? faceFailure) =
            ResolvePlacementFace(topDoc, spec, required: true);
        // required:true: a stale facePid that a faceSelector cannot replace stops the Toolbox path
        // here with a face-specific failure.
        if (faceFailure is not null)
        {
            return faceFailure;
        }

        if (!TryResolveFaceCenterAnchor(scope, spec,
            out Vec3? anchorModelM, out IOperationResult? datumFailure))
        {
            return datumFailure!;
        }

        // HoleWizard5 is called through the top document's feature manager, while the guard counts
        // features in the target document where the hole lands.
        IFeatureManager featMgr = topDoc.FeatureManager;

        FeatureCountGuard featureGuard = new(targetDoc);
        // The candidate triplets come from the spec's family, standard index, fastener type index
        // and size; the loops try each one in list order.
        IReadOnlyList<TripletResolver.Triplet> triplets = TripletResolver.Resolve(
            spec.HoleFamily, spec.StandardIndex, spec.FastenerTypeIndex, spec.Size);
        var attempts = new List<string>();
        /* A pipe tap tries both end conditions, the requested one first. */
        bool isPipeTap = spec.HoleFamily == HoleFamily.PipeTap;
        // Only a pipe tap tries both end conditions: a Blind request runs Blind then ThroughAll,
        // and a ThroughAll request runs ThroughAll then Blind. Other families try just the
        // requested one.
        bool endConditionFellThrough = false;
        IEnumerable<HoleEndCondition> endConditionOrder = isPipeTap
            ? (spec.EndCondition == HoleEndCondition.Blind
                ? new[] { HoleEndCondition.Blind, HoleEndCondition.ThroughAll }
                : new[] { HoleEndCondition.ThroughAll, HoleEndCondition.Blind })
            : new[] { spec.EndCondition };
        foreach (HoleEndCondition endCondition in endConditionOrder)
        {
            if (endConditionFellThrough && endCondition == HoleEndCondition.Blind)
                continue;

            // ThroughAll passes a depth of 0.0; Blind passes the spec depth in metres.
            double holeDepth = endCondition == HoleEndCondition.ThroughAll ? 0.0 : spec.Depth;
            foreach (TripletResolver.Triplet trip in triplets)
            {
                foreach (int selectionMark in HoleWizardSelectionMarks)
                {
                    // The face is reselected for every attempt because the selection is cleared
                    // after each failed one. A failed selection is tagged with the triplet and end
                    // condition, and the next mark is tried.
                    if (!FacePidSelector.TrySelectFace(topDoc, spec.FacePid, false, selectionMark))
                    {
                        attempts.Add($"[face-select-fail:{trip.StandardIndex}/{trip.FastenerTypeIndex}/{trip.Size}/{endCondition}]");
                        continue;
                    }

            // An unparsable size gives -1. For the Tap family all four values are -1, so its
            // diameter is not used. Example: Simple, 0.008 m and 0.012 m deep give (0.008, 0.012,
            // 0, -1).
            double diameter = ResolveHoleDiameter(spec);
            HoleWizardValues values = ComputeHoleWizardValues(spec.HoleFamily, diameter, holeDepth);
                    IFeature? feature = featMgr.HoleWizard5(
                    (int)spec.HoleFamily,
                    trip.StandardIndex,
                    trip.FastenerTypeIndex,
                    trip.Size,
                    (short)EndConditionCode(endCondition),
                    values.Diameter, values.Depth, values.Length, values.Value1,
                    -1.0, -1.0, -1.0, -1.0, -1.0, -1.0, -1.0, -1.0, -1.0, -1.0, -1.0,
                    "",
                    false, false,
                    true,
                    false, false, false);

                    // Success is judged by a change in the target document's feature count, not by
                    // the returned object; when HoleWizard5 returns null but a feature appeared,
                    // its name comes from the guard.
                    if (featureGuard.FeatureWasAdded)
                    {
                        string featName = feature?.Name ?? featureGuard.FindNewFeatureName() ?? string.Empty;
                        // Tap depth is applied only with a returned feature, the Tap family, a
                        // Blind end condition and a positive depth.
                        if (feature is not null && spec.HoleFamily == HoleFamily.Tap && endCondition == HoleEndCondition.Blind && spec.Depth > 0.0)
                        {
                            string? depthFailure = ApplyTapDepth(feature, targetDoc, spec.Depth);
                            if (depthFailure is not null)
                            {
                                /* A tapped hole at the wrong depth is removed and the next candidate is tried. */
                                if (!TryRemoveFeature(topDoc, targetDoc, scope.Component, featName))
                                {
                                    return OperationResult.PreconditionFailed(
                                        $"{"create_hole_wizard"} could not set the tap depth on " +
                                        $"**{featName}** ({depthFailure}). {LeftoverFeatureNote(featName)}",
                                        "Delete the feature named above, then retry with a different depth or " +
                                        "endCondition=\"ThroughAll\".");
                                }
                                // Attempt tags read standard/fastenerType/size/endCondition/mark,
                                // followed by the failure kind. They are listed in the final
                                // failure message.
                                attempts.Add($"{trip.StandardIndex}/{trip.FastenerTypeIndex}/{trip.Size}/{endCondition}/m{selectionMark}/depth-fail:{depthFailure}");
                                try { topDoc.ClearSelection2(true); } catch { }
                                continue;
                            }
                        }
                        var warnings = new List<string>();
                        // When the triplet used a coarse-pitch size in place of the requested one,
                        // the substitution is reported as a warning.
                        if (TripletResolver.TryDescribeCoarsePitchSubstitution(spec.HoleFamily, spec.Size, trip.Size, out string? coarsePitchNote))
                        {
                            warnings.Add(coarsePitchNote!);
                        }
                        PlacementMaterial placementMaterial = PlacementMaterial.NotProbed;
                        // Placement is moved when there is an offset, a face-centre anchor or
                        // extra positions. A sketch-origin hole with no offset and no extras stays
                        // where HoleWizard5 put it.
                        if (HasOffset(spec) || anchorModelM is not null || spec.ExtraPositions.Count > 0)
                        {
                            PlacementOutcome placement = MovePlacementPoints(targetDoc, topDoc, scope.Component,
                                featName, AllPositions(spec), spec.FacePid, anchorModelM,
                                SketchOriginPlacement, diameter,
                                positionsRequested: spec.PositionSupplied);
                            // Unlike the SimpleHole2 path, a hard placement failure here does not
                            // fall back: the feature is removed and the call fails, with the
                            // removal log added when the removal itself failed.
                            if (placement.Warning is { } hardWarning &&
                                TryHardPlacementFailure(placement, out var hardResolution))
                            {
                                string removal = TryRemoveFeature(topDoc, targetDoc, scope.Component, featName, out string removalAttempts)
                                    ? ""
                                    : " " + LeftoverFeatureNote(featName, removalAttempts);
                                try { topDoc.ClearSelection2(true); } catch { }
                                return OperationResult.PreconditionFailed(
                                    "create_hole_wizard" + ": " + hardWarning + removal,
                                    hardResolution!);
                            }
                            _placementTargetModelM = placement.TargetModelM;
                            placementMaterial = placement.Material;
                            if (placement.Warning is { } placementWarning)
                            {
                                warnings.Add(placementWarning);
                            }
                            if (placement.MirrorWarning is { } mirroredWarning)
                            {
                                warnings.Add(mirroredWarning);
                            }
                            if (placement.DefinitionNote is { } definitionNote)
                            {
                                warnings.Add(definitionNote);
                            }
                        }

                        /* A feature built in a rebuild-error state is removed and the next candidate is tried. */
                        if (feature is not null && FeatureErrorScanner.FeatureHasBlockingError(feature, targetDoc, out int errCode))
                        {
                            // A feature that cannot be removed stops the sweep, so no further
                            // candidates pile up next to it.
                            if (!TryRemoveFeature(topDoc, targetDoc, scope.Component, featName))
                            {
                                return OperationResult.PreconditionFailed(
                                    $"{"create_hole_wizard"} built **{featName}** in a rebuild-error state " +
                                    $"(code {errCode}). {LeftoverFeatureNote(featName)}",
                                    "Delete the feature named above, then retry — a different size or " +
                                    "Toolbox standard may build cleanly.");
                            }
                            attempts.Add($"{trip.StandardIndex}/{trip.FastenerTypeIndex}/{trip.Size}/{endCondition}/m{selectionMark}/rebuild-err{errCode}");
                            try { topDoc.ClearSelection2(true); } catch { }
                            continue;
                        }

                        // The requested count is the number of positions. The diameter is not
                        // passed, and describe is null, so the message stays the default from
                        // OkWithWarnings or Ok.
                        return HoleResult(targetDoc, "create_hole_wizard", featName, AllPositions(spec).Count, null,
                            featureGuard.Delta, warnings, placementMaterial, describe: null);
                    }

                        // No feature was added for this mark: it is tagged, the selection is
                        // cleared, and the next mark or triplet is tried.
                        attempts.Add($"{trip.StandardIndex}/{trip.FastenerTypeIndex}/{trip.Size}/{endCondition}/m{selectionMark}");
                        try { topDoc.ClearSelection2(true); } catch { }
                    }
                }

            /* Blind was unsatisfiable on this face; it is not retried. */
            if (endCondition == HoleEndCondition.Blind)
            {
                endConditionFellThrough = true;
            }
        }

        // The hint counts the pipe-tap candidates tried; other families get the resolver's own
        // note for an exhausted sweep.
        string fallbackHint = isPipeTap
            ? $" Pipe-tap sweep tried {attempts.Count} bounded candidates — if no Toolbox standard matches, pass an explicit (standardIndex, fastenerTypeIndex, size) triplet from the Hole Wizard dialog, or install the missing standard (Tools → Options → Hole Wizard/Toolbox)."
            : TripletResolver.SweepExhaustedNote(spec.HoleFamily, spec.Size);
        /*
        * When the catalog is exhausted, a plain clearance bore (Simple) or tap-drill bore (Tap) is built
        * instead, with the substitution named in an advisory.
        */
        if (spec.HoleFamily == HoleFamily.Simple &&
            FastenerClearance.TryGetMediumClearanceMetres(spec.Size, out double clearanceFallbackMetres))
        {
            // A Simple hole reaching this point has a named size, because plain diameters never
            // enter the Toolbox path. A failed fallback falls through to the Tap check and then to
            // the silent failure below.
            IOperationResult? fallback = ExecuteDrilledHole(scope, spec, clearanceFallbackMetres);
            if (fallback!.Success)
            {
                // The substitution advisory is added to the fallback's warnings and appended after
                // a ⚠ marker to its message.
                string advisory = ClearanceSubstitutionWarning(spec, clearanceFallbackMetres, attempts.Count);
                return OperationResult.From(fallback) with
                {
                    Warnings = new List<string>(fallback.Warnings!) { advisory },
                    UserFacingMessage = fallback.UserFacingMessage + " ⚠ " + advisory
                };
            }
        }
        // Tap fallback: a plain bore at the tap-drill diameter for the size, built through the
        // same drilled path as the clearance fallback.
        if (spec.HoleFamily == HoleFamily.Tap &&
            TapDrill.TryGetMetres(spec.Size, out double tapDrillFallbackMetres))
        {
            IOperationResult? fallback = ExecuteDrilledHole(scope, spec, tapDrillFallbackMetres);
            if (fallback!.Success)
            {
                string advisory = TapDrillSubstitutionWarning(spec, tapDrillFallbackMetres, attempts.Count);
                return OperationResult.From(fallback) with
                {
                    Warnings = new List<string>(fallback.Warnings!) { advisory },
                    UserFacingMessage = fallback.UserFacingMessage + " ⚠ " + advisory
                };
            }
        }
        // Reached when no candidate built and no fallback succeeded; every attempt tag is listed
        // so the failed triplets can be read back.
        return OperationResult.SilentFailure(
            $"Hole Wizard API returned no feature after {attempts.Count} attempt(s). " +
            $"Tried triplets: {string.Join(", ", attempts)}." + fallbackHint);
    }

    /// <summary>
    /// The advisory written when a requested tapped size found no Toolbox row and a plain tap-drill bore
    /// was built instead.
    /// </summary>
    private static string TapDrillSubstitutionWarning(HoleWizardSpec spec, double tapDrillMetres, int attempts) =>
        $"No Toolbox row matched the tapped size '{spec.Size}' after {attempts} attempt(s), so this is a plain " +
        $"Ø{UnitConvert.MetersToMm(tapDrillMetres):0.##} mm tap-drill bore — the tapping drill for {spec.Size} " +
        $"— rather than a Hole Wizard tapped hole. The bore is the right size to " +
        $"tap {spec.Size}, but it carries NO cosmetic thread and will NOT annotate as a '{spec.Size}' callout in a " +
        "drawing. Install the missing Toolbox standard (Tools → Options → Hole Wizard/Toolbox) if the thread callout is required.";

    /// <summary>
    /// Formats the diameter with up to two decimals: a 0.0055 m clearance prints as "Ø5.5 mm".
    /// </summary>
    private static string ClearanceSubstitutionWarning(HoleWizardSpec spec, double clearanceMetres, int attempts) =>
        $"No Toolbox row matched '{spec.Size}' after {attempts} attempt(s), so this is a plain " +
        $"Ø{UnitConvert.MetersToMm(clearanceMetres):0.##} mm bore — the ISO 273 medium clearance for {spec.Size} " +
        $"— rather than a Hole Wizard hole. The geometry clears a {spec.Size} fastener, but it " +
        $"is dimensioned as a diameter and will NOT annotate as a '{spec.Size} clearance' callout in a " +
        "drawing. Install the missing Toolbox standard (Tools → Options → Hole Wizard/Toolbox) if the fastener callout is required.";

    /// <summary>
    /// Sketch-and-cut route: one circle per position on the face, cut as a single feature, with the
    /// count checked by HoleResult against the number of positions.
    /// </summary>
    private IOperationResult ExecuteSimpleHole(AssemblyEditPartScope scope, HoleWizardSpec spec, double diameter)
    {
        // The sketch-and-cut route never records a spatial target, so ResolveSpatialOutcome
        // returns null after it.
        _placementTargetModelM = null;
        IModelDoc2? topDoc = scope.TopDoc;
        IModelDoc2? targetDoc = scope.TargetDoc;
        if (topDoc is null || targetDoc is null)
            return OperationResult.Error("Simple-hole assembly scope has no top/target document.");

        if (!string.IsNullOrWhiteSpace(spec.FacePid))
        {
            (spec, IOperationResult? faceFailure) =
                ResolvePlacementFace(topDoc, spec, required: false);
            if (faceFailure is not null)
            {
                return faceFailure;
            }
        }

        // The primary position comes first, then the extras. Their count is the number of bores
        // HoleResult expects.
        IReadOnlyList<SketchPointM> centers = AllPositions(spec);
        if (!TryResolveFaceCenterAnchor(scope, spec,
                out Vec3? anchorModelM, out IOperationResult? datumFailure))
        {
            return datumFailure!;
        }
        // The helper receives the face, the centres, the diameter, the end condition and depth,
        // the component and the face-centre anchor. The cut feature name, placement note and
        // definition notes come back on its result.
        SketchCircleCutHelper.Result outcome =
            SketchCircleCutHelper.Execute(topDoc, targetDoc, spec.FacePid!, centers,
                diameter, spec.EndCondition, spec.Depth,
                scope.Component, anchorModelM, spec.PositionSupplied,
                HoleLayout.Scattered);
        if (!outcome.Success)
            return outcome.FailureResult!;

        string cutName = outcome.CutFeatureName ?? string.Empty;
        var notes = new List<string>();
        if (outcome.PlacementNote is { } placementNote)
        {
            notes.Add(placementNote);
        }
        notes.AddRange(outcome.DefinitionNotes);
        return HoleResult(targetDoc, "create_hole_wizard", cutName, centers.Count, diameter,
            outcome.FeatureCountDelta, notes, outcome.Material,
            reported => DrilledHoleSummary(spec, diameter, cutName, reported, centers.Count));
    }

    /// <summary>
    /// A parsed diameter of zero or below fails the same way as a size that cannot be parsed.
    /// </summary>
    private static bool TryResolveDrillDiameter(HoleWizardSpec spec, out double diameterM, out IOperationResult? failure)
    {
        /* Drilled holes use `size` as the bore diameter; HoleWizardSizeHelper owns the size grammar. */
        failure = null;
        if (HoleWizardSizeHelper.TryGetNominalDiameterMetres(spec.Size, out diameterM) && diameterM > 0.0)
        {
            return true;
        }
        failure = OperationResult.ValidationFailed(
            $"Could not parse a diameter from size='{spec.Size}'. " +
            "For a simple drilled hole pass a numeric size such as '10', '10mm', or 'M10'. Bare decimals below " +
            "0.5 are ambiguous (mm vs inch vs metre) — state the unit explicitly, e.g. " +
            $"'0.25mm', or give the mm value ('6.35' for a 1/4-inch hole).");
        return false;
    }
    /// <summary>True when an in-plane offset along X or Y was supplied (false at the origin).</summary>
    private static bool HasOffset(HoleWizardSpec spec) => !spec.Position.IsOrigin;

    /// <summary>
    /// The datum a position is measured from, as phrased in messages.
    /// </summary>
    private static string DatumNote(HoleWizardSpec spec) =>
        spec.PositionRef == PlacementDatum.FaceCenter
            ? "the face centre"
            : SketchOriginPlacement;

    /// <summary>
    /// Convenience form that discards the step log.
    /// </summary>
    internal static bool TryRemoveFeature(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string featureName) =>
        TryRemoveFeature(topDoc, targetDoc, component, featureName, out _);

    /// <summary>
    /// <see cref="TryRemoveFeature(IModelDoc2,IModelDoc2,IComponent2,string)"/> with its step log surfaced.
    /// </summary>
    /// <remarks>
    /// Tries the owning document, then again outside the in-place edit context, then the
    /// component-qualified name through the top document.
    /// </remarks>
    internal static bool TryRemoveFeature(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string featureName,
        out string attempts)
    {
        // A blank name cannot be looked up, so it returns false at once with that reason.
        attempts = "no feature name was given";
        if (string.IsNullOrWhiteSpace(featureName))
        {
            return false;
        }
        var steps = new List<string>();

        /* An open sketch can make the delete decline, so any is closed first. */
        steps.Add(OpenSketchGuard.CloseAny(targetDoc) ? "closed an open sketch on the owning document" : "no sketch was open on the owning document");
        // When the owning document is a component part, the top document's open sketch is closed
        // too, because either one can block the delete.
        if (!ReferenceEquals(topDoc, targetDoc))
        {
            steps.Add(OpenSketchGuard.CloseAny(topDoc) ? "closed an open sketch on the top document" : "no sketch was open on the top document");
        }

        // First attempt: delete by name in the owning document, together with absorbed
        // sub-features, then check that it is gone.
        FeatureErrorScanner.TryDeleteFeatureByName(targetDoc, featureName, AbsorbedSubFeatures.Remove);
        if (FeatureIsGone(targetDoc, featureName)) { attempts = Joined(steps, "deleted from the owning document"); return true; }
        steps.Add("delete on the owning document left it in the tree");
        // In a part, the owning document is the top document, so there is no second route to try.
        if (ReferenceEquals(topDoc, targetDoc))
        {
            attempts = Joined(steps, "no further attempt is possible — the feature's document IS the top " +
                "document, so there is no in-place edit context to leave");
            return false;
        }

        // Second attempt: leave the in-place edit of the component, then delete again in the
        // owning document.
        AssemblyEditPartScope.ExitInPlaceEditContextNow(topDoc, component);
        steps.Add("left the in-place edit context");
        FeatureErrorScanner.TryDeleteFeatureByName(targetDoc, featureName, AbsorbedSubFeatures.Remove);
        if (FeatureIsGone(targetDoc, featureName)) { attempts = Joined(steps, "deleted from the owning document once out of in-place edit"); return true; }
        steps.Add("delete on the owning document still left it in the tree");

        /* Last resort: the component-qualified name through the top document. */
        string? qualified = ComponentFeatureName.Qualify(featureName, component);
        // Third attempt: delete through the assembly under the component-qualified name. A
        // component with no name skips this step.
        if (qualified is null) steps.Add("the component has no name, so the feature could not be addressed through the assembly");
        else { FeatureErrorScanner.TryDeleteFeatureByName(topDoc, qualified, AbsorbedSubFeatures.Remove); steps.Add("deleted '" + qualified + "' through the top document"); }
        // Success is always judged by looking the feature up in the owning document, whichever
        // route deleted it.
        bool gone = FeatureIsGone(targetDoc, featureName);
        steps.Add(gone ? "the assembly route removed it" : "the assembly route did not remove it either");
        attempts = Joined(steps, gone ? "removed" : "still present");
        return gone;
    }

    /// <summary>One clause per attempted step, in the order they ran.</summary>
    private static string Joined(IReadOnlyList<string> steps, string outcome) =>
        string.Join("; ", steps) + " — " + outcome;

    /// <summary>
    /// True when the feature can no longer be found; a lookup that throws counts as not gone.
    /// </summary>
    private static bool FeatureIsGone(IModelDoc2 doc, string featureName)
    {
        // A lookup that throws counts as "still present", so a failed read never reports a
        // successful removal.
        try { return FindFeatureByName(doc, featureName) is null; }
        catch { return false; }
    }

    internal static string LeftoverFeatureNote(string featureName) =>
        LeftoverFeatureNote(featureName, null);

    /// <summary>
    /// Example: ("Hole3", "closed an open sketch on the owning document; delete on the owning
    /// document left it in the tree — still present") gives the rollback sentence naming 'Hole3',
    /// followed by " Cleanup tried: ...".
    /// </summary>
    internal static string LeftoverFeatureNote(string featureName, string? attempts) =>
        "Rollback incomplete: the partial feature '" +
        (string.IsNullOrWhiteSpace(featureName) ? "(unnamed)" : featureName) +
        "' could not be deleted, so it is still in the feature tree and the model " +
        "is NOT back at its pre-call state. Delete it before retrying." +
        (string.IsNullOrWhiteSpace(attempts) ? "" : " Cleanup tried: " + attempts + ".");

    private static IFeature? FindFeatureByName(IModelDoc2 doc, string name) =>
        FeatureNameSearch.FindByName(doc, name);

    /// <summary>Nominal diameter in metres for the requested size, or -1 when it cannot be parsed.</summary>
    private static double ResolveHoleDiameter(HoleWizardSpec spec)
    {
        // The -1 sentinel reaches HoleWizard5 as the diameter value for non-Tap families when the
        // size cannot be parsed.
        if (HoleWizardSizeHelper.TryGetNominalDiameterMetres(spec.Size, out double metres))
        {
            return metres;
        }
        return -1.0;
    }

    /// <summary>
    /// A Simple or Legacy hole whose size is a plain diameter (8 mm, 0.25 in, 1/4) is drilled directly
    /// rather than through <c>HoleWizard5</c>; named designations keep the Toolbox sweep.
    /// </summary>
    internal static bool IsPlainDrilledHole(HoleWizardSpec spec) =>
        (spec.HoleFamily == HoleFamily.Simple ||
         spec.HoleFamily == HoleFamily.Legacy) &&
        HoleWizardSizeHelper.IsPlainDiameterDesignation(spec.Size);

    /// <summary>
    /// The four numeric values passed to HoleWizard5 after the end-condition code, in call order.
    /// </summary>
    internal readonly record struct HoleWizardValues(double Diameter, double Depth, double Length, double Value1);
    internal static HoleWizardValues ComputeHoleWizardValues(HoleFamily family, double diameter, double depth) =>
        family switch
        {
            HoleFamily.Tap => new(-1.0, -1.0, -1.0, -1.0),
            _ => new(diameter, depth, 0.0, -1.0),
        };

    /// <summary>
    /// Sets the thread and tap-drill depth on a tapped Hole Wizard feature and reads it back. Returns null
    /// on success, or the step that failed.
    /// </summary>
    private static string? ApplyTapDepth(
        IFeature feature,
        IModelDoc2 targetDoc,
        double depthM)
    {
        // step names the call in progress, so an exception message says where it happened.
        string step = nameof(IFeature.GetDefinition);
        try
        {
            if (feature.GetDefinition() is not IWizardHoleFeatureData2 definition)
            {
                return "definition is not IWizardHoleFeatureData2";
            }
            step = nameof(IWizardHoleFeatureData2.AccessSelections);
            // The feature's selections are accessed before the definition is changed and committed
            // with ModifyDefinition.
            if (!definition.AccessSelections(targetDoc, null))
            {
                return "AccessSelections returned false";
            }
            step = "set ThreadDepth/TapDrillDepth";
            definition.ThreadDepth = depthM;
            // The tap drill runs TapDrillTipAllowanceM deeper than the thread.
            definition.TapDrillDepth = depthM + TapDrillTipAllowanceM;
            step = nameof(IFeature.ModifyDefinition);
            if (!feature.ModifyDefinition(definition, targetDoc, null))
            {
                return "ModifyDefinition returned false";
            }
            step = "read-back";
            IWizardHoleFeatureData2? committed = feature.GetDefinition() as IWizardHoleFeatureData2;
            // The committed thread depth must match within 1e-6 m. For example, 0.0100005 m read
            // against 0.010 m passes, while a missing definition reports -1.0.
            if (committed is null || Math.Abs(committed.ThreadDepth - depthM) > 1e-6)
            {
                return $"read-back mismatch (ThreadDepth={(committed is null ? -1.0 : committed.ThreadDepth):F5} m, wanted {depthM:F5} m)";
            }
            return null;
        }
        catch (Exception ex)
        {
            return $"threw at '{step}': {ex.Message}";
        }
    }

    /// <summary>
    /// Resolves the face the hole is placed on and returns the spec to build with.
    /// </summary>
    /// <remarks>
    /// A facePid that still resolves is used as is. Otherwise, in a Part, the faceSelector is resolved
    /// afresh and a face this builder cannot place on is refused.
    /// </remarks>
    /// <returns>
    /// The spec to carry into the build, paired with the failure to return instead of building when
    /// it is non-null.
    /// </returns>
    internal static (HoleWizardSpec Spec, IOperationResult? Failure) ResolvePlacementFace(
        IModelDoc2 topDoc, HoleWizardSpec spec, bool required)
    {
        // A facePid that still resolves is kept as given, so the faceSelector is not re-run.
        if (FacePidSelector.TryResolveFace(topDoc, spec.FacePid, out IFace2? _))
        {
            return (spec, null);
        }
        // Re-resolution happens only in a Part that has a faceSelector; an assembly keeps the
        // stale facePid.
        if (!string.IsNullOrWhiteSpace(spec.FaceSelector) && DocumentContext.IsPart(topDoc))
        {
            if (!FaceTargetResolver.TryResolve(topDoc, null, spec.FaceSelector!,
                   "create_hole_wizard", FaceTargetFields.Default,
                   out FaceResolution? fresh, out IOperationResult? freshFailure))
            {
                // When the face is optional, a failed re-resolution is ignored and the original
                // spec is returned.
                return (spec, required ? freshFailure : null);
            }
            if (!string.IsNullOrWhiteSpace(fresh?.FacePid))
            {
                // A freshly resolved face the builder cannot place on is refused even when the
                // face is optional.
                if (HoleWizardTargetFace.TryRefuse(fresh.Face, out string freshRefusal))
                {
                    return (spec, OperationResult.PreconditionFailed(freshRefusal,
                        $"Target a planar face: faceSelector='top'/'bottom'/'largest' picks one autonomously, or " +
                        "call locate_face to read the planar candidates and pass the facePid you mean. To cut " +
                        "through a curved wall instead, create_reference_plane(planeType='offset', " +
                        "reference1=<standard plane through the axis>, offsetMm=<radius>) then " +
                        "create_sketch(sketchPlane=<that plane name>) + create_cut_extrude. Do NOT pass this " +
                        "facePid to create_sketch — a 2D sketch cannot open on it either."));
                }
                return (spec with { FacePid = fresh.FacePid }, null);
            }
        }
        // Optional placement: the stale spec goes on and later selection reports the problem.
        if (!required)
        {
            return (spec, null);
        }
        return (spec, OperationResult.PreconditionFailed(
            "create_hole_wizard could not select the target face — its facePid is stale (a rebuild/fillet " +
             "since it was captured invalidated the persistent reference), so the Hole Wizard has no valid " +
             "placement face. This is a face problem, not a size/Toolbox one.",
             string.IsNullOrWhiteSpace(spec.FaceSelector)
                 ? "Call locate_face(faceSelector=...) for a fresh facePid (or pass a faceSelector such as " +
                   "'largest'/'top'), then retry."
                 : $"faceSelector='{spec.FaceSelector}' also did not resolve — call locate_face to confirm " +
                   "the face exists, then retry with a fresh facePid."));
    }

    private static bool TryResolveFaceCenterAnchor(
        AssemblyEditPartScope scope,
        HoleWizardSpec spec,
        out Vec3? anchorModelM,
        out IOperationResult? failure)
    {
        // The anchor is copied out whatever the outcome; callers read it only when resolution
        // succeeded.
        bool ok = PlacementAnchor.TryResolve(
            scope.TopDoc, spec.PositionRef, spec.FacePid,
            out PlacementAnchorResolution resolution, out failure);
        anchorModelM = resolution.AnchorModelM;
        return ok;
    }

    /// <summary>The primary position followed by any extra positions.</summary>
    private static IReadOnlyList<SketchPointM> AllPositions(HoleWizardSpec spec)
    {
        // Position order matters: index 0 moves the feature's existing placement point and the
        // rest are added as new points.
        if (spec.ExtraPositions.Count == 0)
        {
            return new[] { spec.Position };
        }
        var all = new List<SketchPointM>(spec.ExtraPositions.Count + 1) { spec.Position };
        all.AddRange(spec.ExtraPositions);
        return all;
    }

    /// <summary>
    /// -1 when the applied offset along an axis runs opposite to the requested one, otherwise +1
    /// (also when nothing was requested on that axis).
    /// </summary>
    private static double OffsetFlip(double requested, double applied) =>
        Math.Abs(requested) > 1e-12 && Math.Sign(applied) != Math.Sign(requested) ? -1d : 1d;

    /// <summary>
    /// Moves the hole feature's placement sketch point to the requested position(s), adding a point for
    /// each extra position, checks each position against material on the face and reads the result back.
    /// </summary>
    private static PlacementOutcome MovePlacementPoints(
        IModelDoc2 featureDoc,
        IModelDoc2 topDoc,
        IComponent2? component,
        string holeFeatureName,
        IReadOnlyList<SketchPointM> positions,
        string? facePid,
        Vec3? anchorModelM,
        string unmovedPlacement,
        double diameterM,
        bool positionsRequested)
    {
        // Without an anchor, the cause is reported as None, and the warning says the hole stayed
        // at the unmoved placement. With an anchor, the cause is kept and the warning says the
        // hole was removed.
        PlacementOutcome Unmoved(HoleWizardPlacementFailure cause, string why) =>
            new(UnmovedPlacementWarning(anchorModelM.HasValue, unmovedPlacement, why), null, null,
                anchorModelM.HasValue ? cause : HoleWizardPlacementFailure.None,
                PlacementMaterial.NotProbed, null);

        IModelDoc2? editedDoc = null;
        // The component transform maps directions and points between assembly and component space.
        // It is null for a part, and the helpers below then apply no mapping.
        double[]? transform = component is null ? null : ComponentTransform.TryGetTransformArray(component);
        try
        {
            IFeature? holeFeature = FindFeatureByName(featureDoc, holeFeatureName);
            if (holeFeature is null)
            {
                return Unmoved(HoleWizardPlacementFailure.HoleFeatureNotFound,
                    "could not locate feature '" + holeFeatureName + "' to reposition.");
            }

            double[]? faceBox = null;
            Vec3 faceNormal = default;
            bool hasNormal = false;
            IFace2? face = null;
            Vec3? faceCentre = null;
            if (!string.IsNullOrWhiteSpace(facePid) &&
                FacePidSelector.TryResolveFace(topDoc, facePid, out IFace2? resolvedFace) && resolvedFace is not null)
            {
                face = resolvedFace;
                faceBox = resolvedFace.GetBox() as double[];
                if (faceBox is { Length: >= 6 })
                {
                    // The face centre is the midpoint of its bounding box. A box (0, 0, 0, 0.1,
                    // 0.05, 0.01) gives (0.05, 0.025, 0.005).
                    faceCentre = new Vec3((faceBox[0] + faceBox[3]) / 2d, (faceBox[1] + faceBox[4]) / 2d, (faceBox[2] + faceBox[5]) / 2d);
                }
                if (FacePlaneHelper.TryGetOutwardNormal(resolvedFace, out double nx, out double ny, out double nz))
                {
                    faceNormal = new Vec3(nx, ny, nz);
                    hasNormal = true;
                }
            }
            // Without a plane normal, the placement sketch cannot be picked out, so nothing is
            // moved.
            if (!hasNormal)
            {
                return Unmoved(HoleWizardPlacementFailure.TargetFaceUnresolved,
                    "the target face reference no longer resolves to a face with a readable plane, so the placement sketch could not be identified and the offset was not applied.");
            }

            // The face normal is mapped into the component's frame before comparing, because the
            // feature's sketch frames are read in the component part.
            if (FindPlacementSketch(holeFeature, ComponentTransform.InverseTransformDirection(transform, faceNormal).Normalized()) is not { } placementSketch)
            {
                return Unmoved(HoleWizardPlacementFailure.PlacementSketchNotIdentified,
                    "the placement sketch could not be identified among the feature's child sketches, so the offset was not applied.");
            }

            using FrontDocument front = FrontDocument.Keep(SwApplicationContext.Current);
            string? activationNote = null;
            // When the hole lives in a component part, the in-place edit is left and the part is
            // brought forward. Any reason that failed is kept as activationNote for the
            // point-rejection message.
            if (!ReferenceEquals(topDoc, featureDoc))
            {
                AssemblyEditPartScope.ExitInPlaceEditContextNow(topDoc, component);
                activationNote = MakeActive(featureDoc);
            }
            // The sketch must be open for editing before its points can be moved or added.
            if (OpenPlacementSketch(topDoc, featureDoc, component, placementSketch, out string refusal) is not { } edit)
            {
                return Unmoved(HoleWizardPlacementFailure.PlacementSketchNotOpenable,
                    $"the placement sketch '{placementSketch.Name}' could not be opened for editing " +
                    $"({refusal}), so the offset was not applied.");
            }

            IModelDoc2 sketchDoc = edit.Doc;
            editedDoc = sketchDoc;
            ISketchManager sketchMgr = sketchDoc.SketchManager;
            ISketch sketch = edit.Sketch;
            bool moved = false;
            bool ambiguous = false;
            string? voidWarning = null;
            string? uncheckedWarning = null;
            string? materialNote = null;
            PlacementMaterial material = PlacementMaterial.NotProbed;
            string? datumFailure = null;
            string? definitionNote = null;
            string? mirrorNote = null;
            Vec3? targetModel = null;

            object[]? points = sketch.GetSketchPoints2() as object[];
            // The placement point is identified only when the sketch holds exactly one point. With
            // several points the case is ambiguous, and with none there is nothing to move.
            int pointIndex = points is null ? -1 : ResolvePlacementPointIndex(points.Length);
            ISketchPoint? placementPoint = pointIndex >= 0 ? points![pointIndex] as ISketchPoint : null;
            if (placementPoint is not null)
            {
                SketchPointM anchor = SketchPointM.Origin;
                // The sketch frame is expressed in face space with the component transform and
                // face centre. It stays null when the frame cannot be read.
                SketchDatum.Frame? frame = PlacementSketchFrame.InFaceSpace(SketchDatum.TryReadFrame(sketch), transform, faceCentre);
                // A face-centre anchor without a readable frame cannot be turned into sketch
                // coordinates. The failure is recorded here and returned after the sketch is
                // closed.
                if (anchorModelM.HasValue && !frame.HasValue)
                {
                    datumFailure = DatumFailurePrefix + " the placement sketch's coordinate frame (ISketch.ModelToSketchTransform) could not be read, so the face-centre datum could not be resolved.";
                }
                else
                {
                    if (frame is { } anchorFrame && anchorModelM is { } anchorModel)
                    {
                        // With a frame and an anchor, offsets are measured from the anchor in
                        // sketch coordinates; otherwise they are measured from the sketch origin.
                        anchor = SketchDatum.ModelToSketch(anchorFrame, anchorModel);
                    }
                    SketchPointM requested = positions[0];
                    // Only the primary offset is corrected onto the face, and its signs may be
                    // mirrored.
                    SketchDatum.OffsetCorrection correction = CorrectPlacementOntoFace(frame, faceBox, anchor, requested);
                    SketchPointM applied = correction.Point.Minus(anchor);
                    // Example: a requested (0.02, 0) applied as (-0.02, 0) gives flipX = -1 and
                    // flipY = +1. Every position is scaled by these, so extra holes follow the
                    // same mirroring.
                    double flipX = OffsetFlip(requested.XM, applied.XM);
                    double flipY = OffsetFlip(requested.YM, applied.YM);
                    if (correction.Mirrored)
                    {
                        mirrorNote = MirrorNote(requested, applied);
                    }

                    var placed = new List<SketchPointM>(positions.Count);
                    using (SketchDbCapture capture = SketchDbCapture.ThroughTheSolverWithoutSnapping(SwApplicationContext.Current, sketchMgr))
                    {
                        for (int index = 0; index < positions.Count; index++)
                        {
                            SketchPointM centre = anchor.Plus(positions[index].Scaled(flipX, flipY));
                            // The material check needs the face and a frame, and stops after the
                            // first void. Positions after an over-void verdict are not checked.
                            if (voidWarning is null && face is not null && frame is { } materialFrame)
                            {
                                // positionsRequested || index > 0 marks the position as explicitly
                                // asked for; every extra position counts as asked for.
                                OnMaterialPlacementResult check = OnMaterialPlacement.Resolve(face, materialFrame, centre, diameterM, positionsRequested || index > 0);
                                material = OnMaterialPlacement.Accumulate(material, check.Verdict);
                                switch (check.Verdict)
                                {
                                    // A Moved verdict shifts the centre onto material, and only
                                    // the first such note is kept.
                                    case OnMaterialVerdict.Moved:
                                        centre = check.Centre;
                                        materialNote ??= check.Note;
                                        break;
                                    case OnMaterialVerdict.OverVoid:
                                        voidWarning = VoidDiagnosisPrefix + " " + check.Note + ", so this hole would remove nothing.";
                                        break;
                                    case OnMaterialVerdict.Unchecked:
                                        uncheckedWarning ??= VoidUncheckedPrefix + " SolidWorks would not report the nearest point on the target face, so whether this position lands on solid material or inside an opening could not be checked, so the build below is the only witness that it landed on material.";
                                        break;
                                }
                            }
                            // The first position moves the existing point and records its
                            // model-space target. Later positions are created as new points.
                            if (index == 0)
                            {
                                if (frame is { } pointFrame)
                                {
                                    targetModel = SketchDatum.SketchToModel(pointFrame, centre);
                                }
                                placementPoint.X = centre.XM;
                                placementPoint.Y = centre.YM;
                                placementPoint.Z = 0d;
                            }
                            else if (!TryAddPlacementPoint(sketchMgr, centre))
                            {
                                // Example: with 4 positions and a CreatePoint failure at index 3,
                                // the message says "2 of the 3 additional placement points were
                                // added".
                                LeavePlacementSketch(sketchDoc);
                                return Unmoved(HoleWizardPlacementFailure.PlacementPointRejected,
                                    $"{index - 1} of the {positions.Count - 1} additional placement points were " +
                                    $"added to the Hole Wizard sketch (opened on {DocTitle(sketchDoc)}, " +
                                    $"sketch owner {SketchOwnerTitle(sketch)}) before " +
                                    "ISketchManager.CreatePoint returned nothing. " +
                                    (activationNote is null ? "" : "The owning document was not made active first: " + activationNote + ". ") +
                                    (voidWarning ?? uncheckedWarning ?? "Every requested position measured on the face, so this is not a pitch-radius problem."));
                            }
                            placed.Add(centre);
                        }
                    }

                    // The read-back compares the sketch's points with the placed centres relative
                    // to the anchor; a mismatch is treated as a hard failure.
                    string? misplaced = PlacementReadback.Misplaced(PlacementReadback.Points(sketch), placed, anchor);
                    if (misplaced is not null)
                    {
                        LeavePlacementSketch(sketchDoc);
                        return Unmoved(HoleWizardPlacementFailure.PlacementPointMoved, misplaced);
                    }
                    moved = true;
                    // Set only after a successful move: the note describes what is still
                    // undimensioned in the placement sketch.
                    definitionNote = PlacementSketchDefinition.DimensionWhatIsStillFree(sketchMgr);
                }
            }
            else if (points is { Length: > 1 })
            {
                ambiguous = true;
            }

            // The sketch is closed and rebuilt before any outcome is returned, so later reads
            // (spatial check, bore count) see the moved points.
            sketchDoc.InsertSketch2(true);
            sketchDoc.ClearSelection2(true);
            RebuildDeferral.RebuildForReadBack(sketchDoc);
            if (datumFailure is not null)
            {
                return new PlacementOutcome(datumFailure, null, null, HoleWizardPlacementFailure.DatumUnresolved, PlacementMaterial.NotProbed, null);
            }
            if (moved)
            {
                // The warning prefers the void warning, then the unchecked note, then the
                // material-move note. Only a void sets a PlacedOverVoid cause.
                return new PlacementOutcome(voidWarning ?? uncheckedWarning ?? materialNote, mirrorNote, targetModel,
                    voidWarning is null ? HoleWizardPlacementFailure.None : HoleWizardPlacementFailure.PlacedOverVoid,
                    material, definitionNote);
            }
            // Reached when no point was moved and no datum failure was recorded: more than one
            // sketch point is ambiguous, otherwise there was no editable point.
            return ambiguous
                ? Unmoved(HoleWizardPlacementFailure.PlacementPointAmbiguous,
                    "the placement sketch returned multiple points and the placement point could not be identified unambiguously — offset was not applied.")
                : Unmoved(HoleWizardPlacementFailure.NoEditablePlacementPoint,
                    "the placement sketch had no editable point to move.");
        }
        catch (Exception ex)
        {
            // An exception closes the sketch on whichever document was being edited, or on the
            // feature document if editing had not begun.
            LeavePlacementSketch(editedDoc ?? featureDoc);
            return Unmoved(HoleWizardPlacementFailure.RepositionThrew, "reposition failed: " + ex.Message);
        }
    }

    private static void LeavePlacementSketch(IModelDoc2 doc)
    {
        try { doc.InsertSketch2(true); } catch { }
        try { doc.ClearSelection2(true); } catch { }
    }

    /// <summary>
    /// Two phrasings: without a requested datum the hole stays at the unmoved placement; with one,
    /// the hole is reported as removed.
    /// </summary>
    internal static string UnmovedPlacementWarning(bool datumRequested, string unmovedPlacement, string why)
    {
        if (!datumRequested)
        {
            return "Hole created at " + unmovedPlacement + ", NOT at the requested position; " + why;
        }
        return $"{UnmovedPlacementPrefix} the hole was removed rather than left at {unmovedPlacement}, which is " +
               $"not the requested position; {why}";
    }

    /// <summary>
    /// Opens the placement sketch for editing, trying each candidate document and each way of selecting it.
    /// </summary>
    private static PlacementSketchEdit? OpenPlacementSketch(
        IModelDoc2 topDoc,
        IModelDoc2 featureDoc,
        IComponent2? component,
        PlacementSketch sketch,
        out string refusal)
    {
        // Per candidate document: on the top document of a component hole, the component-qualified
        // name is tried first. Then each document tries the sketch object and finally the plain
        // name. All refusals are joined into one reason.
        var attempts = new List<string>();
        string? qualified = ComponentFeatureName.Qualify(sketch.Name, component);
        foreach (IModelDoc2 doc in PlacementEditDocuments(topDoc, featureDoc))
        {
            PlacementSketchEdit? edit =
                ReferenceEquals(doc, topDoc) && !ReferenceEquals(topDoc, featureDoc) && qualified is not null
                    ? TryOpenSketchOn(doc, sketch.Name, () => SelectSketchByName(doc, qualified), attempts)
                    : null;
            edit ??= TryOpenSketchOn(doc, sketch.Name, () => SelectSketchObject(sketch), attempts)
                ?? TryOpenSketchOn(doc, sketch.Name, () => SelectSketchByName(doc, sketch.Name), attempts);
            if (edit.HasValue)
            {
                refusal = string.Empty;
                return edit;
            }
        }
        refusal = string.Join("; ", attempts);
        return null;
    }

    /// <summary>
    /// The top document is tried first, then the feature's own document when it is a different one.
    /// </summary>
    internal static IReadOnlyList<IModelDoc2> PlacementEditDocuments(IModelDoc2 topDoc, IModelDoc2 featureDoc) =>
        ReferenceEquals(topDoc, featureDoc)
            ? new[] { topDoc }
            : new[] { topDoc, featureDoc };

    private static PlacementSketchEdit? TryOpenSketchOn(
        IModelDoc2 doc,
        string sketchName,
        Func<bool> select,
        List<string> attempts)
    {
        // Any open sketch is closed first; a sketch that stays open, or an unreadable active
        // sketch, refuses this attempt.
        string title = DocTitle(doc);
        ISketchManager sketchMgr = doc.SketchManager;
        OpenSketchGuard.CloseAny(doc);
        try
        {
            if (sketchMgr.ActiveSketch is not null)
            {
                attempts.Add(title + ": a sketch was already open and would not close");
                return null;
            }
        }
        catch (Exception ex)
        {
            attempts.Add(title + ": ActiveSketch threw (" + ex.Message + ")");
            return null;
        }
        try { doc.ClearSelection2(true); } catch { }
        if (!select())
        {
            attempts.Add(title + ": the sketch could not be selected");
            return null;
        }
        try
        {
            doc.EditSketch();
        }
        catch (Exception ex)
        {
            attempts.Add(title + ": EditSketch threw (" + ex.Message + ")");
            return null;
        }
        ISketch? active = sketchMgr.ActiveSketch;
        if (active is not null)
        {
            // The opened sketch must be the requested one. A different sketch is closed again and
            // the attempt is recorded.
            if (SketchIsNamed(active, sketchName))
            {
                return new PlacementSketchEdit(doc, active);
            }
            attempts.Add($"{title}: EditSketch opened '{(active as IFeature)?.Name}', not '{sketchName}'");
        }
        else
        {
            attempts.Add(title + ": EditSketch left no active sketch");
        }
        // Leaves the document with no open sketch and no selection before the next attempt.
        try { sketchMgr.InsertSketch(true); } catch { }
        try { doc.ClearSelection2(true); } catch { }
        return null;
    }

    private static string SketchOwnerTitle(ISketch sketch)
    {
        try
        {
            // A readable specific feature lets the owning component's name be read; otherwise the
            // owner is reported as "unreadable".
            if ((sketch as IFeature)?.GetSpecificFeature2() is not null)
            {
                return ((sketch as IEntity)?.GetComponent() as IComponent2)?.Name2 ?? "the open document";
            }
            return "unreadable";
        }
        catch
        {
            return "unreadable";
        }
    }

    /// <summary>Brings the owning document forward; returns why that failed, or null.</summary>
    private static string? MakeActive(IModelDoc2 doc)
    {
        // Returns null on success; any failure comes back as text for messages rather than as an
        // exception.
        ISldWorks? app = SwApplicationContext.Current;
        if (app is null)
        {
            return "no SolidWorks application was in context";
        }
        try
        {
            return FrontDocument.BringForward(app, doc);
        }
        catch (Exception ex)
        {
            return $"the owning document could not be brought forward ({ex.GetType().Name}: {ex.Message})";
        }
    }

    private static string DocTitle(IModelDoc2 doc)
    {
        try { return doc.GetTitle(); }
        catch { return "the document"; }
    }

    private static bool SelectSketchObject(PlacementSketch sketch)
    {
        try { return sketch.Feature.Select2(false, 0); }
        catch { return false; }
    }

    private static bool SelectSketchByName(IModelDoc2 doc, string sketchName)
    {
        // Selects by name as a SKETCH entity, without appending to the selection; a throw counts
        // as not selected.
        try { return doc.Extension.SelectByID2(sketchName, "SKETCH", 0d, 0d, 0d, false, 0, null, 0); }
        catch { return false; }
    }

    /// <summary>True when the open sketch carries the expected name, or its name cannot be read.</summary>
    private static bool SketchIsNamed(ISketch sketch, string expectedName)
    {
        try
        {
            // An empty name or one that cannot be read counts as a match, so only a readable,
            // different name refuses the sketch.
            string? name = (sketch as IFeature)?.Name;
            return string.IsNullOrEmpty(name) || string.Equals(name, expectedName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    private static SketchDatum.OffsetCorrection CorrectPlacementOntoFace(
        SketchDatum.Frame? frame,
        double[]? faceBoxM,
        SketchPointM anchor,
        SketchPointM offset)
    {
        // Without a face box or frame the offset is applied unchanged and never reported as
        // mirrored.
        if (faceBoxM is not { Length: >= 6 } || frame is not { } sketchFrame)
        {
            return new SketchDatum.OffsetCorrection(anchor.Plus(offset), false);
        }
        return SketchDatum.CorrectOffsetOntoFace(sketchFrame, faceBoxM, anchor, offset);
    }

    /// <summary>
    /// Example: requested (0.02, 0.01) placed as (-0.02, 0.01) reads "Requested offset (20.0, 10.0)
    /// mm ... mirrored to (-20.0, 10.0) mm".
    /// </summary>
    private static string MirrorNote(SketchPointM requested, SketchPointM placed) =>
        $"Requested offset ({UnitConvert.MetersToMm(requested.XM):F1}, {UnitConvert.MetersToMm(requested.YM):F1}) mm " +
        "fell OFF the target face, so its SIGNS were mirrored to " +
        $"({UnitConvert.MetersToMm(placed.XM):F1}, {UnitConvert.MetersToMm(placed.YM):F1}) mm to land on it — " +
        "the face sketch's in-plane axes run opposite to the assumed direction. The hole is NOT at the coordinates requested. If the mirrored position is wrong, re-issue with the signs stated here.";

    /// <summary>
    /// The one child sketch of the hole feature whose plane is parallel to the face; null when none or
    /// several qualify.
    /// </summary>
    private static PlacementSketch? FindPlacementSketch(IFeature parent, Vec3 faceNormal)
    {
        // Only ProfileFeature sub-features whose frame can be read are candidates; their sketches
        // and normals are kept in matching order.
        var sketches = new List<PlacementSketch>();
        var normals = new List<Vec3>();
        for (IFeature? sub = parent.GetFirstSubFeature() as IFeature; sub is not null; sub = sub.GetNextSubFeature() as IFeature)
        {
            if (!string.Equals(sub.GetTypeName2(), "ProfileFeature", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (sub.GetSpecificFeature2() is ISketch sketch && SketchDatum.TryReadFrame(sketch) is { } frame)
            {
                sketches.Add(new PlacementSketch(sub, sub.Name));
                normals.Add(PlaneNormal(frame));
            }
        }
        int index = SelectPlacementSketch(normals, faceNormal);
        if (index < 0)
        {
            return null;
        }
        return sketches[index];
    }

    /// <summary>
    /// Example: sketch normals (0,0,1) and (1,0,0) against face normal (0,0,-1) give |dot| values 1
    /// and 0, so index 0 is returned. Two normals both at |dot| ≥ 0.99 return -1. The absolute
    /// value lets an opposite normal count as parallel.
    /// </summary>
    internal static int SelectPlacementSketch(IReadOnlyList<Vec3> sketchNormals, Vec3 faceNormal)
    {
        int found = -1;
        for (int i = 0; i < sketchNormals.Count; i++)
        {
            if (Math.Abs(Dot(sketchNormals[i], faceNormal)) < 0.99)
            {
                continue;
            }
            if (found >= 0)
            {
                return -1;
            }
            found = i;
        }
        return found;
    }

    internal static Vec3 PlaneNormal(SketchDatum.Frame frame) => PlacementSketchFrame.PlaneNormal(frame);

    private static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// A new point is created at z = 0 in the open sketch; a null result counts as rejected.
    /// </summary>
    private static bool TryAddPlacementPoint(ISketchManager sketchMgr, SketchPointM point) =>
        sketchMgr.CreatePoint(point.XM, point.YM, 0d) is not null;

    /// <summary>
    /// A cause that has a recovery resolution is a hard failure: the feature is removed and the
    /// resolution becomes the caller's advice.
    /// </summary>
    internal static bool TryHardPlacementFailure(PlacementOutcome placement, out string? resolution) =>
        HoleWizardPlacementRecovery.TryGetResolution(placement.Cause, out resolution);

    /// <summary>The placement point is only identifiable when the sketch holds exactly one point.</summary>
    internal static int ResolvePlacementPointIndex(int sketchPointCount) => sketchPointCount == 1 ? 0 : -1;

    /// <summary>
    /// Warning is the main placement message, MirrorWarning the sign-mirroring note and
    /// TargetModelM the first hole's model point. Cause marks hard failures, Material is the
    /// accumulated material verdict, and DefinitionNote covers what remains undimensioned.
    /// </summary>
    internal readonly record struct PlacementOutcome(
        string? Warning,
        string? MirrorWarning,
        Vec3? TargetModelM,
        HoleWizardPlacementFailure Cause = HoleWizardPlacementFailure.None,
        PlacementMaterial Material = PlacementMaterial.NotProbed,
        string? DefinitionNote = null);

    /// <summary>
    /// A placement sketch candidate: its feature for object selection and its name for selection by
    /// name and identity checks.
    /// </summary>
    private readonly record struct PlacementSketch(IFeature Feature, string Name);

    /// <summary>
    /// The document in which the sketch was opened, paired with the active sketch, so points are
    /// edited on the right sketch manager.
    /// </summary>
    private readonly record struct PlacementSketchEdit(IModelDoc2 Doc, ISketch Sketch);
}
