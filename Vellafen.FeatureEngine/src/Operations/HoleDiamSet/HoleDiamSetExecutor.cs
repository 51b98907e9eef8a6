/*
 * Changes the diameter of a hole's bore in a SolidWorks part, or in the part behind an assembly
 * component, to an absolute size or to a size derived per circle from the current one. ExecuteCore
 * first maps a face pick or derived feature to the seed feature that carries the size. It then
 * tries a fixed ladder of levers: the hole wizard editor, a simple-hole definition, revolve-cut
 * dims, equations or profile arcs, typed size dims, and finally the full circles of the profile
 * sketch. Writes register undo actions with the base operator before they happen, and the
 * dimension, simple-hole and sketch-circle paths read values back. Absolute requests over several
 * distinct sizes are refused rather than flattened to one size. The circle modifier leaves its
 * written radii in a field, and the assembly path reads that field back during verification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.HoleWizardEdit;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.HoleDiamSet;

/// <summary>
/// Plugs into the base operator through CheckPreconditions, ExecuteCore and ExpectedEffect, and
/// uses its restore-point registry. Writes register an undo action first; the simple-hole path does
/// so only when a prior diameter is readable. A successful lever discards those actions. Instance
/// state is limited to _lastGeometryTargetRadii, which is written by ModifyCirclesInActiveSketch
/// and read by SetViaGeometryAssembly right after it.
/// </summary>
public sealed class HoleDiamSetExecutor : FeatureOperatorBase<HoleDiamSetSpec>
{
    /// <summary>
    /// Configuration option passed to GetSystemValue3 and SetSystemValue3 by default. ExecuteCore
    /// replaces it with swSpecifyConfiguration plus a one-name array when the resolved component
    /// references a configuration.
    /// </summary>
    private const int SwThisConfig = 1;
    /// <summary>
    /// Used for restore-point read-backs and as the floor of the size-dim read-back tolerance in
    /// TryWriteRevolveSizeDims, where it is raised to 0.2 % of the target value.
    /// </summary>
    private const double RestoreToleranceMeters = 1e-6; // 1 micrometre

    /// <summary>Circle radii (meters) written to the sketch by the most recent
    /// <see cref="ModifyCirclesInActiveSketch"/> call — lets the assembly path
    /// recognise its own fixed-size edit during in-context read-back.</summary>
    private List<double>? _lastGeometryTargetRadii;

    /// <summary>Absolute floor for radius matching (0.005 mm).</summary>
    private const double RadiusMatchAbsToleranceMeters = 5e-6;

    /// <summary>Relative tolerance — the larger of the two wins, so a 20mm
    /// radius matches within 20μm rather than the 5μm floor.</summary>
    private const double RadiusMatchRelTolerance = 1e-3;

    /// <summary>
    /// Clustering width for DistinctRadiiMeters and the floor of the loose comparisons:
    /// RadiiMatchLoose, loose SketchCirclesMatch and SketchCirclesMatchPriors.
    /// BoreMovedTowardTarget also uses it as the floor of its unchanged-bore test, where the values
    /// compared are diameters.
    /// </summary>
    private const double NominalRadiusBucketToleranceMeters = 5e-5; // 0.05 mm buckets

    /// <summary>Reads a dimension's value through the shared
    /// <see cref="DimensionValueReader"/>, falling back to the cached
    /// system value.</summary>
    private static double? TryReadParameterMeters(IDimension dim, string selectionName)
    {
        // The live value is tried first, and any exception from the shared reader is swallowed so
        // that the cached SystemValue still gets a chance. A cached value is accepted only when
        // positive. A zero or negative cached value therefore yields null, the same as two failed
        // reads.
        try
        {
            if (DimensionValueReader.TryReadSystemValue(dim, out var live))
                return live;
        }
        catch { }
        try
        {
            // Cached fallback.
            var cached = dim.SystemValue;
            if (cached > 0)
                return cached;
        }
        catch { }
        return null;
    }

    private static IFeature? FindFeatureByName(IModelDoc2 doc, string name)
    {
        return FeatureNameSearch.FindByName(doc, name);
    }

    /// <summary>Returns the first sketch child of a feature (the sketch that seeds it).</summary>
    private static IFeature? FindSketchSubFeature(IFeature extrudeFeat)
    {
        try
        {
            var sub = extrudeFeat.GetFirstSubFeature() as IFeature;
            while (sub != null)
            {
                var typeName = sub.GetTypeName2() ?? "";
                if (IsSketchTypeName(typeName))
                    return sub;
                sub = sub.GetNextSubFeature() as IFeature;
            }
        }
        catch { }
        return null;
    }

    private static bool IsSketchTypeName(string typeName) =>
        string.Equals(typeName, "ProfileFeature", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(typeName, "Sketch", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(typeName, "3DProfileFeature", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(typeName, "3DSketch", StringComparison.OrdinalIgnoreCase);

    private static void ScanFeatureForDims(IFeature feat, List<(IDimension Dim, string Name, double ValueMm)> result, HashSet<string> seen)
    {
        try
        {
            object? dispObj = feat.GetFirstDisplayDimension();
            while (dispObj is IDisplayDimension disp)
            {
                try
                {
                    var dim = disp.GetDimension2(0);
                    if (dim != null)
                    {
                        string name = dim.GetNameForSelection() ?? "";
                        // skip driven/read-only dims
                        if (!string.IsNullOrEmpty(name) && seen.Add(name) &&
                            dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriven)
                        {
                            double valMm = 0;
                            var sv = TryReadSystemValueMeters(dim, SwThisConfig, "");
                            if (sv.HasValue)
                                valMm = UnitConvert.MetersToMm(sv.Value);
                            result.Add((dim, name, valMm));
                        }
                    }
                }
                catch { }

                try { dispObj = feat.GetNextDisplayDimension(disp); }
                catch { break; }
            }
        }
        catch { }
    }

    private static double? TryReadSystemValueMeters(IDimension dim, int whichConfig, object configNamesArg)
    {
        // GetSystemValue3 returns a per-configuration result, so DimensionValueReader.FirstDouble
        // takes the first number from it. Any exception becomes null, which callers treat as an
        // unreadable read-back.
        try
        {
            var value = dim.GetSystemValue3(whichConfig, configNamesArg);
            return DimensionValueReader.FirstDouble(value);
        }
        catch
        {
            return null;
        }
    }

    private static List<(IDimension Dim, string Name, double ValueMm)> CollectDrivingDims(IModelDoc2 doc, IFeature sketchFeat)
    {
        var result = new List<(IDimension, string, double)>();
        var seen   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Pass 1: display dims on the sketch feature itself.
        ScanFeatureForDims(sketchFeat, result, seen);

        // Pass 2: display dims on sub-features.
        try
        {
            var sub = sketchFeat.GetFirstSubFeature() as IFeature;
            while (sub != null)
            {
                ScanFeatureForDims(sub, result, seen);

                sub = sub.GetNextSubFeature() as IFeature;
            }
        }
        catch { }

        return result;
    }

    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, HoleDiamSetSpec spec)
    {
        // A null document passes this check unchanged. Anything other than a part or an assembly
        // is refused with a hint. In an assembly, the component-path requirement from
        // DocumentContext must also be met before Ok is returned.
        if (doc != null)
        {
            bool isPart = DocumentContext.IsPart(doc);
            bool isAsm = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAsm)
                return PreconditionResult.Fail(FeatureEngineErrors.RequiresPartOrAssembly("set_hole_diameter"),
                    "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");
            var wired = DocumentContext.RequireComponentPathInAssembly(doc, "set_hole_diameter",
                spec.ComponentPath, "the diameter change");
            if (!wired.IsMet) return wired;
        }
        return PreconditionResult.Ok();
    }

    /// <summary>
    /// The levers are tried in a fixed order and the first one that applies owns the answer,
    /// success or refusal. Only the sketch-circle levers at the end branch on whether the top
    /// document is an assembly. Earlier levers take the configuration scoping computed just below.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, HoleDiamSetSpec spec)
    {
        // A face pick names a bore, not its owner — answer with the feature to
        // edit instead of failing on the face's own name.
        bool assembly = DocumentContext.IsAssembly(doc);
        // The seed mapping resolves the target once on its own. Its rewritten spec names the seed
        // and drops FeaturePid, and it is resolved again just below. Every later step therefore
        // works on the seed feature rather than on a face owner or a pattern.
        var (redirected, _, refusal) = ResolveEditableSeed(doc, spec);
        if (refusal != null) return refusal;
        spec = redirected!;

        // 1. Resolve the feature.
        if (!CadTargetResolver.TryResolveFeature(doc, spec.TargetRef, spec.FeatureName,
                spec.ComponentPath, spec.FeaturePid, out var resolvedTarget, out var resolveFailure))
            return resolveFailure!;
        NoteResolution(resolvedTarget.NameCorrectionWarning);
        var targetDoc     = resolvedTarget.TargetDocument;   // part's doc (assembly: the resolved component's doc)
        var resolvedComp  = resolvedTarget.Reference.ComponentPath;
        var resolvedConfig = resolvedTarget.Reference.ReferencedConfiguration;

        // Config scoping — an assembly instance with a referenced configuration
        // is driven in that configuration, not the active one.
        int whichConfig = SwThisConfig;
        object configNames = "";
        // Example: an instance whose reference names a configuration gets whichConfig =
        // swSpecifyConfiguration and configNames = a one-element array with that name. Every
        // GetSystemValue3 and SetSystemValue3 on size dims then targets that configuration. A
        // part, or a component without a referenced configuration, keeps SwThisConfig and an empty
        // string.
        if (resolvedComp != null && !string.IsNullOrWhiteSpace(resolvedConfig))
        {
            whichConfig = (int)swInConfigurationOpts_e.swSpecifyConfiguration;
            configNames = new[] { resolvedConfig };
        }

        var feat = resolvedTarget.Feature!;

        // A Hole Wizard feature is resized by the hole wizard's own size setter.
        try
        {
            // The wizard hand-off happens before any size resolution. The requested diameter
            // (radius × 2) and the relative setting go to the hole wizard editor unchanged. Any
            // exception in this block, including one from the delegation itself, falls through to
            // the generic paths below.
            if (string.Equals(feat.GetTypeName2() ?? "", "HoleWzd",
                    StringComparison.OrdinalIgnoreCase))
            {
                var wizardSpec = HoleResizeDelegation.BuildResizeJson(
                    spec.FeatureName, spec.ComponentPath, spec.RadiusMeters * 2.0, null,
                    spec.Relative);
                return HoleResizeDelegation.Note(
                    HoleWizardEditFeatureTool.Instance.NormalizeAndExecute(doc, wizardSpec),
                    "edit_hole_wizard", "set_hole_diameter");
            }
        }
        catch { /* unknown feature type: fall through to the feature paths below */ }

        // A relative change is resolved from the bore the feature actually carries.
        var sizeTarget = new HoleSizeTarget(spec.RadiusMeters * 2.0, spec.Relative, spec.Bounds);
        var boreRule = new BoreSizeRule(spec.Relative, spec.Bounds);
        // Only a relative request needs the bore the feature carries now; an absolute one passes
        // null. sizeTarget.Resolve turns the pair into one target diameter or a refusal. That
        // diameter is halved into radiusMeters, which every later path works in.
        double? currentDiamMeters = sizeTarget.IsRelative
            ? MeasureBoreDiameterMeters(feat)
            : null;
        var (targetDiamMeters, diamRefusal) = sizeTarget.Resolve(
            currentDiamMeters, "set_hole_diameter", spec.FeatureName);
        if (diamRefusal != null) return diamRefusal;
        double radiusMeters = targetDiamMeters!.Value / 2.0;

        string typeName = "";
        try { typeName = feat.GetTypeName2() ?? ""; } catch { }

        // An implausible target for this kind of hole is refused up front.
        var isSimpleHole = IsSimpleHoleFeature(feat);
        // Simple holes are judged as drilled holes, and every other feature gets a seed kind from
        // its type name. The plausibility check runs on the resolved diameter before any lever
        // writes anything.
        var seed = isSimpleHole
            ? Shared.HoleSizeSeed.DrilledHole
            : HoleSizeTarget.SeedOf(typeName);
        var implausible = Shared.HoleSizeTarget.RefuseImplausible(
            "set_hole_diameter", spec.FeatureName, seed, radiusMeters * 2.0, spec.SizeKey);
        if (implausible != null) return implausible;

        // 2a. Simple hole feature: edit the Diameter stored in the feature
        // definition (SimpleHoleFeatureData2.Diameter).
        if (isSimpleHole)
            return SetViaSimpleHoleDefinition(feat, doc, resolvedTarget.Component, spec,
                radiusMeters, resolvedTarget.Reference);

        // 2b. Otherwise work through the profile sketch.
        var sketchFeat = resolvedTarget.SketchFeature
                         ?? HoleInventory.FindSketchForSeed(feat);
        // A sketch supplied by the resolver wins; otherwise the inventory looks for one under the
        // seed. Without a sketch no later lever can work, so the refusal asks for either the
        // sketch name or the cut that owns it.
        if (sketchFeat == null)
            return OperationResult.PreconditionFailed(
                $"Could not find a profile sketch under feature '{spec.FeatureName}'. Either provide the sketch name directly (e.g. 'Sketch4') or the extrude feature that owns it (e.g. 'Cut-Extrude2').",
                "Use get_feature_details(featureName=...) or get_sketch_introspection to find the sketch name, then retry with featureName='<sketch name>'.");
        var sketchName = sketchFeat.Name;

        // With per-circle resolution, a relative request moves circles or dims of different sizes
        // each by the rule. An absolute request over several sizes is refused further down
        // instead.
        bool relativeScale = boreRule.ResolvesPerCircle;

        // 2c. Revolve cut: size dims → equations → profile arc geometry.
        if (HoleStrategyClassifier.IsRevolveCutSeed(typeName, spec.FeatureName))
        {
            // Revolve cuts never reach the generic paths: whatever the revolve ladder returns is
            // the answer. Only a success gets the durable target reference attached as a detail.
            var revolveResult = SetViaRevolveRadialDims(
                doc, resolvedTarget, targetDoc, feat, sketchFeat, sketchName, radiusMeters, boreRule, whichConfig, configNames, resolvedComp);
            if (revolveResult is OperationResult { Success: true } rs)
                return rs.WithDetail("targetRef", resolvedTarget.Reference);
            return revolveResult;
        }

        // 2d. Other cuts: write the radial/diameter size dims on the feature or its sketch.
        var diamMatched = HoleInventory.CollectRevolveSizeDims(
            new IFeature[] { feat, sketchFeat });
        // When any typed radial or diameter dim exists on the feature or its sketch, the dim
        // writer's result is final. A failed write here does not fall back to sketch geometry.
        if (diamMatched.Count > 0)
        {
            var diamResult = TryWriteRevolveSizeDims(
                diamMatched, feat, relativeScale, boreRule, radiusMeters,
                whichConfig, configNames, resolvedComp);
            if (diamResult is OperationResult { Success: true } ds)
                return ds.WithDetail("targetRef", resolvedTarget.Reference);
            return diamResult;
        }

        var featureName = spec.FeatureName ?? "";
        // Boss and non-cut extrudes reach this point only when they carry no size dim. They are
        // refused either by type or by a feature name containing the boss-extrude wording, because
        // their circles do not form a bore.
        if (HoleStrategyClassifier.IsBossFamily(typeName) || HoleStrategyClassifier.IsNonCutExtrude(typeName) ||
            featureName.IndexOf("Boss-Extrude", StringComparison.OrdinalIgnoreCase) >= 0 ||
            featureName.IndexOf("Boss Extrude", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OperationResult.NoLever(
                $"'{spec.FeatureName}' ({typeName}) has no radial/diameter display dimension to scale, " +
                $"and boss/thin geometry is not a hole-diameter store.",
                "Resize the cut / hole / revolve that created the bore, or add a diameter dimension on the profile that controls it.");
        }

        // 2e. Cut with real geometry circles and no driving dim — set radius
        // via sketch mutation. Refuse if the sketch has no full circles.
        if (CollectCircleRadiiMeters(sketchFeat).Count == 0)
        {
            // The circle check reads the sketch object without opening it for edit. When it finds
            // no positive-radius full circle, the refusal appends the inventory's dimension
            // diagnostics for both the sketch and the feature.
            var radExDiag = HoleInventory.FormatParameterDimDiagnostics(targetDoc, new[] { sketchName, feat.Name ?? "" });
            return OperationResult.PreconditionFailed(
                $"Sketch '{sketchName}' has no radial/diameter/diametric display dimensions and no " +
                $"non-construction full circles to resize. {radExDiag}",
                "Add a diameter or radial dimension on the hole sketch, or edit a cut that uses full circles.");
        }

        // Only an assembly target with a resolved component takes the attach-and-verify path. A
        // part, or an assembly target without a component, edits the sketch directly in doc.
        if (assembly && resolvedTarget.Component != null)
        {
            return SetViaGeometryAssembly(resolvedTarget, sketchName, radiusMeters, boreRule);
        }

        return SetViaGeometryPart(doc, sketchName, radiusMeters, boreRule);
    }

    /// <summary>Maps a face pick or a derived feature (pattern, mirror…) to the
    /// seed feature that carries the hole size.</summary>
    private static (HoleDiamSetSpec? Spec, string? Note, IOperationResult? Refusal) ResolveEditableSeed(
        IModelDoc2 doc, HoleDiamSetSpec spec)
    {
        // A face pick takes precedence over featureName. In an assembly the face is looked up in
        // the top document first, then in the component's own document. In a part both documents
        // are the same, so one failed lookup is final and returns the stale-pid refusal.
        if (!string.IsNullOrWhiteSpace(spec.FacePid))
        {
            bool isAssembly = DocumentContext.IsAssembly(doc);
            if (isAssembly && string.IsNullOrWhiteSpace(spec.ComponentPath))
                return (null, null, OperationResult.PreconditionFailed(
                    "set_hole_diameter with facePid in an Assembly also needs componentPath (the instance that owns the bore).",
                    "Call get_selection() — it returns both facePid and componentPath — then retry."));

            var ownerDoc = doc;
            if (isAssembly)
            {
                var (_, componentDoc, componentFailure) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
                if (componentFailure != null)
                    return (null, null, componentFailure);
                ownerDoc = componentDoc;
            }

            var searchDoc = isAssembly ? doc : ownerDoc;
            if (!FacePidSelector.TryResolveFace(searchDoc, spec.FacePid, out var face) || face == null)
            {
                if (ReferenceEquals(searchDoc, ownerDoc) ||
                    !FacePidSelector.TryResolveFace(ownerDoc, spec.FacePid, out face) || face == null)
                    return (null, null, OperationResult.PreconditionFailed(
                        "set_hole_diameter could not resolve facePid to a face — it may be stale after a rebuild.",
                        "Call get_selection() or find_holes() for a fresh facePid, then retry."));
            }

            // The seed resolver maps the picked face's owner to the feature that carries the size.
            // A null result and an ambiguous result are both refused rather than guessed, and each
            // hint points at passing featureName instead.
            var faceSeed = HoleSeedResolver.ResolveFromFace(ownerDoc, face);
            if (faceSeed == null)
                return (null, null, OperationResult.PreconditionFailed(
                    HoleSeedResolver.DescribeFailure(null, "the selected bore face"),
                    "Select the seed Cut-Extrude / sketch in the part, or pass its featureName."));
            if (faceSeed.IsAmbiguous)
                return (null, null, OperationResult.PreconditionFailed(
                    HoleSeedResolver.DescribeFailure(faceSeed, faceSeed.ObservedOwnerName),
                    "Pass featureName for the unique seed, or pick a bore face whose size is unique."));

            // A default Strategy produces no note; otherwise the note records which owner led to
            // which seed. The returned spec keeps the face pid and the component path but names
            // the seed.
            var faceNote = faceSeed.Strategy == default
                ? null
                : $"Resolved seed '{faceSeed.SeedFeatureName}' from face owner " +
                  $"'{faceSeed.ObservedOwnerName}' ({faceSeed.ObservedOwnerType}).";
            return (CloneSpec(spec, faceSeed.SeedFeatureName, spec.ComponentPath), faceNote, null);
        }

        if (string.IsNullOrWhiteSpace(spec.FeatureName))
            return (null, null, OperationResult.ValidationFailed("set_hole_diameter requires featureName or facePid."));

        if (!CadTargetResolver.TryResolveFeature(doc, spec.TargetRef, spec.FeatureName,
                spec.ComponentPath, spec.FeaturePid, out var target, out var failure))
            return (null, null, failure);

        var feature = target.Feature;
        // A resolve that yields no feature object leaves the spec as it is. ExecuteCore resolves
        // again and deals with that outcome there.
        if (feature == null)
            return (spec, null, null);

        string typeName;
        try { typeName = feature.GetTypeName2() ?? ""; }
        catch { typeName = ""; }
        if (!HoleSeedKinds.NeedsSeedWalk(typeName))
            return (spec, null, null);

        // The smallest bore radius the feature carries is passed to the seed resolver as a size
        // hint. For example, bores of 3 mm and 5 mm radius give 3 mm. A feature with no bore radii
        // passes null.
        double? smallestRadius = null;
        foreach (var radius in FeatureBoreRadii.Meters(feature))
        {
            if (smallestRadius is { } current && radius >= current) continue;
            smallestRadius = radius;
        }

        var seed = HoleSeedResolver.Resolve(target.TargetDocument, feature, smallestRadius);
        if (seed == null)
            return (null, null, OperationResult.PreconditionFailed(
                HoleSeedResolver.DescribeFailure(null, spec.FeatureName),
                "Pass the seed Cut-Extrude / sketch featureName, or facePid of one bore."));
        if (seed.IsAmbiguous)
            return (null, null, OperationResult.PreconditionFailed(
                HoleSeedResolver.DescribeFailure(seed, spec.FeatureName),
                "Pass featureName for one candidate, or facePid of a uniquely sized bore."));
        // When the walk lands back on the named feature itself, the original spec is returned with
        // no note and no clone.
        if (string.Equals(seed.SeedFeatureName, spec.FeatureName, StringComparison.OrdinalIgnoreCase))
            return (spec, null, null);

        var walkNote = $"Resolved seed '{seed.SeedFeatureName}' from '{seed.ObservedOwnerName}' " +
                       $"({seed.ObservedOwnerType}) via {seed.Strategy}.";
        return (CloneSpec(spec, seed.SeedFeatureName, spec.ComponentPath), walkNote, null);
    }

    private static HoleDiamSetSpec CloneSpec(HoleDiamSetSpec spec, string featureName, string? componentPath)
    {
        // Copies the request fields and swaps in the seed name. FeaturePid is not copied, so the
        // following resolve finds the seed by its name rather than by the picked feature's id.
        return new HoleDiamSetSpec
        {
            FeatureName = featureName,
            RadiusMeters = spec.RadiusMeters,
            SizeKey = spec.SizeKey,
            Relative = spec.Relative,
            Bounds = spec.Bounds,
            ComponentPath = componentPath,
            TargetRef = spec.TargetRef,
            FacePid = spec.FacePid
        };
    }

    private static bool IsSimpleHoleFeature(IFeature feature)
    {
        // A feature counts as a simple hole when its definition is an ISimpleHoleFeatureData2. A
        // GetDefinition call that throws counts as not a simple hole, which sends the feature to
        // the sketch-based levers.
        try { return feature.GetDefinition() is ISimpleHoleFeatureData2; }
        catch { return false; }
    }

    // ── Simple hole path ─────────────────────────────────────────────────────

    /// <summary>
    /// Edits a drilled-hole feature's authored diameter through its own
    /// feature definition (ISimpleHoleFeatureData2.Diameter + ModifyDefinition).
    ///
    /// Every refusal names the cause — refused ModifyDefinition, or a readback
    /// that did not land — with the SolidWorks error text when there is one.
    /// </summary>
    private IOperationResult SetViaSimpleHoleDefinition(IFeature feature, IModelDoc2 topDoc,
        IComponent2? component, HoleDiamSetSpec spec, double radiusMeters,
        CadTargetRef reference)
    {
        // TryAcquire gets the definition given the top document and the component, and its failure
        // result is returned as is. The diameter is read, changed and committed inside the using
        // block. The bore is measured only after the lease has been disposed.
        if (!FeatureDefinitionLease.TryAcquire(feature, SimpleHoleDefinitionAccessor.Instance,
                topDoc, component, spec.FeatureName, out var lease, out var leaseFailure))
            return leaseFailure!;

        double diameterMeters = radiusMeters * 2.0;
        double currentDiameter;
        // The error window is opened before the edit so that any SolidWorks error text raised
        // during ModifyDefinition can be appended to either failure message below.
        var errors = SwErrorMessages.Open();
        using (lease)
        {
            var def = (ISimpleHoleFeatureData2)lease.Definition;
            currentDiameter = def.Diameter;
            // No restore point is registered when the definition reports no positive diameter,
            // since there is then no size to go back to. The restore action reruns the whole set,
            // commit and read-back through TrySetSimpleHoleDiameter.
            if (currentDiameter > 0)
            {
                var restoreTo = currentDiameter;
                RegisterRestorePoint(
                    $"hole '{spec.FeatureName}' back to Ø{UnitConvert.MetersToMm(restoreTo):F2} mm",
                    () => TrySetSimpleHoleDiameter(feature, topDoc, component, restoreTo));
            }
            def.Diameter = diameterMeters;
            if (!lease.Commit(feature))
                return OperationResult.Error(
                    $"ModifyDefinition refused the new diameter for '{spec.FeatureName}'." +
                    ErrorMessageSuffix(errors), 0);
        }

        // The bore-face measurement is preferred, and the definition's own diameter is the
        // fallback. Example: a requested radius of 3 mm with a bore measuring Ø6.004 mm compares
        // 3.002 mm to 3 mm. The 2 µm gap is within max(5 µm, 3 µm), so the edit is accepted.
        var boreMeters = MeasureBoreDiameterMeters(feature);
        var measuredMeters = boreMeters ?? ReadSimpleHoleDiameterMeters(feature);
        // Readback is judged on the measured bore (radius = Ø/2) against the
        // requested radius.
        if (measuredMeters is not { } measured || !RadiiMatch(measured / 2.0, radiusMeters))
        {
            return OperationResult.SilentFailure(
                $"ModifyDefinition accepted the edit on '{spec.FeatureName}', but the hole " +
                $"measured {(measuredMeters.HasValue ? $"Ø{UnitConvert.MetersToMm(measuredMeters.Value):F2} mm" : "nothing readable")} " +
                $"instead of Ø{UnitConvert.MetersToMm(diameterMeters):F2} mm. The edit was failed closed." +
                ErrorMessageSuffix(errors), 0);
        }

        // The success message names which source confirmed the size. A reader can then tell a
        // geometric measurement from a value echoed back by the definition.
        var source = boreMeters.HasValue
            ? "measured off the bore face"
            : "read back from the feature definition";
        var result = OperationResult.Ok(
            spec.FeatureName, featureCountDelta: 0) with
        {
            UserFacingMessage =
                $"Resized hole **{spec.FeatureName}**: " +
                $"diameter {UnitConvert.MetersToMm(currentDiameter):F2} mm → " +
                $"{UnitConvert.MetersToMm(measured):F2} mm ({source})."
        };
        return result.WithDetail("targetRef", reference);
    }

    /// <summary>SolidWorks' error text captured while the operation ran,
    /// worded for the message — empty when the session reported none.</summary>
    private static string ErrorMessageSuffix(SwErrorWindow errors)
    {
        // A null or empty read gives an empty suffix, so each message ends with its own sentence
        // when the session reported nothing.
        var message = errors.Read();
        return string.IsNullOrEmpty(message) ? "" : " SolidWorks reported: " + message;
    }

    /// <summary>
    /// Sets <c>SimpleHoleFeatureData2.Diameter</c> on a simple hole
    /// feature and commits via ModifyDefinition. Returns true only when the
    /// read-back value matches the target.
    /// </summary>
    private static bool TrySetSimpleHoleDiameter(
        IFeature feature, IModelDoc2 topDoc, IComponent2? component, double diameterMeters)
    {
        // Used as the simple-hole restore action. It acquires a fresh lease, writes and commits,
        // then checks the measured bore or the definition with RadiiMatch on halved values. A
        // failed lease or commit returns false instead of throwing.
        if (!FeatureDefinitionLease.TryAcquire(feature, SimpleHoleDefinitionAccessor.Instance,
                topDoc, component, feature.Name, out var lease, out _))
            return false;
        using (lease)
        {
            var def    = (ISimpleHoleFeatureData2)lease.Definition;
            def.Diameter = diameterMeters;
            if (!lease.Commit(feature))
                return false;
        }
        var measuredMeters = MeasureBoreDiameterMeters(feature)
                             ?? ReadSimpleHoleDiameterMeters(feature);
        return measuredMeters is { } measured && RadiiMatch(measured / 2.0, diameterMeters / 2.0);
    }

    /// <summary>
    /// Cut diameter as SolidWorks would draw it: the smallest face radius on
    /// the feature's swept cylinders, doubled — blind and through holes alike.
    /// </summary>
    private static double? MeasureBoreDiameterMeters(IFeature feature)
    {
        // Non-positive radii are ignored. Example: swept radii of 4 mm and 2.5 mm give Ø5 mm. Only
        // when no positive swept radius exists does the cylindrical-face fallback answer, and that
        // fallback can itself return null.
        double? smallest = null;
        foreach (var radius in FeatureBoreRadii.Meters(feature))
        {
            if (radius <= 0 || (smallest is { } s && radius >= s)) continue;
            smallest = radius;
        }
        if (smallest is { } value)
            return value * 2.0;
        // No swept cylinders: fall back to the smallest cylindrical face diameter.
        return FeatureCylindricalFaces.SmallestDiameterMeters(feature);
    }

    private static double? ReadSimpleHoleDiameterMeters(IFeature feature)
    {
        // Reads the authored diameter straight from the definition. A feature that is not a simple
        // hole, a non-positive value or an exception all yield null.
        try
        {
            return feature.GetDefinition() is ISimpleHoleFeatureData2 def && def.Diameter > 0
                ? def.Diameter : null;
        }
        catch { return null; }
    }

    // ── Path A: part (open sketch) ───────────────────────────────────────────

    private IOperationResult SetViaGeometryPart(
        IModelDoc2 doc, string sketchName, double radiusMeters, BoreSizeRule rule)
    {
        // We open the sketch ourselves (SelectByID2 + EditSketch), so we must
        // close it again — a sketch left in edit state strands the session.
        bool sketchEditOpen = false;
        // The selection is cleared first so that SelectByID2 without append picks only this sketch
        // for EditSketch. A failed select returns before EditSketch, so nothing is open that needs
        // closing.
        try
        {
            doc.ClearSelection2(true);
            bool selOk = doc.Extension.SelectByID2(sketchName, "SKETCH", 0, 0, 0, false, 0, null, 0);
            if (!selOk)
                return OperationResult.PreconditionFailed(
                    $"Could not select sketch '{sketchName}' for edit. The sketch may be inside a suppressed feature.",
                    "Unsuppress the parent feature and retry.");

            doc.EditSketch();
            sketchEditOpen = true;

            // The modifier exits the sketch itself on each of its failure paths and leaves it open
            // on success, reporting which through stickyExit. This method closes the sketch only
            // in the open case, so the two do not both exit it.
            var (changeResult, stickyExit) = ModifyCirclesInActiveSketch(doc, sketchName, radiusMeters, doc,
                rule: rule);
            if (stickyExit)
            {
                // the modifier left the sketch open on success
                ExitSketchSave(doc);
                sketchEditOpen = false;
            }
            // Restore points are discarded only after a successful edit. After a failure they stay
            // registered with the base operator.
            if (changeResult.Success)
                DiscardRestorePoints();
            return changeResult;
        }
        catch (Exception ex)
        {
            // If anything throws while the sketch is marked open, it is closed best-effort before
            // the error is returned. Any exception from that close is swallowed.
            if (sketchEditOpen) { try { ExitSketchSave(doc); } catch { } }
            return OperationResult.Error(
                $"Exception modifying sketch '{sketchName}' geometry: {ex.Message}",
                0);
        }
    }

    // ── Path B: assembly — mutate the underlying part behind the instance ────

    private IOperationResult SetViaGeometryAssembly(
        CadResolvedTarget target, string sketchName, double radiusMeters, BoreSizeRule rule)
    {
        // Bore size before the edit, measured on the instance's own bore —
        // the assembly read-back must confirm the part moved.
        var beforeDiamMeters = target.Feature is { } f ? MeasureBoreDiameterMeters(f) : null;

        // The attach→mutate→verify choreography lives in AssemblyMutationContext.
        if (!AssemblyMutationContext.TryAttachForSketchEdit(target, out var ctx, out var fail))
            return fail!;

        // Disposal at the end of the using block covers every return inside it. OpenSketch returns
        // an error result, or null once the inner sketch is open for edit.
        using (ctx)
        {
            var innerErr = ctx.OpenSketch();
            if (innerErr != null) return innerErr;

            // The edit runs with ctx.TopDocument as both the working document and the top
            // document. The component path and durable reference are passed so the modifier
            // registers a restore action that re-resolves through the assembly.
            var modResult = ModifyCirclesInActiveSketch(ctx.TopDocument, sketchName, radiusMeters, ctx.TopDocument,
                target.Reference.ComponentPath, target.Reference, rule).Result;
            if (!modResult.Success) return modResult;
            DiscardRestorePoints();

            // The sketch circles themselves now carry the target — capture them
            // so the in-context read-back can recognise this edit.
            var expectedRadii = _lastGeometryTargetRadii;

            // _lastGeometryTargetRadii is read right after the modifier returns, before anything
            // else can overwrite it. It holds one radius per full circle, in sketch order. The
            // verify predicate is evaluated against the fresh target handed to it.
            bool verified = ctx.TryExitAndVerify(
                fresh => AssemblyHoleEditPersisted(fresh, beforeDiamMeters, radiusMeters, rule, expectedRadii),
                out var reference, out _);
            var warningsContainer = new List<string>();
            var afterDiamMeters = RemeasureBoreMeters(ctx.TopDocument, target.Reference, sketchName);
            // A failed read-back undoes nothing, because the restore points are already discarded.
            // A warning is added only when the re-measured bore also shows no progress, and the
            // result is still reported as a success.
            if (!verified && !BoreMovedTowardTarget(beforeDiamMeters, afterDiamMeters,
                    radiusMeters * 2.0, rule))
            {
                // Only a warning — the sketch write is kept.
                warningsContainer.Add($"Assembly read-back could not confirm the new size, but " +
                    $"the sketch write was kept (not rolled back). Check the hole visually / " +
                    $"with find_holes.");
            }

            // The modifier's own receipt is kept when it has one; otherwise a before/after bore
            // receipt is built from the two measurements. The reference returned by the verify
            // step replaces the original when it is not null.
            if (modResult is not OperationResult r)
                return modResult;
            return (r with
            {
                Success = true,
                Warnings = (r.Warnings ?? Array.Empty<string>()).Concat(warningsContainer).ToArray(),
                MutationReceipt = r.MutationReceipt
                    ?? BoreReadbackReceipt(r.FeatureName ?? sketchName,
                           beforeDiamMeters, afterDiamMeters, radiusMeters * 2.0, rule)
            }).WithDetail("targetRef", reference ?? target.Reference);
        }
    }

    /// <summary>
    /// Proves an assembly edit persisted: the bore's measured diameter moved
    /// toward the target, or the sketch's circles still carry the sizes this
    /// edit wrote, or the bore matches the target radius. A relative write
    /// across mixed circles is not judged by a single target size.
    /// </summary>
    private static bool AssemblyHoleEditPersisted(
        CadResolvedTarget fresh, double? beforeDiamMeters, double targetRadiusMeters,
        BoreSizeRule rule, IReadOnlyList<double>? expectedSketchRadii)
    {
        // Checks run in order and the first success wins: bore progress, circle-for-circle priors
        // within 2 %, then a loose bore match. Only after those comes the mixed-size guard.
        // Example: a relative change on circles of 4 mm and 6 mm radius forms two clusters, so the
        // final single-target loose circle check is never reached.
        var afterDiamMeters = fresh.Feature is { } ff ? MeasureBoreDiameterMeters(ff) : null;
        // The bore moved toward the target — the edit took.
        if (BoreMovedTowardTarget(beforeDiamMeters, afterDiamMeters,
                targetRadiusMeters * 2.0, rule))
            return true;
        // The written sizes, circle for circle, still in the sketch.
        if (expectedSketchRadii is { Count: > 0 } && SketchCirclesMatchPriors(fresh.SketchFeature, expectedSketchRadii))
            return true;
        if (fresh.Feature != null && BoreRadiusMatches(fresh.Feature, targetRadiusMeters))
            return true;
        // A relative write across several distinct sizes cannot be confirmed
        // against one target size.
        if (rule.ResolvesPerCircle
            && HoleDiamSetExecutor.DistinctRadiiMeters(
                expectedSketchRadii?.Where(r => r > 0).ToList() ?? new List<double>()).Count > 1)
            return false;
        return SketchCirclesMatch(fresh.SketchFeature, targetRadiusMeters, loose: true);
    }

    /// <summary>True when the feature's bore measures the target size.</summary>
    private static bool BoreRadiusMatches(IFeature feature, double radiusMeters)
    {
        // A zero, negative or unmeasurable bore never matches. Otherwise the halved diameter is
        // compared with the loose rule of 5 % or 0.05 mm, whichever is larger.
        var diam = MeasureBoreDiameterMeters(feature);
        return diam is > 0 && RadiiMatchLoose(diam.Value / 2.0, radiusMeters);
    }

    /// <summary>The <c>set_hole_diameter</c> mutation receipt: the bore
    /// diameter before and after the edit, each side skipped when not
    /// measurable. For a relative request (<paramref name="rule"/>) the
    /// intended size is derived from the measured size before the edit.</summary>
    internal static MutationReceipt BoreReadbackReceipt(
        string target, double? beforeDiamMeters, double? afterDiamMeters,
        double requestedDiamMeters, BoreSizeRule rule)
    {
        // For a per-circle rule with a measured before size, the verification diameter is the rule
        // applied to the before radius, doubled. Example: Ø10 mm before goes in as a 5 mm radius.
        // Without a before size, the requested diameter is shown and the last flag is false.
        // Absolute requests always set that flag true.
        var relativeApplies = rule.ResolvesPerCircle
            && beforeDiamMeters is > 0;
        var verificationDiamMeters = relativeApplies
            ? rule.RadiusMeters(beforeDiamMeters!.Value / 2.0, requestedDiamMeters / 2.0) * 2.0
            : requestedDiamMeters;
        return Shared.ValueReadbackEvidence.Receipt(
            "set_hole_diameter",
            "diameter",
            new[]
            {
                new Shared.ValueReadback(
                    target,
                    FormatDiameterMm(beforeDiamMeters),
                    FormatDiameterMm(afterDiamMeters),
                    FormatDiameterMm(verificationDiamMeters),
                    !rule.ResolvesPerCircle || relativeApplies)
            });
    }

    /// <summary>
    /// Null, zero and negative values give null, so the receipt leaves that side out. Otherwise the
    /// value gets three decimals in invariant culture: 0.0105 m becomes 10.500 mm.
    /// </summary>
    private static string? FormatDiameterMm(double? meters)
        => meters is > 0
            ? (UnitConvert.MetersToMm(meters.Value)).ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " mm"
            : null;

    /// <summary>
    /// True when the measured bore moved toward the requested diameter —
    /// loose-matches it, matches the per-circle prediction, or sits strictly
    /// closer to the target than before. A bore that did not change at all
    /// never counts as progress.
    /// </summary>
    private static bool BoreMovedTowardTarget(double? beforeDiamMeters, double? afterDiamMeters, double targetDiamMeters, BoreSizeRule rule)
    {
        // A missing or non-positive after value is never progress. A loose match on the target
        // succeeds even without a before value. Every remaining test needs a positive before
        // diameter.
        if (afterDiamMeters is not > 0)
            return false;
        if (RadiiMatchLoose(afterDiamMeters.Value / 2.0, targetDiamMeters / 2.0))
            return true;
        if (beforeDiamMeters is not > 0)
            return false;
        // A per-circle change is judged against the size the rule derives
        // from the bore before the edit.
        if (rule.ResolvesPerCircle)
        {
            // The per-circle tolerance is the larger of 0.1 mm and 5 % of the derived diameter.
            // For example, a derived Ø12 mm accepts anything from 11.4 mm to 12.6 mm.
            var gapTargetDiamMeters = rule.RadiusMeters(beforeDiamMeters.Value / 2.0, targetDiamMeters / 2.0) * 2.0;
            if (Math.Abs(afterDiamMeters.Value - gapTargetDiamMeters) <= Math.Max(1e-4, gapTargetDiamMeters * 0.05))
                return true;
        }
        // An unchanged bore is not progress, whatever side of it the target lies.
        if (Math.Abs(afterDiamMeters.Value - beforeDiamMeters.Value) < Math.Max(NominalRadiusBucketToleranceMeters, beforeDiamMeters.Value * 0.01))
            return false;
        // Only a strictly closer bore counts, so overshooting by the same distance is not
        // progress. Example: before Ø10, target Ø12, after Ø11. Radii 5.5 vs 6 mm differ by 0.5 mm
        // against a loose tolerance of 0.3 mm. The 1 mm change beats the 0.1 mm unchanged limit,
        // and |11−12| < |10−12|, so the result is true.
        return Math.Abs(afterDiamMeters.Value - targetDiamMeters)
               < Math.Abs(beforeDiamMeters.Value - targetDiamMeters);
    }

    /// <summary>Loose radius match — same bucket/relative semantics as
    /// <see cref="SketchCirclesMatch"/> with loose=true, for two
    /// independently-measured values.</summary>
    private static bool RadiiMatchLoose(double aMeters, double bMeters)
    {
        // The tolerance is the larger of 0.05 mm and 5 % of the bigger radius. At a 10 mm radius
        // that is 0.5 mm; at a 0.5 mm radius the 0.05 mm floor governs. This is far wider than
        // RadiiMatch.
        var baseRadius = Math.Max(Math.Abs(aMeters), Math.Abs(bMeters));
        var tolerance = Math.Max(NominalRadiusBucketToleranceMeters, baseRadius * 0.05);
        return Math.Abs(aMeters - bMeters) <= tolerance;
    }

    /// <summary>Fresh feature resolve for the bore read-back.</summary>
    private static double? RemeasureBoreMeters(IModelDoc2 topDoc, CadTargetRef reference, string sketchOrFeatureName)
    {
        // Resolves again from the top document by the reference's owning feature, then its owning
        // sketch, then the sketch name, within the same component path. The objects captured
        // before the edit are not reused. Any resolve failure yields null.
        var owning = reference.OwningFeature ?? reference.OwningSketch ?? sketchOrFeatureName;
        if (!CadTargetResolver.TryResolveFeature(topDoc, null,
                owning, reference.ComponentPath, null,
                out var resolved, out _))
            return null;
        return resolved?.Feature is { } feat ? MeasureBoreDiameterMeters(feat) : null;
    }

    // ── Revolve cuts ─────────────────────────────────────────────────────────

    /// <summary>Revolve ladder: typed size dims, then equation scaling for a
    /// relative request, then profile arc geometry; refuses with diagnostics
    /// when none applies.</summary>
    private IOperationResult SetViaRevolveRadialDims(
        IModelDoc2 topDoc, CadResolvedTarget target, IModelDoc2 partDoc, IFeature seedFeat,
        IFeature sketchFeat, string sketchName, double targetRadiusMeters, BoreSizeRule rule,
        int whichConfig, object configNamesArg, string? resolvedComponent)
    {
        // A failed dim write is not returned here; the ladder moves on to equations, for relative
        // requests only, and then to the sketch levers. An equation error is returned directly.
        // The diagnostic refusal is built only when every lever returns nothing.
        bool relativeScale = rule.ResolvesPerCircle;
        var matched = HoleInventory.CollectRevolveSizeDims(new IFeature[] { seedFeat, sketchFeat });
        if (matched.Count > 0)
        {
            var sizeResult = TryWriteRevolveSizeDims(
                matched, seedFeat, relativeScale, rule, targetRadiusMeters,
                whichConfig, configNamesArg, resolvedComponent);
            if (sizeResult.Success) return sizeResult;
        }

        if (rule.Relative.IsSpecified)
        {
            var equationResult = TryScaleRevolveEquations(
                topDoc, target, partDoc, seedFeat, sketchName, rule.Relative, resolvedComponent);
            if (equationResult != null) return equationResult;
        }

        var leverResult = SetViaRevolveOpenSketchLevers(
            topDoc, target, partDoc, seedFeat, sketchFeat, sketchName, targetRadiusMeters, rule,
            whichConfig, configNamesArg, resolvedComponent);
        if (leverResult != null) return leverResult;

        // The refusal reports what was found so the caller can tell which lever was missing. It
        // distinguishes typed dims that could not be written from none at all, and points absolute
        // requests on equation-driven dims to percentage changes.
        var equations = HoleEquationScale.CollectDimensionEquations(
            partDoc, new[] { sketchName, seedFeat.Name ?? "" });
        var dimSummary = matched.Count == 0
            ? "No driving radial/diameter/diametric-linear display dims on the revolve or its sketch."
            : $"Found {matched.Count} typed size dim(s) but none could be written.";
        var equationSummary = equations.Count <= 0
            ? " No dimension equations on this sketch."
            : $" Found {equations.Count} equation-driven dim(s) ({string.Join(", ", equations.ConvertAll(e => e.Lhs))})" +
              (relativeScale
                  ? " but equation scale did not apply — ensure Edit Part / write access."
                  : "; use increaseByPercent / reduceByPercent (absolute Ø cannot pick among stepped Σ radii).");
        var diagnostics = HoleInventory.FormatParameterDimDiagnostics(
            partDoc, new[] { sketchName, seedFeat.Name ?? "" });
        return OperationResult.PreconditionFailed(
            $"Revolve feature '{seedFeat.Name}' (sketch '{sketchName}'): {dimSummary}{equationSummary} {diagnostics}",
            "For Σ (equation-driven) revolve radii use increaseByPercent / reduceByPercent, or edit the equation / global with set_equation / get_equations.");
    }

    /// <summary>Scales the equations that drive the revolve's sketch and
    /// feature by the relative factor; null when there is nothing to scale.</summary>
    private IOperationResult? TryScaleRevolveEquations(
        IModelDoc2 topDoc, CadResolvedTarget target, IModelDoc2 partDoc, IFeature seedFeat,
        string sketchName, RelativeMagnitude relative, string? resolvedComponent)
    {
        // Returns null so the ladder can continue when there is no positive factor, when the
        // factor is 1 within 1e-12, when no equation drives the sketch or feature, or when scaling
        // updated nothing. A scaling error is returned as a failure instead.
        if (relative.ScaleFactor is not { } factor || factor <= 0)
            return null;
        if (Math.Abs(factor - 1.0) < 1e-12)
            return null;

        var componentPath = resolvedComponent ?? target.Reference?.ComponentPath;
        // The Edit Part scope stays entered until the method returns, so the equation writes and
        // both rebuilds happen inside it. When the scope gives no target document, the part
        // document resolved earlier is used.
        using var scope = AssemblyEditPartScope.Enter(topDoc, componentPath, false, null);
        if (!scope.Success)
            return scope.FailureResult ?? OperationResult.PreconditionFailed(
                "Cannot Edit Part to scale equations on '" + seedFeat.Name + "'.",
                "Resolve the component and retry.");

        var equationDoc = scope.TargetDoc ?? partDoc;
        if (HoleEquationScale.CollectDimensionEquations(
                equationDoc, new[] { sketchName, seedFeat.Name ?? "" }).Count == 0)
            return null;

        var (updated, error) = HoleEquationScale.ScaleOwnedEquations(
            equationDoc, factor, new[] { sketchName, seedFeat.Name ?? "" });
        if (error != null)
            return OperationResult.Error("Equation scale on '" + seedFeat.Name + "' failed: " + error, 0);
        if (updated.Count == 0)
            return null;

        DiscardRestorePoints();
        // The document holding the equations is rebuilt first. The top document is rebuilt as well
        // when the equations live in a different document.
        RebuildDeferral.Rebuild(equationDoc);
        if (!ReferenceEquals(equationDoc, topDoc))
            RebuildDeferral.Rebuild(topDoc);
        return RevolveEquationSuccess(seedFeat, updated, resolvedComponent);
    }

    private static OperationResult RevolveEquationSuccess(
        IFeature seedFeat, IReadOnlyList<string> updated, string? resolvedComponent)
    {
        // The equation note is always present. The shared-part warning is added only when a
        // component path was resolved, because the equations belong to the part behind the
        // instance.
        var warnings = new List<string>
        {
            "Revolve hole resized via IEquationMgr (Σ / equation-driven dimensions)."
        };
        if (resolvedComponent != null)
            warnings.Add("Scaled equations on the shared part behind " + resolvedComponent +
                         "; every instance of that part shows the change.");
        return new OperationResult
        {
            Success = true,
            FeatureName = seedFeat.Name,
            FeatureCountDelta = 0,
            Warnings = warnings,
            UserFacingMessage =
                $"Updated {updated.Count} equation-driven size dim(s) on **{seedFeat.Name}**: " +
                string.Join("; ", updated) + "."
        };
    }

    /// <summary>Writes each matched radial/diameter size dim, verifying every
    /// write by read-back. An absolute request over dims of several sizes is
    /// refused rather than flattened.</summary>
    private IOperationResult TryWriteRevolveSizeDims(
        List<HoleInventory.RevolveSizeDim> matched, IFeature seedFeat, bool relativeScale,
        BoreSizeRule rule, double targetRadiusMeters, int whichConfig, object? configNamesArg,
        string? resolvedComponent)
    {
        // A null configuration argument becomes an empty string. Diameter dims are halved before
        // the distinct-size test, so a Ø10 mm diameter dim and a 5 mm radial dim count as one
        // size.
        configNamesArg ??= "";

        if (!relativeScale)
        {
            var distinct = DistinctRadiiMeters(matched
                .Select(m => m.StoresDiameter ? m.ValueMeters / 2.0 : m.ValueMeters)
                .Where(r => r > 0).ToList());
            if (distinct.Count > 1)
            {
                // Multiplying by 2000 turns a radius in meters into a diameter in millimetres, so
                // 0.005 is listed as 10.00 mm.
                var levels = string.Join(", ",
                    distinct.OrderBy(r => r).Select(r => $"{r * 2000:F2} mm"));
                return OperationResult.PreconditionFailed(
                    $"'{seedFeat.Name}' has radial/diameter dimensions of {distinct.Count} different " +
                    $"sizes ({levels}); will not flatten them to one absolute diameter. " +
                    "Use increaseByPercent / reduceByPercent, or set_dimension on one dim.",
                    "Retry with a percentage change, or name a single-size feature.");
            }
        }

        var notes = new List<string>();
        foreach (var sizeDim in matched)
        {
            // Each dim gets its own target from its own prior value, so under a relative rule dims
            // of different sizes each move by the rule. Diameter dims are resolved against the
            // requested diameter, and radial dims against the requested radius.
            double prior = sizeDim.ValueMeters;
            double targetValue = sizeDim.StoresDiameter
                ? rule.DiameterMeters(prior, targetRadiusMeters * 2.0)
                : rule.RadiusMeters(prior, targetRadiusMeters);
            if (targetValue <= 0)
                continue;

            var dim = sizeDim.Dim;
            var name = sizeDim.Name;
            // The restore action is registered before the write and captures this dim and its
            // prior value. It succeeds only when the dim reads back within 1 µm of that prior.
            RegisterRestorePoint(
                $"size dim '{name}' back to {UnitConvert.MetersToMm(prior):F2} mm",
                () =>
                {
                    if (dim.SetSystemValue3(prior, whichConfig, configNamesArg) != 0)
                        return false;
                    var restored = TryReadSystemValueMeters(dim, whichConfig, configNamesArg);
                    return restored.HasValue && Math.Abs(restored.Value - prior) <= RestoreToleranceMeters;
                });

            // A non-zero status is a hard error that stops the loop. Dims written earlier stay
            // written, and their restore points stay registered, since discarding happens only
            // after the loop.
            int status = dim.SetSystemValue3(targetValue, whichConfig, configNamesArg);
            if (status != 0)
                return OperationResult.Error(
                    $"SetSystemValue3 returned error {status} for size dimension '{name}'.", 0);

            var readBack = TryReadSystemValueMeters(dim, whichConfig, configNamesArg)
                           ?? TryReadParameterMeters(dim, name);
            // The read-back falls back to the parameter reader when GetSystemValue3 yields
            // nothing. Its tolerance is the larger of 1 µm and 0.2 % of the target, so a 0.02 m
            // target allows 40 µm.
            var tolerance = Math.Max(RestoreToleranceMeters, targetValue * 0.002);
            if (!readBack.HasValue || Math.Abs(readBack.Value - targetValue) > tolerance)
                return OperationResult.SilentFailure(
                    $"Size dimension '{name}' write did not stick (read-back " +
                    $"{(readBack.HasValue ? $"{UnitConvert.MetersToMm(readBack.Value):F2} mm" : "unavailable")}).", 0);

            notes.Add($"{name} {UnitConvert.MetersToMm(prior):F2}→{UnitConvert.MetersToMm(targetValue):F2} mm (type={sizeDim.Type2})");
        }

        // Reached only when every dim resolved to a non-positive target and was skipped.
        if (notes.Count == 0)
            return OperationResult.PreconditionFailed(
                "No radial/diameter dimensions on '" + seedFeat.Name + "' could be updated.",
                "Retry with an absolute diameterMm or check the sketch dimensions.");

        DiscardRestorePoints();
        var warnings = new List<string>();
        if (resolvedComponent != null)
            warnings.Add("Scaled hole size dims on the shared part behind " + resolvedComponent +
                         "; every instance of that part shows the change.");
        return new OperationResult
        {
            Success = true,
            FeatureName = seedFeat.Name,
            FeatureCountDelta = 0,
            Warnings = warnings,
            UserFacingMessage =
                $"Updated {notes.Count} size dimension(s) on **{seedFeat.Name}**: " +
                string.Join("; ", notes) + "."
        };
    }

    private IOperationResult? SetViaRevolveOpenSketchLevers(
        IModelDoc2 topDoc, CadResolvedTarget target, IModelDoc2 partDoc, IFeature seedFeat,
        IFeature sketchFeat, string sketchName, double targetRadiusMeters, BoreSizeRule rule,
        int whichConfig, object configNamesArg, string? resolvedComponent)
    {
        // An assembly top document with a resolved component goes through the mutation context.
        // Anything else edits the part document directly.
        if (DocumentContext.IsAssembly(topDoc) && target.Component != null)
            return SetViaRevolveOpenSketchLeversAssembly(target, seedFeat, sketchFeat, sketchName,
                targetRadiusMeters, rule, whichConfig, configNamesArg, resolvedComponent);
        return SetViaRevolveOpenSketchLeversPart(partDoc, seedFeat, sketchFeat, sketchName,
            targetRadiusMeters, rule, whichConfig, configNamesArg, resolvedComponent);
    }

    /// <summary>Part path for the revolve sketch levers: open the sketch,
    /// write typed size dims when present, otherwise scale the profile arcs.
    /// Returns null when no lever applied.</summary>
    private IOperationResult? SetViaRevolveOpenSketchLeversPart(
        IModelDoc2 partDoc, IFeature seedFeat, IFeature sketchFeat, string sketchName,
        double targetRadiusMeters, BoreSizeRule rule, int whichConfig, object configNames,
        string? resolvedComponent)
    {
        // Each failure to select, open or find the active sketch returns null, so the ladder's
        // diagnostic refusal follows. The finally block closes the sketch when it is still open.
        // That includes the exception path, which also yields null.
        bool sketchOpen = false;
        try
        {
            partDoc.ClearSelection2(true);
            if (!partDoc.Extension.SelectByID2(sketchName, "SKETCH", 0, 0, 0, false, 0, null, 0))
                return null;
            partDoc.EditSketch();
            sketchOpen = true;
            var active = partDoc.SketchManager?.ActiveSketch as ISketch;
            if (active == null)
                return null;
            var matched = HoleInventory.CollectRevolveSizeDims(
                new IFeature[] { seedFeat, sketchFeat });
            // Size dims are written with the sketch closed. A failed write falls through to arc
            // scaling on the sketch object obtained while the sketch was open.
            if (matched.Count > 0)
            {
                ExitSketchSave(partDoc);
                sketchOpen = false;
                var sizeResult = TryWriteRevolveSizeDims(
                    matched, seedFeat, relativeScale: rule.ResolvesPerCircle, rule, targetRadiusMeters,
                    whichConfig, configNames ?? "", resolvedComponent);
                if (sizeResult.Success) return sizeResult;
            }

            // Through sketchOpen, the sketch is closed right after the arc pass only if the dims
            // branch has not closed it already. A refusal, an absolute request over mixed radii,
            // becomes a precondition failure, and zero arcs gives null.
            var note = ScaleProfileArcsByGeometry(active, targetRadiusMeters, rule,
                out var arcCount, out var refuse);
            if (sketchOpen)
                ExitSketchSave(partDoc);
            sketchOpen = false;
            if (refuse != null)
                return OperationResult.PreconditionFailed(
                    refuse, "Add a diameter/radial dimension, or use increaseByPercent / reduceByPercent.");
            if (arcCount == 0)
                return null;

            DiscardRestorePoints();
            // Restore points are dropped and the part is rebuilt before the success is returned.
            // Only arcs that took the new radius are counted.
            RebuildDeferral.RebuildForReadBack(partDoc);
            return RevolveArcSuccess(seedFeat, arcCount, note, resolvedComponent);
        }
        catch
        {
            return null;
        }
        finally
        {
            if (sketchOpen)
            {
                try { ExitSketchSave(partDoc); } catch { }
            }
        }
    }

    /// <summary>Assembly path: attach the standard mutation context, open the
    /// inner sketch in the attached part, write typed size dims or scale the
    /// profile arcs, then exit the context. Returns null when no lever applied.</summary>
    private IOperationResult? SetViaRevolveOpenSketchLeversAssembly(
        CadResolvedTarget target, IFeature seedFeat, IFeature sketchFeat, string sketchName,
        double targetRadiusMeters, BoreSizeRule rule, int whichConfig, object configNames, string? resolvedComponent)
    {
        // Attach and open failures return null rather than an error, so the ladder goes on to its
        // diagnostic refusal. Unlike the part path, a typed-dim write result is returned as is,
        // success or failure.
        if (!AssemblyMutationContext.TryAttachForSketchEdit(target, out var ctx, out _))
            return null;
        using (ctx)
        {
            if (ctx.OpenSketch() != null)
                return null;

            var active = ctx.ActiveSketch;
            if (active == null)
                return null;

            // Typed size dims on the profile sketch and/or the revolve feature first.
            var eqMatched = HoleInventory.CollectRevolveSizeDims(
                new IFeature[] { seedFeat, sketchFeat });
            if (eqMatched.Count > 0)
            {
                // The sketch is closed and rebuilt before the dims are written outside sketch
                // edit. A failure while closing is swallowed.
                try { ctx.CloseSketchAndRebuild(); } catch { }
                return TryWriteRevolveSizeDims(
                    eqMatched, seedFeat, relativeScale: rule.ResolvesPerCircle, rule, targetRadiusMeters,
                    whichConfig, configNames ?? "", resolvedComponent);
            }

            var note = ScaleProfileArcsByGeometry(active, targetRadiusMeters, rule,
                out var arcCount, out var refuse);
            if (refuse != null)
            {
                try { ctx.CloseSketchAndRebuild(); } catch { }
                return OperationResult.PreconditionFailed(
                    refuse, "Add a diameter/radial dimension, or use increaseByPercent / reduceByPercent.");
            }
            if (arcCount == 0)
                return null;

            DiscardRestorePoints();
            // The exit uses a predicate that always returns true, and its outcome is not read. The
            // success message rests on the per-arc notes gathered while scaling.
            ctx.TryExitAndVerify(_ => true, out _, out _);
            return RevolveArcSuccess(seedFeat, arcCount, note, resolvedComponent);
        }
    }

    private static OperationResult RevolveArcSuccess(
        IFeature seedFeat, int count, List<string> notes, string? resolvedComponent)
    {
        var warnings = new List<string>
        {
            "Revolve hole resized via profile arc geometry (no matching driving dimension)."
        };
        if (resolvedComponent != null)
            warnings.Add("Scaled revolve profile on the shared part behind " + resolvedComponent +
                         "; every instance of that part shows the change.");
        return new OperationResult
        {
            Success = true,
            FeatureName = seedFeat.Name,
            FeatureCountDelta = 0,
            Warnings = warnings,
            UserFacingMessage =
                $"Updated {count} revolve profile arc(s) on **{seedFeat.Name}**: " +
                string.Join("; ", notes) + "."
        };
    }

    /// <summary>Scales every non-construction arc of the open revolve profile.
    /// An absolute request over arcs of several radii is refused through
    /// <paramref name="refuseReason"/>.</summary>
    private static List<string> ScaleProfileArcsByGeometry(
        ISketch active, double targetRadiusMeters, BoreSizeRule rule,
        out int count, out string? refuseReason)
    {
        // Unlike CollectFullCircles, this takes any arc, open or closed. Refusal example: arcs of
        // 4 mm and 6 mm radius under an absolute request give two sizes, listed as 8.00 mm, 12.00
        // mm, and nothing is changed.
        count = 0;
        refuseReason = null;
        var notes = new List<string>();
        var arcs = CollectAllProfileArcs(active);
        if (arcs.Count == 0)
            return notes;

        if (!rule.ResolvesPerCircle)
        {
            var distinct = DistinctRadiiMeters(arcs.Select(a => a.Radius).ToList());
            if (distinct.Count > 1)
            {
                var levels = string.Join(", ",
                    distinct.OrderBy(r => r).Select(r => $"{r * 2000:F2} mm"));
                refuseReason = $"Revolve profile has {distinct.Count} different arc radii ({levels}); " +
                               "cannot choose which to set without a radial/diameter dimension.";
                return notes;
            }
        }

        foreach (var (arc, oldR) in arcs)
        {
            // Arcs whose resolved radius is not positive are skipped without a note. A SetRadius
            // exception is noted but does not stop the other arcs, so count can be lower than the
            // number of arcs. Callers treat any count above zero as success.
            var newR = rule.RadiusMeters(oldR, targetRadiusMeters);
            if (newR <= 0)
                continue;
            try
            {
                arc.SetRadius(newR);
                count++;
                notes.Add($"Ø{oldR * 2000:F2}→{newR * 2000:F2} mm");
            }
            catch (Exception ex)
            {
                notes.Add($"Ø{oldR * 2000:F2} mm refused the change to Ø{newR * 2000:F2} mm " +
                          $"({ex.Message}) and still measures Ø{oldR * 2000:F2} mm");
            }
        }
        return notes;
    }

    /// <summary>Every non-construction arc with a positive radius in a sketch.</summary>
    private static List<(ISketchArc Arc, double Radius)> CollectAllProfileArcs(ISketch sketch)
    {
        // A segment result that is not an array gives an empty list. An exception on one segment
        // skips only that segment. Zero-radius arcs and construction arcs are left out.
        var result = new List<(ISketchArc, double)>();
        try
        {
            if (sketch.GetSketchSegments() is not object[] segs)
                return result;
            foreach (var seg in segs)
            {
                if (seg is not ISketchArc arc)
                    continue;
                try
                {
                    if (seg is ISketchSegment segment && segment.ConstructionGeometry)
                        continue;
                    var r = arc.GetRadius();
                    if (r > 0)
                        result.Add((arc, r));
                }
                catch { }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Brings every hole circle in the OPEN sketch to the requested size.
    /// Absolute requests set each circle to the same Ø; relative requests
    /// resolve each circle's size through the rule. Only full circles are
    /// touched (see <see cref="CollectFullCircles"/>). On failure the sketch
    /// is exited here; on success it is left open (StickyExit = true).
    /// Operates on the open sketch in <paramref name="doc"/> (which may be an
    /// attached component document).
    /// </summary>
    private (IOperationResult Result, bool StickyExit) ModifyCirclesInActiveSketch(
        IModelDoc2 doc, string sketchName, double radiusMeters,
        IModelDoc2 topDoc, string? componentName = null,
        CadTargetRef? durableTarget = null,
        BoreSizeRule rule = default)
    {
        // SketchManager tells whether the sketch we just opened is now active.
        var active = doc.SketchManager?.ActiveSketch as ISketch;
        // Precondition: the named sketch is already open for edit in doc, through EditSketch or
        // the context's OpenSketch. Every refusal below calls ExitSketchSave and returns
        // StickyExit false, so the caller closes the sketch only after a success.
        if (active == null)
        {
            // EditSketch() returned but no active sketch — exit cleanly
            ExitSketchSave(doc);
            return (OperationResult.Error(
                $"EditSketch() succeeded for '{sketchName}' but no active sketch was found. " +
                $"This may indicate the feature is in an invalid state.",
                0), false);
        }

        // Full circles only.
        var circles = CollectFullCircles(active);

        if (circles.Count == 0)
        {
            ExitSketchSave(doc);
            return (OperationResult.NoLever(
                $"No non-construction full circles found in sketch '{sketchName}', so it has " +
                $"no full-circle lever (revolve or imported profile). " +
                $"The sketch may contain only arcs, lines, or construction circles. " +
                $"Ensure the target sketch has solid (non-construction) circle geometry.",
                "Open the sketch in SolidWorks to verify circle geometry, then retry."), false);
        }

        bool relativeScale = rule.ResolvesPerCircle;
        // Example: circles of 3.00, 3.02 and 5 mm radius cluster into two sizes, because 3.02 is
        // within 0.05 mm of 3.00. An absolute request is therefore refused, while a relative one
        // scales each circle.
        var distinctRadii = circles.Select(c => c.Radius).Where(r => r > 0).ToList();
        var distinctList  = DistinctRadiiMeters(distinctRadii);
        if (distinctList.Count > 1 && !relativeScale)
        {
            ExitSketchSave(doc);
            var levels = string.Join(", ",
                distinctList.OrderBy(r => r).Select(r => $"{r * 2000:F2} mm"));
            return (OperationResult.PreconditionFailed(
                $"Sketch '{sketchName}' contains circles of {distinctList.Count} different " +
                $"diameters ({levels}); set_hole_diameter will not flatten them all to one size. " +
                $"Use a percentage change (increaseByPercent / reduceByPercent) to scale each hole, " +
                $"or change one dimension with set_dimension.",
                "Retry with increaseByPercent / reduceByPercent, or name a single-size sketch."), false);
        }

        // Plausibility is checked for every circle before any circle is touched. One implausible
        // resolved size refuses the whole sketch with nothing changed.
        foreach (var (_, oldR) in circles.Where(c => c.Radius > 0))
        {
            var refusal = Shared.HoleSizeTarget.RefuseImplausible(
                "set_hole_diameter", sketchName, Shared.HoleSizeSeed.SketchedCircle,
                rule.RadiusMeters(oldR, radiusMeters) * 2.0, "the relative change");
            if (refusal != null) { ExitSketchSave(doc); return (refusal, false); }
        }

        var priorRadii = circles.Select(c => c.Radius).ToList();
        // The first circle's radius stands for the single prior size, both in messages and in the
        // single-radius restore. Every circle returns to it unless a per-circle change spans
        // several sizes.
        double oldRadiusMeters = circles[0].Radius;
        if (priorRadii.Any(r => r > 0))
        {
            var restoreDesc = relativeScale && distinctList.Count > 1
                ? $"circles in sketch '{sketchName}' back to prior radii"
                : $"circles in sketch '{sketchName}' back to Ø{oldRadiusMeters * 2000:F2} mm";
            // Without a component, the restore reopens the sketch in the same document. With one,
            // it re-resolves from the top document by the durable owning sketch or feature name
            // and attaches a new mutation context, rather than reusing the one from this edit.
            if (componentName == null)
            {
                RegisterRestorePoint(restoreDesc,
                    () => relativeScale && distinctList.Count > 1
                        ? TryRestoreSketchCircleRadii(doc, sketchName, priorRadii)
                        : TryRestoreSketchCircleRadius(doc, sketchName, oldRadiusMeters));
            }
            else
            {
            // The prior radii are copied into a list that the restore action owns. The restore
            // counts as done only when a loose read-back on the fresh sketch matches the priors or
            // the single radius.
            var restorePriors = priorRadii.ToList();
            RegisterRestorePoint(restoreDesc,
                () =>
                {
                    var rTopDoc = topDoc;
                        var rTarget = durableTarget?.OwningSketch
                            ?? durableTarget?.OwningFeature
                            ?? sketchName;
                        if (!CadTargetResolver.TryResolveFeature(rTopDoc, null,
                                rTarget, componentName, null, out var rResolved, out _))
                            return false;
                        if (!AssemblyMutationContext.TryAttachForSketchEdit(
                                rResolved!, out var restoreCtx, out _))
                            return false;
                        using (restoreCtx)
                    {
                            if (restoreCtx.OpenSketch() != null)
                            return false;
                            var restored = relativeScale && distinctList.Count > 1
                                ? TrySetActiveSketchCircleRadii(restoreCtx.ActiveSketch, restorePriors)
                                : TrySetActiveSketchCircleRadius(restoreCtx.ActiveSketch, oldRadiusMeters);
                            if (!restored)
                            return false;
                            return restoreCtx.TryExitAndVerify(
                                fresh => relativeScale && distinctList.Count > 1
                                    ? SketchCirclesMatchPriors(fresh.SketchFeature, restorePriors)
                                    : SketchCirclesMatch(fresh.SketchFeature, oldRadiusMeters, loose: true),
                                out _, out _);
                    }
                });
            }
        }

        // Mutate the live sketch circles.
        int okCount = 0;
        var notes = new List<string>();
        var targetRadii = new List<double>(circles.Count);
        var failedNotes = new List<string>();
        var batchItems = new List<Shared.BatchItemMeasurement>(circles.Count);
        // targetRadii gets exactly one entry per circle, in CollectFullCircles order. A circle
        // that fails records its old radius, so indices stay aligned for SketchCirclesMatchPriors
        // in the assembly verification.
        for (int i = 0; i < circles.Count; i++)
        {
            var (arc, oldR) = circles[i];
            var targetR = rule.RadiusMeters(oldR, radiusMeters);
            var item = $"circle {i + 1}";
            if (targetR <= 0)
            {
                failedNotes.Add($"{item} (Ø{oldR * 2000:F2} mm resolves to a non-positive size)");
                targetRadii.Add(oldR);
                continue;
            }
            try
            {
                arc.SetRadius(targetR);
                okCount++;
                targetRadii.Add(targetR);
                batchItems.Add(new Shared.BatchItemMeasurement(
                    item,
                    oldR * 2000.0,
                    RealizedDiameterMm(arc),
                    targetR * 2000.0,
                    true));
                // A circle whose size is unchanged within RadiiMatch adds no note. The multi-size
                // message then lists only real changes, at most six of them.
                if (oldR > 0 && !RadiiMatch(oldR, targetR))
                    notes.Add($"Ø{oldR*2000:F2}→{targetR*2000:F2} mm");
            }
            catch (Exception ex)
            {
                failedNotes.Add($"{item} (SetRadius refused Ø{targetR * 2000:F2} mm: {ex.Message})");
                targetRadii.Add(oldR);
            }
        }

        // Radii this call left in the sketch — the assembly read-back
        // recognises its own edit by them.
        _lastGeometryTargetRadii = okCount > 0 ? targetRadii : null;

        // A partial write is not an edit: refuse when any circle could not
        // take the new size.
        if (failedNotes.Count > 0)
        {
            // Circles set before the failing one still hold their new radius when the sketch is
            // closed here. The restore point registered above describes how to return them.
            ExitSketchSave(doc);
            return (OperationResult.Error(
                $"Sketch '{sketchName}' has {circles.Count} circle(s) and {failedNotes.Count} " +
                $"could not take the new size: {string.Join("; ", failedNotes)}. " +
                $"The resize is not applied to only some of them.",
                0), false);
        }

        // Message example: a single Ø8 mm circle set to Ø10 mm reads diameter 8.00 mm → 10.00 mm.
        // Mixed sizes under a per-circle rule list the notes instead. The receipt records each
        // circle's before, realized and target diameter in millimetres.
        var countWord = okCount == 1 ? "circle" : $"{okCount} circles";
        var geometryWarnings = new List<string>
        {
            "Geometry-based change (no driving dimension found). " +
            "The circle size is not parametrically locked. " +
            "To make it parametric, open the sketch and add a Smart Dimension (diameter or radius)."
        };
        if (!string.IsNullOrEmpty(componentName))
            geometryWarnings.Add(
                $"The hole geometry in sketch '{sketchName}' belongs to the shared part behind {componentName}, " +
                $"so this change affects EVERY assembly and instance that reuses the part, not just this one.");

        return (new OperationResult
        {
            Success = true,
            FeatureName = sketchName,
            FeatureCountDelta = 0,
            UserFacingMessage =
                !relativeScale || distinctList.Count <= 1
                    ? $"Updated {countWord} in sketch **{sketchName}**: " +
                      $"diameter {(oldRadiusMeters > 0 ? (oldRadiusMeters*2000).ToString("F2") + " mm → " : "")}{radiusMeters*2000:F2} mm."
                    : $"{(rule.Bounds.IsSpecified ? "Brought" : "Scaled")} {countWord} in sketch **{sketchName}** " +
                      $"to {string.Join("; ", notes.Take(6))}.",
            Warnings = geometryWarnings.ToArray(),
            MutationReceipt = Shared.BatchReadbackEvidence.Receipt(
                    "set_hole_diameter", true, "diameter", batchItems, "mm")
        }, true);
    }

    /// <summary>Current diameter of an arc in millimetres, or null when unreadable.</summary>
    private static double? RealizedDiameterMm(ISketchArc arc)
    {
        // The arc is read after SetRadius, so the receipt shows what the sketch holds rather than
        // what was asked. The factor 2000 converts a radius in meters to a diameter in
        // millimetres.
        try { return arc.GetRadius() * 2000.0; }
        catch { return null; }
    }

    private static List<double> CollectCircleRadiiMeters(IFeature sketchFeat)
    {
        // Reads full circles from the feature's sketch object without opening it for edit. A
        // feature whose specific object is not a sketch yields an empty list. Only positive radii
        // are kept.
        try
        {
            return CollectFullCircles(sketchFeat.GetSpecificFeature2() as ISketch)
                .Select(c => c.Radius).Where(r => r > 0).ToList();
        }
        catch
        {
            return new List<double>();
        }
    }

    /// <summary>Every non-construction full circle (closed SketchArc) in a
    /// sketch — the radial lever on revolve-cut and hole sketches. Skips
    /// construction circles; a radius that cannot be read is reported as 0.</summary>
    private static List<(ISketchArc Arc, double Radius)> CollectFullCircles(ISketch? sketch)
    {
        // A null sketch or a segment result that is not an array gives an empty list. A
        // construction flag that cannot be read counts as not construction, and an IsCircle call
        // that throws skips that arc. Order follows GetSketchSegments, which the per-index restore
        // and match helpers depend on.
        var result = new List<(ISketchArc, double)>();
        try
        {
            var segs = sketch?.GetSketchSegments() as object[];
            foreach (var seg in segs ?? Array.Empty<object>())
            {
                if (seg is not ISketchArc arc)
                    continue;
                bool isConstruction = false;
                try { isConstruction = (seg as ISketchSegment)?.ConstructionGeometry ?? false; }
                catch { }
                if (isConstruction)
                    continue;
                int isCircle;
                try { isCircle = arc.IsCircle(); }
                catch { continue; }
                if (isCircle == 0)
                    continue;
                double r = 0;
                try { r = arc.GetRadius(); }
                catch { }
                result.Add((arc, r));
            }
        }
        catch { }
        return result;
    }

    /// <summary>Restore-point action: opens the sketch and sets every full
    /// circle back to one radius.</summary>
    private static bool TryRestoreSketchCircleRadius(IModelDoc2 doc, string sketchName, double radiusMeters)
    {
        // Every circle is set and checked within 1 µm before the result is returned, so one
        // mismatch does not stop the rest. Exceptions from the arc calls propagate, while the
        // finally block still closes the sketch.
        bool editOpen = false;
        try
        {
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(sketchName, "SKETCH", 0, 0, 0, false, 0, null, 0))
                return false;
            doc.EditSketch();
            editOpen = true;
            var circles = CollectFullCircles(doc.SketchManager?.ActiveSketch);
            if (circles.Count == 0)
                return false;
            bool ok = true;
            foreach (var (arc, _) in circles)
            {
                arc.SetRadius(radiusMeters);
                ok &= Math.Abs(arc.GetRadius() - radiusMeters) <= RestoreToleranceMeters;
            }
            return ok;
        }
        finally
        {
            if (editOpen) { try { ExitSketchSave(doc); } catch { } }
        }
    }

    /// <summary>
    /// Works on a sketch that is already open, as the assembly restore action uses it. It stops at
    /// the first circle that does not read back within RadiiMatch, leaving the later circles
    /// unchanged.
    /// </summary>
    private static bool TrySetActiveSketchCircleRadius(ISketch? sketch, double radiusMeters)
    {
        var circles = CollectFullCircles(sketch);
        if (circles.Count == 0)
            return false;
        foreach (var (arc, _) in circles)
        {
            arc.SetRadius(radiusMeters);
            if (!RadiiMatch(arc.GetRadius(), radiusMeters))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Needs exactly one prior per circle, matched by index. A count mismatch, such as a circle
    /// added or removed since the edit, refuses the whole restore. A non-positive prior, one that
    /// was unreadable at edit time, leaves its circle alone.
    /// </summary>
    private static bool TrySetActiveSketchCircleRadii(ISketch? sketch, IReadOnlyList<double> radiiMeters)
    {
        var circles = CollectFullCircles(sketch);
        if (circles.Count == 0 || circles.Count != radiiMeters.Count)
            return false;
        for (int i = 0; i < circles.Count; i++)
        {
            if (radiiMeters[i] <= 0) continue;
            circles[i].Arc.SetRadius(radiiMeters[i]);
            if (!RadiiMatch(circles[i].Arc.GetRadius(), radiiMeters[i]))
                return false;
        }
        return true;
    }

    /// <summary>Restore-point action: opens the sketch and sets each circle
    /// back to its own prior radius.</summary>
    private static bool TryRestoreSketchCircleRadii(IModelDoc2 doc, string sketchName, IReadOnlyList<double> radiiMeters)
    {
        // Part-document counterpart of the assembly restore. It selects and opens the sketch,
        // delegates the per-index write, and closes the sketch in finally whenever it was opened.
        bool editOpen = false;
        try
        {
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(sketchName, "SKETCH", 0, 0, 0, false, 0, null, 0))
                return false;
            doc.EditSketch();
            editOpen = true;
            return TrySetActiveSketchCircleRadii(doc.SketchManager?.ActiveSketch, radiiMeters);
        }
        finally
        {
            if (editOpen) { try { ExitSketchSave(doc); } catch { } }
        }
    }

    /// <summary>
    /// Reads the sketch without opening it. Every full circle must match; a zero radius, or a
    /// sketch with no circles, fails. Loose example: a 6 mm target allows 0.12 mm (2 %), while a 1
    /// mm target falls back to the 0.05 mm floor. Strict mode uses RadiiMatch.
    /// </summary>
    private static bool SketchCirclesMatch(IFeature? sketchFeature, double radiusMeters, bool loose = false)
    {
        var sk = (sketchFeature?.GetSpecificFeature2()) as ISketch;
        if (sk == null) return false;
        var circles = CollectFullCircles(sk);
        if (circles.Count == 0) return false;

        if (loose)
        {
            // Loose matching for the propagation check: bucket at 0.05mm and
            // allow a larger relative tolerance.
            return circles.All(c =>
                c.Radius > 0 &&
                Math.Abs(c.Radius - radiusMeters) <= Math.Max(NominalRadiusBucketToleranceMeters, radiusMeters * 0.02));
        }

        return circles.All(c => c.Radius > 0 && RadiiMatch(c.Radius, radiusMeters));
    }

    /// <summary>
    /// Index-aligned with CollectFullCircles order, and a changed circle count fails. A
    /// non-positive value on either side skips that position. Each remaining circle must lie within
    /// 2 % of its prior, or within 0.05 mm when that is larger.
    /// </summary>
    private static bool SketchCirclesMatchPriors(IFeature? sketchFeature, IReadOnlyList<double> priors)
    {
        var sk = (sketchFeature?.GetSpecificFeature2()) as ISketch;
        if (sk == null) return false;
        var circles = CollectFullCircles(sk);
        if (circles.Count == 0 || circles.Count != priors.Count) return false;

        for (int i = 0; i < circles.Count; i++)
        {
            if (priors[i] <= 0 || circles[i].Radius <= 0) continue;
            if (Math.Abs(circles[i].Radius - priors[i]) > Math.Max(NominalRadiusBucketToleranceMeters, priors[i] * 0.02))
                return false;
        }
        return true;
    }

    /// <summary>True when two radii (meters) refer to the same hole within
    /// floating-point round-trip slack.</summary>
    internal static bool RadiiMatch(double aMeters, double bMeters)
    {
        // Example: at a 10 mm radius the tolerance is 10 µm, because 0.1 % beats the 5 µm floor.
        // At 2 mm, 0.1 % is only 2 µm, so the 5 µm floor applies.
        var baseRadius = Math.Max(Math.Abs(aMeters), Math.Abs(bMeters));
        var tolerance = Math.Max(RadiusMatchAbsToleranceMeters, baseRadius * RadiusMatchRelTolerance);
        return Math.Abs(aMeters - bMeters) <= tolerance;
    }

    /// <summary>
    /// Distinct hole sizes in meters, clustered by
    /// <see cref="NominalRadiusBucketToleranceMeters"/> so float-noise
    /// stragglers of one size count as one.
    /// </summary>
    internal static List<double> DistinctRadiiMeters(IReadOnlyList<double> radiiMeters)
    {
        // Greedy clustering: each value joins the first kept value within 0.05 mm, or else starts
        // a new one, so the result depends on input order. Example: 5.00, 5.03 and 5.08 mm give
        // 5.00 and 5.08. 5.03 joins 5.00, but 5.08 is 0.08 mm away. Callers test the count and
        // list the kept values.
        var distinct = new List<double>();
        const double bucket = NominalRadiusBucketToleranceMeters;
        foreach (var r in radiiMeters)
        {
            bool found = false;
            foreach (var d in distinct)
                if (Math.Abs(r - d) <= bucket) { found = true; break; }
            if (!found) distinct.Add(r);
        }
        return distinct;
    }

    private static void ExitSketchSave(IModelDoc2 doc)
    {
        // InsertSketch2 ends sketch edit here, and passing true asks for a rebuild, so the feature
        // regenerates from the changed sketch.
        doc.InsertSketch2(true);
    }
}
