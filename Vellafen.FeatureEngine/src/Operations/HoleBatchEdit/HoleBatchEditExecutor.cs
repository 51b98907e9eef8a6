using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.HoleDiamSet;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using Vellafen.FeatureEngine.Operations.HoleWizardEdit;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.HoleBatchEdit;

/// <summary>
/// Resizes hole features, discovering them by inventory scan rather than trusting a name
/// list (the universal batch-op pattern).
///
/// <para>A free-bore target is resized with <c>edit_hole_diameter</c>; a Hole Wizard hole through
/// <c>edit_hole_wizard</c>, which moves the standard <c>SK_DIAM</c> callout.</para>
/// </summary>
public sealed class HoleBatchEditExecutor
{
    /// <summary>
    /// Resolves the edit scopes under <paramref name="doc"/>, resizes the matching holes in each,
    /// then re-measures them and checks the tree for new errors.
    /// </summary>
    public BatchOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, HoleBatchEditSpec spec)
    {
        if (spec.AllComponents && spec.Edits.Count > 0)
            return BatchOperationResult.NoTargetsFound(
                "edit_hole_batch cannot combine an explicit 'edits' list with allComponents: a feature name like " +
                "'Cut-Extrude1' exists in more than one part, so there is no way to tell which one each entry " +
                "means. Name the component with componentPath, or drop 'edits' and use a nameFilter.");

        var scopes = AssemblyEditScopeResolver.Resolve(doc, spec.ComponentPath, spec.AllComponents, "edit_hole_batch");
        if (scopes.Failed)
            return BatchOperationResult.NoTargetsFound(
                scopes.Failure.UserFacingMessage ?? "Could not resolve an edit scope.");

        var results = new List<BatchItemResult>();
        var warnings = new List<string>(scopes.SkippedNotes);
        // Post-batch verification: measure every bore this call resized and confirm it
        // landed, so a ScopedRun whose instrument reported success but whose bore did not move
        // is downgraded to an error rather than reported as resized.
        var measurements = new List<BatchItemMeasurement>();

        // Error-scan-before / act / measure / error-scan-after, per scope. The scan is a
        // read-only tree walk and runs once per scope, before the writes.
        var scoped =
            new List<(AssemblyEditScope scope, IReadOnlyList<RebuildDiagnostic> errorBaseline, List<ScopedRun> results)>();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var multiScope = scopes.Scopes.Count > 1;
        List<RebuildDiagnostic> collateralDiagnostics;
        // The relative-scale batch and rebuild deferral wrap every scope's writes; verification
        // runs only after both close, so the measurements see settled geometry rather than pending
        // edits.
        using (HoleEquationScale.BeginRelativeScaleBatch())
        {
            using (RebuildDeferral.Begin())
            {
                try
                {
                    foreach (AssemblyEditScope scope in scopes.Scopes)
                    {
                        // The error baseline is taken before any write in this scope, so errors
                        // that already existed are not later blamed on this batch.
                        IReadOnlyList<RebuildDiagnostic> errorBaseline =
                            FeatureErrorScanner.Scan(scope.TargetDocument).Diagnostics;
                        (IReadOnlyList<ScopedRun> runs, bool truncated) = RunScope(doc, scope, spec);
                        var scopedRuns = new List<ScopedRun>(runs);

                        // A truncated scan silently becomes NOT_FOUND in the caller's voice, so say why.
                        if (truncated)
                            warnings.Add(
                                $"{scope.Label}: the bore scan hit its face cap, so some circular cuts in this part were never " +
                                "recognised as holes and were not considered. The count below is a lower bound — narrow with " +
                                "nameFilter or edit those by name.");

                        scoped.Add((scope, errorBaseline, scopedRuns));
                        if (scope.SharedAcrossInstances)
                            warnings.Add($"{scope.InstanceNames[0]} is the same part as {scope.InstanceNames.Count - 1} " +
                                "other instance(s); it was edited once and every instance shows the change.");
                    }
                }
                finally
                {
                    // Release whatever in-place edit context each scope left active.
                    foreach (AssemblyEditScope scope in scopes.Scopes)
                        AssemblyEditPartScope.ExitInPlaceEditContext(doc, scope.Component);
                }

                // A batch's deferred rebuilds are settled when this scope closes, not after every step.
            }
        }

        // Taken before verification rewrites rows, so a scope whose writes landed stays listed
        // even when every item in it is later downgraded.
        var writtenScopes = scoped
            .Where(pending => pending.results.Any(run => run.Item.Success))
            .Select(pending => pending.scope)
            .ToList();
        collateralDiagnostics = new List<RebuildDiagnostic>();
        foreach ((AssemblyEditScope scope, IReadOnlyList<RebuildDiagnostic> errorBaseline, List<ScopedRun> scoped1) in scoped)
        {
            measurements.AddRange(Verify(scope, errorBaseline, scoped1, out var after)
                .Select(m =>
                {
                    if (!multiScope)
                        return m;
                    // Prefixing with the scope label keeps same-named features in different parts
                    // distinct; with a single scope the bare name is kept.
                    BatchItemMeasurement prefixed = m;
                    prefixed.TargetName = $"{scope.Label}/{m.TargetName}";
                    return prefixed;
                }));

            // New errors on features this batch did not target are reported as collateral breakage.
            BatchCollateralBreakageResult scopeCollateral = BatchCollateralBreakage.Detect(
                errorBaseline,
                after,
                scoped1.Select(r => CurrentNameOf(r.Feature) ?? r.Name));
            collateralDiagnostics.AddRange(scopeCollateral.Diagnostics);
            if (scopeCollateral.ScanNote is { } carrierNote)
                warnings.Add(multiScope ? $"{scope.Label}: {carrierNote}" : carrierNote);

            foreach (ScopedRun run in scoped1)
                results.Add(multiScope
                    ? (run.Item with { TargetName = $"{scope.Label}/{run.Item.TargetName}" })
                    : run.Item);
        }

        // The per-scope scan notes were already folded into warnings, so the combined result
        // carries no note of its own.
        BatchCollateralBreakageResult collateral = new(collateralDiagnostics, null);

        stopwatch.Stop();

        // Every scope produced zero rows, including abandoned ones, so the call fails as a whole;
        // any warnings such as a truncated scan are appended to explain why.
        if (results.Count == 0)
            return BatchOperationResult.NoTargetsFound(
                DescribeNoTargets(spec, scopes.Scopes.Count) +
                (warnings.Count > 0 ? " " + string.Join(" ", warnings) : ""));

        return BatchOperationResult.Tallied(
            results, BatchSubject.Hole, parts: scopes.Scopes.Count,
            receiptClaiming: landed => collateral.ApplyTo(BatchReadbackEvidence.Receipt(
                "edit_hole_batch", landed, "bore", measurements, "mm"))) with
        {
            DurationMs = stopwatch.ElapsedMilliseconds,
            // Collateral notes are non-fatal warnings after a successful tally, not a batch failure.
            Warnings = warnings.Concat(collateral.Warnings).ToArray(),
            // The scope's components are a document of their own with their own undo stack, so a
            // rollback that restored only the top document would strand their edits. Naming them
            // here is what lets a rollback cover every part the call wrote.
            ChangedDocuments = AssemblyEditScope.ComponentDocumentsOf(writtenScopes)
        };
    }

    private static string DescribeNoTargets(HoleBatchEditSpec spec, int scopeCount)
    {
        var where = scopeCount > 1 ? $"any of the {scopeCount} distinct part(s)" : "this part";
        return
            spec.NameFilter is null
                ? $"No hole features were found in {where}. Call find_holes() to confirm - a bore with no owning " +
                  "feature cannot be edited by name."
                : $"No hole features matching '{spec.NameFilter}' were found in {where}. " +
                  "Call find_holes() to see what is there.";
    }

    /// <summary>
    /// A target that stood for <em>every</em> bore on a motif feature carries the
    /// per-item instance count on its result, so a holes[] row whose feature has three cylinders is
    /// visibly three resolved holes — not one row that looks like the whole story.
    /// </summary>
    private static ScopedRun OfEveryBore(HoleTarget target, ScopedRun run)
    {
        // Instances is overwritten even on failed or abandoned-free results, so every row names
        // how many bores its target stands for.
        return run with { Item = run.Item with { Instances = target.BoreCount } };
    }

    /// <summary>
    /// Resolves one scope's target list and runs the per-item loop against that scope's document,
    /// so nothing here can run against the wrong component.
    /// </summary>
    private static (IReadOnlyList<ScopedRun> results, bool truncated) RunScope(
        SolidWorks.Interop.sldworks.IModelDoc2 doc, AssemblyEditScope scope, HoleBatchEditSpec spec)
    {
        // Same component stamp edit_hole_wizard's batch route writes, so a top-assembly
        // selection left pointing at this part's children resolves to the right document.
        string? componentStamp = scope.Component is not null && scope.InstanceNames.Count > 0
            ? scope.InstanceNames[0]
            : null;
        // The same stamp is passed to the scan so discovered targets carry the component they
        // belong to.
        HoleInventoryScan inventory = HoleInventory.Scan(scope.TargetDocument, componentStamp);

        // Where one feature owns several holes, the first target under that name stands
        // for the feature.
        Dictionary<string, HoleTarget> targetBySeedName = inventory.Targets
            .Where(t => t.SeedFeatureName.Length > 0 && t.SeedFeatureName != "(no seed)")
            .GroupBy(t => t.SeedFeatureName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        FeatureNameIndex featuresByName = FeatureNameIndex.Of(scope.TargetDocument);
        List<ScopedRun> results = [];

        // With an explicit list, nameFilter is ignored for this scope.
        if (spec.Edits.Count > 0)
        {
            // An explicit, ordered edit list - act on each, in order.
            foreach (HoleBatchItem edit in BatchSteps.UntilStopped(spec.Edits, "edit_hole_batch", e => e.FeatureName,
                         // Report what was done, not what was attempted.
                         abandoned => results.Add(new ScopedRun(abandoned, abandoned.TargetName, null, null, null))))
            {
                // A miss yields an ERROR row instead of aborting, so the remaining edits still
                // run.
                if (!targetBySeedName.TryGetValue(edit.FeatureName, out HoleTarget? target))
                {
                    results.Add(new ScopedRun(NotFound(edit.FeatureName, targetBySeedName.Keys), edit.FeatureName, null, null, null));
                    continue;
                }

                // No size keys and no standard of its own: follow the batch. This is what lets
                // a bare {"featureName": "..."} row ride a batch-level size or scale — the
                // schema promises an edit "may omit size/scaleBy/deltaMm only when the batch
                // level sets one".
                bool rowDrivesSize = edit.DiameterMeters > 0d || edit.Relative.IsSpecified || edit.Size is not null;
                // A row's own diameter wins; a row with any size key of its own takes no
                // batch-level diameter, size or relative value, so two sources never mix. Bounds
                // always come from the batch.
                results.Add(OfEveryBore(target, RunTarget(
                    doc,
                    scope,
                    featuresByName,
                    target,
                    edit.DiameterMeters > 0d
                        ? edit.DiameterMeters
                        : rowDrivesSize ? 0d : spec.UniformDiameterMeters,
                    edit.Size ?? (rowDrivesSize ? null : spec.Size),
                    edit.Relative.IsSpecified ? edit.Relative : rowDrivesSize ? RelativeMagnitude.None : spec.Relative,
                    spec.Bounds)));
            }

            // Truncation is still reported here because a name missing from the capped scan is
            // reported NOT_FOUND rather than absent.
            return (results, inventory.Truncated);
        }

        // No explicit list: act on every discovered target, optionally name-filtered.
        foreach (HoleTarget t in BatchSteps.UntilStopped(
                     inventory.Targets.Where(t => FeatureNameGlob.Matches(t.SeedFeatureName, spec.NameFilter))
                         .Where(h => !targetBySeedName.TryGetValue(h.SeedFeatureName, out HoleTarget? first) || ReferenceEquals(first, h))
                         .ToList(),
                     "edit_hole_batch", t => t.SeedFeatureName,
                     abandoned => results.Add(new ScopedRun(abandoned, abandoned.TargetName, null, null, null))))
        {
            results.Add(OfEveryBore(t, RunTarget(doc, scope, featuresByName, t, spec.UniformDiameterMeters, spec.Size, spec.Relative, spec.Bounds)));
        }

        return (results, inventory.Truncated);
    }

    /// <summary>
    /// After the batch's own deferred sweeps have settled, turn a successful item whose feature is
    /// in a new error state into FEATURE_REBUILD_ERROR, and re-measure each other successful item's
    /// bore, downgrading one that did not actually move to SILENT_FAILURE.
    /// </summary>
    private static IReadOnlyList<BatchItemMeasurement> Verify(
        AssemblyEditScope scope,
        IReadOnlyList<RebuildDiagnostic> errorBaseline,
        List<ScopedRun> scoped,
        out RebuildErrorScan after)
    {
        // This scan runs after the deferred rebuild has settled, so it reflects the geometry the
        // writes produced.
        after = FeatureErrorScanner.Scan(scope.TargetDocument);
        FeatureNameIndex featuresByName = FeatureNameIndex.Of(scope.TargetDocument);
        var measurements = new List<BatchItemMeasurement>(scoped.Count);

        for (var i = 0; i < scoped.Count; i++)
        {
            // Rows are replaced in place, so the caller's list holds the verified results used for
            // the final tally.
            var (item, name, targetMm, beforeMm, feature) = scoped[i];
            if (!item.Success)
                continue; // a failure to resize is not a measurement either

            // A holes[] row's name is the seed feature; measure under the feature's current name.
            name = CurrentNameOf(feature) ?? name;

            // A new blocking error outranks a measurement: a broken feature is reported as a
            // rebuild error even if its cylinders still read the target.
            if (FeatureErrorAttribution.HasNewBlockingError(name, errorBaseline, after.Diagnostics))
            {
                scoped[i] = scoped[i] with
                {
                    Item = item with
                    {
                        Success = false,
                        ErrorType = "FEATURE_REBUILD_ERROR",
                        UserFacingMessage = $"'{name}' is in an error state after the rebuild - the new size produced " +
                                            "invalid geometry. The other holes in this call were kept."
                    }
                };
                continue;
            }

            // The feature object is measured first; the name lookup is the fallback when it
            // yields nothing.
            HoleBatchEditExecutor.BoreMeasurement? measured = MeasuredBore(feature) ??
                                MeasuredBore(featuresByName, name);
            HoleBatchEditExecutor.BoreVerdict verdict = JudgeBore(item, name, measured, targetMm, beforeMm);
            if (verdict.Measurement is { } resized)
                measurements.Add(resized);
            scoped[i] = scoped[i] with { Item = verdict.Item };
        }

        return measurements;
    }

    /// <summary>
    /// The verification verdict in one place. A bore that could not be measured cannot be confirmed,
    /// so the item is downgraded unless it was already within the requested bounds. An item with no
    /// target diameter passes as it is; otherwise the measured diameter must land within the
    /// measurement's tolerance of the target.
    /// </summary>
    internal static BoreVerdict JudgeBore(
        BatchItemResult item, string name, BoreMeasurement? measured, double? targetMm, double? beforeMm)
    {
        // With no measurement, only an item already inside the requested bounds keeps its success;
        // anything that claimed a write is downgraded.
        if (measured is not { } bore)
            return item.BoundsCompliant != true
                ? new BoreVerdict(Downgrade(
                    item,
                    $"'{name}' could not be re-measured after the rebuild, so its new size is unverified."), null)
                : new BoreVerdict(item, null);

        // A null target covers Hole Wizard size writes, which resolve their diameter in the
        // delegate, and relative edits with no readable starting bore; these pass unconfirmed and
        // add no measurement.
        if (targetMm is not { } target)
            return new BoreVerdict(item, null);

        var measurement = new BatchItemMeasurement(
            name, beforeMm, bore.DiameterMm, target, true, bore.ToleranceMm);
        // Example: target 6.6 mm, measured 6.61 mm from a radius with tolerance 0.02 passes;
        // measured 6.0 mm fails by 0.6 mm and is downgraded.
        if (Math.Abs(bore.DiameterMm - target) > bore.ToleranceMm)
            return new BoreVerdict(Downgrade(
                item,
                $"'{name}' measures {bore.DiameterMm:0.###} mm after the rebuild, not the requested " +
                $"{target:0.###} mm - SolidWorks accepted the write and did not keep it."),
                measurement);
        return new BoreVerdict(item, measurement);
    }

    private static BatchItemResult Downgrade(BatchItemResult item, string reason)
        => item with
        {
            Success = false,
            ErrorType = "SILENT_FAILURE",
            UserFacingMessage = reason
        };

    /// <summary>
    /// The <paramref name="feature"/> object's current name, or <c>null</c> if it
    /// cannot be read - callers fall back to the name the item was discovered under.
    /// </summary>
    private static string? CurrentNameOf(SolidWorks.Interop.sldworks.IFeature? feature)
    {
        if (feature is null)
            return null;
        try
        {
            // An empty name is no name at all; the caller's fallback applies.
            string name = feature.Name;
            // Any exception reading the name is treated as no name, so verification falls back to
            // the discovery name.
            return name is { Length: > 0 } ? name : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The narrowest bore a feature declares, in mm — twice its smallest cylinder radius, or its smallest
    /// cylindrical-face diameter when no radius is legible. Null when the feature owns neither, which is
    /// an honest answer (the caller reports the bore unmeasurable rather than inventing one).
    /// </summary>
    /// <remarks>
    /// A motif feature's dimensions can name a cap or foot rather than the bore, so the narrowest of the
    /// feature's own cylindrical faces is consulted first, and its <i>radius</i> doubled.
    /// </remarks>
    private static BoreMeasurement? MeasuredBore(SolidWorks.Interop.sldworks.IFeature? feature)
    {
        if (feature is null) return null;
        try
        {
            double? radius = null;
            foreach (double cylRadius in FeatureBoreRadii.Meters(feature))
            {
                // Non-positive radii are skipped so a degenerate face cannot become the narrowest
                // bore.
                if (cylRadius <= 0) continue;
                if (radius is null || cylRadius < radius)
                    radius = cylRadius;
            }
            if (radius is { } metres)
                return new BoreMeasurement(UnitConvert.MetersToMm(metres * 2d), 0.02);

            // The bore-specific face query is tried before the plain smallest-diameter one.
            double? diameter = FeatureCylindricalFaces.SmallestBoreDiameterMeters(feature)
                               ?? FeatureCylindricalFaces.SmallestDiameterMeters(feature);
            return diameter is { } d
                ? new BoreMeasurement(UnitConvert.MetersToMm(d), 0.15)
                : null;
        }
        catch
        {
            // A measuring exception becomes null, which the verdict treats as unmeasurable.
            return null;
        }
    }

    /// <summary>
    /// The batch path's name-resolution fallback: looks the feature up by name and
    /// measures it.
    /// </summary>
    private static BoreMeasurement? MeasuredBore(FeatureNameIndex featuresByName, string featureName)
        => MeasuredBore(featuresByName.Find(featureName));

    private static BatchItemResult NotFound(string requested, IEnumerable<string> available)
    {
        // At most eight names are listed, keeping the message short on parts with many holes.
        var visibleNames = available.Take(8).ToList();
        return new BatchItemResult
        {
            TargetName = requested,
            Success = false,
            ErrorType = "ERROR",
            UserFacingMessage =
                $"'{requested}' is not a hole feature in this part." +
                (visibleNames.Count > 0
                    ? " Hole features present: " + string.Join(", ", visibleNames) + "."
                    : "")
        };
    }

    private static BatchItemResult UnsupportedItem(HoleTarget target)
        => new()
        {
            TargetName = target.SeedFeatureName,
            Success = false,
            ErrorType = "UNSUPPORTED",
            UserFacingMessage = target.UnsupportedReason ??
                $"'{target.SeedFeatureName}' has no parametric diameter lever."
        };

    private static ScopedRun RunTarget(
        SolidWorks.Interop.sldworks.IModelDoc2 doc,
        AssemblyEditScope scope,
        FeatureNameIndex featuresByName,
        HoleTarget holeTarget,
        double absoluteDiameterMeters,
        string? size,
        RelativeMagnitude relative,
        SizeBounds bounds)
    {
        SolidWorks.Interop.sldworks.IFeature? feature = featuresByName.Find(holeTarget.SeedFeatureName);
        string name = holeTarget.SeedFeatureName;
        // The bore as it stands, measured BEFORE any write — the relative target below reads it
        // back, because the full post-write measure runs only at the end.
        double? diameterBeforeMm = holeTarget.DiameterMm > 0d ? holeTarget.DiameterMm : MeasuredBore(feature)?.DiameterMm ?? MeasuredBore(featuresByName, name)?.DiameterMm;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // A target with no bore list of its own falls back to the single bore measured above.
        // Only when it has neither is the bound check below unverifiable.
        IReadOnlyList<double> boresMm = holeTarget.BoreDiametersMm.Count > 0
            ? holeTarget.BoreDiametersMm
            : diameterBeforeMm is { } d ? new[] { d } : [];

        // When every bore is already inside the limit the item succeeds with no write, and
        // boresMm[0] becomes its target so verification still re-measures it.
        if (bounds.IsSpecified && boresMm.Count > 0 && EveryBoreSatisfies(boresMm, bounds))
            return new ScopedRun(new BatchItemResult
            {
                TargetName = name,
                Success = true,
                UserFacingMessage =
                    $"'{name}' already measures {DescribeBores(boresMm)}, " +
                    "within the requested limit - left unchanged.",
                BoundsCompliant = true,
                AlreadyAsRequested = true,
                DurationMs = stopwatch.ElapsedMilliseconds
            }, name, boresMm[0], diameterBeforeMm, feature);

        // Uneditable targets are rejected only after the bounds check, so an unsupported hole
        // already within the limit still reports success.
        if (!holeTarget.IsEditable)
            return new ScopedRun(UnsupportedItem(holeTarget), name, null, diameterBeforeMm, feature);

        string itemComponent = scope.Component is not null && scope.InstanceNames.Count > 0
            ? scope.InstanceNames[0]
            : "";

        // A size limit wins over any size or relative request. The bore as measured is
        // clamped into the limit and the size is dropped, so a Hole Wizard hole above the bound is
        // not sent down the path whose instruction is "choose a standard nominal size".
        if (bounds.IsSpecified)
        {
            if (diameterBeforeMm is not { } before)
                return new ScopedRun(new BatchItemResult
                {
                    TargetName = name,
                    Success = false,
                    ErrorType = "UNSUPPORTED",
                    UserFacingMessage = $"'{name}' has no measurable bore, so it cannot be compared " +
                                        "against a size limit. Give it an explicit diameterMm.",
                    DurationMs = stopwatch.ElapsedMilliseconds
                }, name, null, diameterBeforeMm, feature);

            // Clamping leaves an in-range bore unchanged. Example: a limit of 5 to 8 mm on a 10 mm
            // bore sends 8 mm.
            absoluteDiameterMeters = bounds.Clamp(UnitConvert.MmToMeters(before));
            relative = RelativeMagnitude.None;
            size = null;
        }

        bool isWizard = holeTarget.Strategy == HoleEditStrategy.HoleWizard;

        // Strategy case: a plain cut has no standard to move; the standard token's
        // nominal diameter is the intent, as a free bore.
        string? strategyNote = null;
        // A whitespace-only size is treated as no size here and in the payload.
        if (!string.IsNullOrWhiteSpace(size) && !isWizard)
        {
            if (!HoleWizardSizeHelper.TryGetNominalDiameterMetres(size, out double nominal) || nominal <= 0)
                return new ScopedRun(new BatchItemResult
                {
                    TargetName = name,
                    Success = false,
                    ErrorType = "PRECONDITION_FAILED",
                    UserFacingMessage =
                        $"'{name}' is a plain cut, not a Hole Wizard feature, so it " +
                        $"cannot carry the '{size}' standard, and no nominal diameter could " +
                        "be derived from that callout. Give this hole an explicit diameterMm.",
                    DurationMs = stopwatch.ElapsedMilliseconds
                }, name, null, diameterBeforeMm, feature);

            // The nominal metres replace any diameter or bounds-clamped value, and clearing size
            // makes the payload send diameterMm.
            absoluteDiameterMeters = nominal;
            size = null;
            strategyNote =
                " It is a plain bore at the nominal diameter, not a threaded hole — only Hole Wizard features " +
                "carry a standard.";
        }
        string itemJson = BuildItemJson(name, itemComponent, absoluteDiameterMeters, size, relative, bounds, isWizard);
        IOperationResult result;
        try
        {
            // Same route decision as the single-target EditFeatureTool: a free-bore hole
            // resizes through edit_hole_diameter's write site, a Hole Wizard hole through
            // edit_hole_wizard's. Routing a wizard hole down the free-bore path is what let
            // a batch call report success while the standard callout — and the measured ID
            // — stayed put.
            result = isWizard
                ? HoleWizardEditFeatureTool.Instance.NormalizeAndExecute(doc, itemJson)
                : HoleDiamSetFeatureTool.Instance.NormalizeAndExecute(doc, itemJson);
        }
        catch (Exception ex)
        {
            // An exception becomes a failed row so one bad hole does not stop the batch.
            result = OperationResult.Error(
                $"'{name}' threw while resizing: {ex.Message}");
        }

        // No rebuild per item: a write that landed marks the document pending, so the batch-end
        // sweep rebuilds once and each item is re-measured against its original target afterwards.
        if (result.Success)
            RebuildDeferral.NoteWrite(scope.TargetDocument, doc);

        stopwatch.Stop();

        string message = result.UserFacingMessage;
        if (result.Success && strategyNote is not null)
            message += strategyNote;
        // The hint is added only for a failed relative edit on a Hole Wizard hole.
        if (!result.Success && isWizard && relative.IsSpecified)
            message += " A Toolbox Hole Wizard hole is driven by its standard size, not a free " +
                       "diameter — resize it with edit_hole_batch(size='<standard>') to move every " +
                       "standard-driven hole in one call.";
        return new ScopedRun(new BatchItemResult
        {
            TargetName = name,
            Success = result.Success,
            ErrorType = result.Success ? null : result.ErrorType,
            UserFacingMessage =
                message,
            DurationMs = stopwatch.ElapsedMilliseconds
        }, name,
            result.Success
                ? string.IsNullOrWhiteSpace(size)
                    ? relative.IsSpecified
                        ? RelativeTargetMm(diameterBeforeMm, relative)
                        : UnitConvert.MetersToMm(absoluteDiameterMeters)
                    : null
                : null,
            diameterBeforeMm,
            feature);
    }

    /// <summary>
    /// The post-write target a <see cref="RelativeMagnitude"/> lands on, in mm. Null when the bore
    /// could not be read before the write, because then there is no size to measure the change against.
    /// </summary>
    private static double? RelativeTargetMm(double? currentMm, RelativeMagnitude relative)
    {
        if (currentMm is not { } bore)
            return null;

        return UnitConvert.MetersToMm(relative.ResolveMeters(UnitConvert.MmToMeters(bore)));
    }

    /// <summary>
    /// One item's payload. A batch-level size (standard-named callout) is forwarded
    /// verbatim — the delegates own size resolution, including the Hole Wizard routes.
    /// A free-bore (edit_hole_diameter) item carries its absolute diameter in mm and — when
    /// the batch call asked for a relative change — its magnitude as the delegate's own
    /// scaleBy/deltaMm value.
    /// </summary>
    private static string BuildItemJson(
        string featureName,
        string componentPath,
        double absoluteDiameterMeters,
        string? size,
        RelativeMagnitude relative,
        SizeBounds bounds,
        bool isWizard)
    {
        var payload = new Dictionary<string, object?>
        {
            ["featureName"] = featureName
        };

        if (componentPath.Length > 0)
            payload["componentPath"] = componentPath;

        // Size, relative, bounds and absolute diameter are exclusive, in that priority; a relative
        // magnitude sends the scale factor in preference to a delta.
        if (!string.IsNullOrWhiteSpace(size))
        {
            payload["size"] = size;
        }
        else if (relative.IsSpecified)
        {
            if (relative.ScaleFactor is { } scale)
                payload["scaleBy"] = scale;
            else if (relative.DeltaMm is { } delta)
                payload["deltaMm"] = delta;
        }
        else if (bounds.IsSpecified && !isWizard)
        {
            // A Hole Wizard hole keeps the clamped absolute diameter below.
            // A free-bore hole takes the limits themselves as bounds, so the
            // instrument can refuse an out-of-bound write instead of this call
            // clamping the number and telling nobody.
            if (bounds.MaxMeters is { } max)
                payload["maxDiameterMm"] = UnitConvert.MetersToMm(max);
            // With bounds given but no min or max set, the payload carries no size key at all.
            if (bounds.MinMeters is { } minC)
                payload["minDiameterMm"] = UnitConvert.MetersToMm(minC);
        }
        else
        {
            payload["diameterMm"] = UnitConvert.MetersToMm(absoluteDiameterMeters);
        }

        return JsonSerializer.Serialize(payload);
    }

    internal readonly record struct BoreVerdict(BatchItemResult Item, BatchItemMeasurement? Measurement);

    private readonly record struct ScopedRun(BatchItemResult Item, string Name, double? TargetMm, double? BeforeMm, SolidWorks.Interop.sldworks.IFeature? Feature);

    internal readonly record struct BoreMeasurement(double DiameterMm, double ToleranceMm);

    /// <summary>
    /// True when every measured bore already sits inside the requested limit.
    /// </summary>
    private static bool EveryBoreSatisfies(IReadOnlyList<double> boresMm, SizeBounds bounds)
    {
        // The same 0.15 mm slack as the face-diameter measurement, so a bore reading just outside
        // a limit still counts as within it.
        const double toleranceMm = 0.15;
        foreach (double bore in boresMm)
        {
            if (!bounds.AlreadySatisfied(UnitConvert.MmToMeters(bore), UnitConvert.MmToMeters(toleranceMm)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// A single bore and a list format the same way; with an empty list this yields an empty
    /// string, though callers only pass non-empty lists.
    /// </summary>
    private static string DescribeBores(IReadOnlyList<double> boresMm) => boresMm.Count == 1
        ? $"{boresMm[0]:0.###} mm"
        : string.Join(", ", boresMm.Select(b => $"{b:0.###} mm"));
}
