namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

/// <summary>
/// Inserts a sheet-metal base flange from a resolved profile sketch.
///
/// <para><b>What SolidWorks actually builds.</b> There is no "create a sheet-metal part"
/// command. A sheet-metal part begins its life as a sketch, and a <i>base flange</i>
/// feature inserted from it makes the part sheet metal: it gains the <c>SheetMetal</c>
/// feature that records thickness, bend radius and bend allowance, and it is what makes
/// the part flat-patternable.
/// </para>
///
/// <para><b>Why this is a distinct tool and cannot be faked with create_boss_extrude.</b>
/// A part built from a closed outline with an extrude can look exactly like the base
/// flange's body and carry the same thickness. It has none of the rest: no bend table and
/// no flat pattern. So the tool reads the feature tree back before it reports success, and
/// a part that did not actually become sheet metal is a SILENT_FAILURE, never a success.
/// </para>
///
/// <para><b>Open versus closed sketch is the shape decision, not a flag.</b>
/// A CLOSED outline builds a FLAT part and takes no width; an OPEN profile builds a BENT
/// part and requires the width across the bend. SolidWorks accepts both wrong pairings and
/// reports success, so the pairing is checked against the resolved sketch before the insert.
/// </para>
/// </summary>
public sealed class SheetMetalBaseFlangeExecutor : FeatureOperatorBase<SheetMetalBaseFlangeSpec>
{
    /// <summary>Base-flange relief ratio. Fixed at 0.5, so it is not carried
    /// in the spec or sent to the model.</summary>
    private const double DefaultReliefRatio = 0.5;

    /// <summary>
    /// The base flange creates the body, so the expected effect is added material with nothing to
    /// merge into.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.AddsMaterial;

    /// <summary>
    /// With merge result passed as false to the insert, declaring a merge would contradict what is
    /// built.
    /// </summary>
    protected override bool DeclaresMergeIntent(SheetMetalBaseFlangeSpec spec) => false;

    protected override bool DeclaresSpatialExpectation(SheetMetalBaseFlangeSpec spec) => true;

    /// <summary>
    /// The swept depth is the width across the bend for a bent part. A flat part has no width, so
    /// its thickness is used instead, swept from the sketch plane.
    /// </summary>
    protected override SpatialExpectation ResolveSpatialOutcome(
        IModelDoc2 doc, SheetMetalBaseFlangeSpec spec, string featureName) =>
        SweptRegionEstimator.TryDescribeSweptRegionUnderFeature(
            doc, featureName, spec.WidthMeters ?? spec.ThicknessMeters,
            spec.WidthMeters.HasValue ? SweepSense.RaiseUp : SweepSense.FixedSketchPlane,
            reversalOffsetMeters: 0.0, toolName: "create_sheet_metal_base_flange",
            sketchAreaSquareMeters: 0.0,
            refineReversal: true,
            reversalFloorSquareMeters: 0.0);

    /// <summary>
    /// A null document passes so that the public pre-check can run before any document exists. The
    /// real checks happen again once a document is supplied.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(
        IModelDoc2? doc, SheetMetalBaseFlangeSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Ok();

        // A part or an assembly is accepted here. In an assembly, the component gate below decides
        // which part is edited.
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("create_sheet_metal_base_flange") +
                " Open a Part (.sldprt) or Assembly (.sldasm) and try again.",
                resolution: "Open or activate a Part or Assembly document, then retry.");

        var componentGate = DocumentContext.RequireComponentPathInAssembly(
            doc, "create_sheet_metal_base_flange", spec.ComponentPath, "the base flange");
        if (!componentGate.IsMet)
            return componentGate;

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(SheetMetalBaseFlangeSpec spec)
    {
        // The NaN and infinity checks come first because a NaN fails both comparisons, so "<= 0"
        // alone would let it through.
        if (!double.IsFinite(spec.ThicknessMeters) || spec.ThicknessMeters <= 0)
            return OperationResult.ValidationFailed(
                "thicknessMm is required and must be greater than 0. Pass MILLIMETRES, e.g. thicknessMm=2.");

        // A non-positive radius is not an unusual sheet-metal input, it is none. Accepting one
        // here would commit a bend no brake can form and defer the refusal to SolidWorks.
        if (!double.IsFinite(spec.BendRadiusMeters) || spec.BendRadiusMeters <= 0)
            return OperationResult.ValidationFailed(
                "bendRadiusMm is required and must be greater than 0. A zero inside radius is not " +
                "manufacturable on a press brake. Pass MILLIMETRES, e.g. bendRadiusMm=2.");

        // A thickness over a metre is not sheet metal; it is a unit mix-up.
        if (spec.ThicknessMeters > 1.0)
            return OperationResult.ValidationFailed(
                $"thicknessMm {UnitConvert.MetersToMm(spec.ThicknessMeters):F0} mm is implausibly large for " +
                "sheet metal. Pass millimetres with thicknessMm=N (e.g. thicknessMm=2).");

        // Width is checked only when it was given. Whether it should have been given is decided
        // later against the sketch.
        if (spec.WidthMeters is { } width)
        {
            if (!double.IsFinite(width) || width <= 0)
                return OperationResult.ValidationFailed(
                    "widthMm must be greater than 0. It is how wide the part is ACROSS the bend, and an " +
                    "open profile with no width builds a sliver SolidWorks reports as success. Omit widthMm " +
                    "entirely for a flat part from a closed outline.");

            // The 10 m ceiling catches millimetres that were sent as metres. Example:
            // widthMm=50000 arrives as 50 m and is refused.
            if (width > 10.0)
                return OperationResult.ValidationFailed(
                    $"widthMm {UnitConvert.MetersToMm(width):F0} mm is implausibly large. Pass " +
                    "millimetres, e.g. widthMm=50.");
        }

        // The shape/width coupling — a closed outline takes no widthMm, an open profile
        // requires one — is enforced against the resolved sketch in ExecuteCore, because only
        // there is it knowable.

        if (spec.KFactor is { } kFactor)
        {
            // Both ends are excluded, so 0 and 1 are refused along with NaN.
            if (!double.IsFinite(kFactor) || kFactor <= 0 || kFactor >= 1)
                return OperationResult.ValidationFailed(
                    $"kFactor {kFactor} is out of range. A K-factor is a fraction of the material thickness and must " +
                    "sit strictly between 0 and 1 (typically 0.3 to 0.5). Omit it to use the document's sheet-metal defaults.");
        }

        return null;
    }

    /// <summary>
    /// The precondition check runs with no document, which limits it to the spec-only path.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(SheetMetalBaseFlangeSpec spec) =>
        CheckPreconditions(doc: null, spec);

    public IOperationResult? ValidateSpecPublic(SheetMetalBaseFlangeSpec spec) => ValidateSpec(spec);

    public bool DeclaresMergeIntentPublic(SheetMetalBaseFlangeSpec spec) => DeclaresMergeIntent(spec);

    public bool DeclaresSpatialExpectationPublic(SheetMetalBaseFlangeSpec spec) =>
        DeclaresSpatialExpectation(spec);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SheetMetalBaseFlangeSpec spec)
    {
        // The scope is disposed on every return below, so leaving assembly in-context editing
        // needs no extra step on the failure paths.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!scope.Success)
            return scope.FailureResult!;

        // A part has exactly one base flange.
        if (SheetMetalFeatureScan.HasBaseFeature(scope.TargetDoc))
            return OperationResult.PreconditionFailed(
                "This part already carries a sheet-metal base feature, and a part can only have one. " +
                "Add material to an existing sheet-metal part with an edge flange or a hem, and change " +
                "its thickness or bend radius with edit_sheet_metal_bends.",
                "Use edit_sheet_metal_bends to change thickness or bend radius on the existing base.");

        // A refusal from resolving the sketch is returned before the null check, so a named sketch
        // that is missing or consumed keeps its own message.
        var resolution = SketchTreeHelper.ResolveProfileSketch(
            scope.TargetDoc, spec.SketchName,
            "create_sheet_metal_base_flange", "base flange profile");
        if (resolution.Refusal is not null)
            return resolution.Refusal;

        var sketchName = resolution.SketchName;

        if (sketchName is null)
            return OperationResult.PreconditionFailed(
                "No usable sketch found in the Part feature tree. Sketch the flat outline of the part with " +
                "create_sketch, exit the sketch, then call create_sheet_metal_base_flange.",
                "Create the outline sketch first, or pass 'sketchName' explicitly.");

        // An open profile builds a BENT part and a closed outline a FLAT one. SolidWorks accepts
        // each wrong pairing with widthMm and reports success, so the pairing is refused here
        // against the resolved sketch.
        var profile = SheetMetalProfile.Read(
            FeatureNameIndex.Of(scope.TargetDoc).Find(sketchName));
        // This must run after the sketch is resolved and before the insert. SolidWorks reports
        // success for both wrong pairings, so this is the last place they can be caught.
        var refusal = SheetMetalProfile.RefusalFor(
            profile, sketchName, hasWidth: spec.WidthMeters.HasValue);
        if (!string.IsNullOrEmpty(refusal))
            return OperationResult.PreconditionFailed(
                refusal,
                "A CLOSED outline builds a flat part and takes no widthMm; an OPEN profile builds a bent part and requires it.");

        // Selection is cleared first so that SelectByID2 with append=false leaves the sketch as
        // the only thing selected for the insert.
        scope.TopDoc.ClearSelection2(true);

        // Selection goes through TopDoc while lookups use TargetDoc. In an assembly these differ,
        // and the insert acts on TopDoc's selection.
        if (!scope.TopDoc.Extension.SelectByID2(
                sketchName, "SKETCH", 0, 0, 0, false, 0, null, 0))
        {
            scope.TopDoc.ClearSelection2(true);
            var available = SketchTreeHelper.CollectSketchNames(scope.TargetDoc);
            var hint = available.Count > 0
                ? $" Available top-level sketches: {string.Join(", ", available)}."
                : " No top-level sketches found in the feature tree.";
            return OperationResult.PreconditionFailed(
                $"Sketch '{sketchName}' could not be selected.{hint}",
                "Call list_features() to confirm sketch names, then retry with the correct sketchName.");
        }

        var featureManager = scope.TopDoc.FeatureManager;

        var kFactorChoice = SheetMetalBendAllowance.ForKFactor(featureManager, spec.KFactor);
        // Each early return after the sketch has been selected clears the selection, so no stray
        // selection is left behind for the next tool.
        if (kFactorChoice.Refusal is not null)
        {
            scope.TopDoc.ClearSelection2(true);
            return kFactorChoice.Refusal;
        }
        var custom = kFactorChoice.Custom;

        // The guard takes its feature count before the insert, so that Delta reflects only what
        // this call added.
        var guard = new FeatureCountGuard(scope.TargetDoc);

        IFeature? created;
        try
        {
            // Lengths are in metres. Extrude distance 1 is 0 for a closed outline, which is safe
            // because the pairing check already refused a closed outline with a width.
            created = featureManager.InsertSheetMetalBaseFlange2(
                spec.ThicknessMeters,       // thickness (metres)
                false,                      // thicken reverse
                spec.BendRadiusMeters,      // bend radius (metres)
                spec.WidthMeters ?? 0.0,    // extrude distance 1 — the width ACROSS the bend; 0 for a closed outline
                0.0,                        // extrude distance 2
                false,                      // flip extrude direction
                0,                          // end condition 1
                0,                          // end condition 2
                0,                          // direction to use
                custom,                     // custom bend allowance
                true,                       // use default relief
                1,                          // relief type
                0.0,                        // relief width
                0.0,                        // relief depth
                DefaultReliefRatio,         // relief ratio
                true,                       // use auto relief
                false,                      // merge result
                false,                      // use feature scope
                false);                     // use auto-select
        }
        catch (Exception ex)
        {
            scope.TopDoc.ClearSelection2(true);
            return OperationResult.Error(
                $"InsertSheetMetalBaseFlange2 threw an exception: {ex.Message}",
                durationMs: 0);
        }

        // Whatever the insert left selected must not linger.
        scope.TopDoc.ClearSelection2(true);

        // The tree is read back after the insert because a non-null feature does not prove the
        // part became sheet metal.
        var reading = SheetMetalArtefact.Read(scope.TargetDoc);

        // A created feature is not a success while the part has not become sheet metal.
        if (created is null || !guard.FeatureWasAdded || !reading.IsSheetMetal)
        {
            // The detail flags show which artefact is missing, so the caller can tell a missing
            // Sheet-Metal feature from a missing Flat-Pattern one.
            return OperationResult.SilentFailure(
                    SheetMetalArtefact.FailureMessage(
                        sketchName, flangeReturned: created is not null, guard.Delta, reading),
                    durationMs: 0)
                .WithDetail("sheetMetalFeature", reading.HasSheetMetalFeature)
                .WithDetail("flatPattern", reading.HasFlatPattern);
        }

        // If both the feature name and the guard's lookup are null, an empty name is reported
        // rather than failing an operation that did succeed.
        var featureName = created.Name ?? guard.FindNewFeatureName() ?? string.Empty;

        var componentNote = scope.Component is not null
            ? $" (component: {spec.ComponentPath})"
            : string.Empty;

        var warnings = new List<string>();

        // When a sketch was picked automatically, the note naming it is passed on so the host can
        // echo the chosen sketch.
        if (resolution.AutoPickNote is not null)
            warnings.Add(resolution.AutoPickNote);

        var result = new OperationResult
        {
            Success = true,
            FeatureName = featureName,
            FeatureCountDelta = guard.Delta,
            Warnings = warnings,
            UserFacingMessage =
                $"Sheet-metal base flange **{featureName}** created from sketch '{sketchName}' — " +
                $"{UnitConvert.MetersToMm(spec.ThicknessMeters):0.###} mm thick, " +
                $"{UnitConvert.MetersToMm(spec.BendRadiusMeters):0.###} mm inside bend radius, " +
                $"{kFactorChoice.SourceLabel}. The part now has a flat pattern and can be unfolded or " +
                $"exported for cutting{componentNote}.",
        }.WithDetail("kFactorSource", kFactorChoice.SourceLabel)
         .WithDetail("flatPattern", reading.HasFlatPattern);

        // Evidence is read back off what the model holds now, and only for what was
        // actually committed.
        var mutationId = Guid.NewGuid().ToString("N");
        var evidence = SheetMetalBaseFlangeReadback.Evidence(
            created, spec, mutationId, spec.ComponentPath);
        // If no evidence could be read, the result is returned without a receipt rather than with
        // an empty one.
        if (evidence.Count == 0)
            return result;

        return CommittedParameterReadback.AttachReceipt(
            result, "create_sheet_metal_base_flange", MutationIntent.Create, spec.ComponentPath, featureName,
            mutationId, evidence);
    }
}
