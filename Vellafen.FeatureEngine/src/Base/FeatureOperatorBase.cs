using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Base class for all feature operator operations.
///
/// Template method pattern:
///   Execute()
///     -> CheckPreconditions()      [derived: validate selection / state]
///     -> ValidateSpec()            [derived: spec-level checks]
///     -> PrepareSelection()        [derived: configure SelectionMgr]
///     -> ExecuteCore()             [derived: the actual COM calls]
///     -> VerifyResult()            [optional: post-execution checks]
/// </summary>
public abstract class FeatureOperatorBase<TSpec> : IFeatureOperation<TSpec>
{
    // ── Abstract steps ─────────────────────────────────────────────────────────────

    protected abstract PreconditionResult CheckPreconditions(IModelDoc2 doc, TSpec spec);

    protected abstract IOperationResult ExecuteCore(IModelDoc2 doc, TSpec spec);

    // ── Public Entry Point ─────────────────────────────────────────────────────────

    public IOperationResult Execute(IModelDoc2 doc, TSpec spec)
    {
        // Fail-closed protected-document gate. Refuses document-mutating feature edits
        // on a document whose path is a configured protected directory.
        var protectedRefusal = ProtectedPathGuard.RefusalForDocument(doc, ProtectedPathStance.FailClosed);
        // These gates run before preconditions and any baseline work, so a protected document is
        // never read for a baseline or touched.
        if (protectedRefusal is not null)
            return OperationResult.NeedsHumanAction(protectedRefusal,
                "Ask an organisation administrator to approve the change, or work on a document outside the protected paths.");

        // Component-scoped edits are additionally gated by the specific component file.
        var componentRefusal = ProtectedPathGuard.RefusalForComponent(doc, (spec as IComponentScopedSpec)?.ComponentPath);
        if (componentRefusal is not null)
            return OperationResult.NeedsHumanAction(componentRefusal,
                "Ask an organisation administrator to approve the change, or work on a document outside the protected paths.");

        // Check preconditions
        var check = CheckPreconditions(doc, spec);
        if (!check.IsMet)
            return OperationResult.PreconditionFailed(check.UserFacingMessage, check.Resolution);

        // Validate spec
        var specError = ValidateSpec(spec);
        if (specError is not null)
            return specError;

        // A stop the host left standing before we start is honoured before any mutation.
        var stopped = RunCancellation.RefusalIfStopped();
        // This return comes before any restore point can exist, so it bypasses FinishWithRestore.
        if (stopped is not null) return stopped;

        // Capture the rebuild-error baseline BEFORE any mutation, so that afterward we
        // can tell which error diagnostics were caused by this operation (vs. pre-existing
        // problems in the part or the mates).
        var deferring = RebuildDeferral.IsActive;

        // The document (or component document) that owns the target feature.
        var featureDoc = GeometryStateCapture.ResolveProbeDoc(doc, (spec as IComponentScopedSpec)?.ComponentPath);

        // In a deferred batch no baseline is taken; otherwise the preceding call's
        // error scan is reused when available.
        IReadOnlyList<RebuildDiagnostic> errorBaseline;
        DangledDependentBaseline dependencyBaseline;
        using (DispatchPhaseClock.Time("errorBaseline"))
        {
            // In a deferred batch the error baseline is empty. Every error read later would then
            // look new, but RebuildAndCheckErrors skips diagnostics entirely while deferral is
            // active.
            errorBaseline = deferring
                ? System.Array.Empty<RebuildDiagnostic>()
                : BatchBaselineMemo.ErrorScanFromPrecedingCall(doc)
                    ?? MarkedSelectionSnapshot.Around(doc, () => FeatureErrorScanner.Scan(doc).Diagnostics, NoteSelectionFault);
            dependencyBaseline = deferring
                ? DangledDependentBaseline.NotTakenIn(featureDoc)
                : MarkedSelectionSnapshot.Around(doc,
                    () => ScanDangledDependents(featureDoc, (spec as IFeatureTargetedSpec)?.TargetFeatureName),
                    NoteSelectionFault);
        }

        // These four are computed once, before the mutation. The geometry baseline and the later
        // comparison must agree on what is being measured.
        var expectedEffect = ExpectedEffectFor(spec);
        var valueExpectation = ExpectedValueOutcome(spec);
        var mergeIntent = DeclaresMergeIntent(spec);
        var spatialCheck = SpatialPostCheckEnabled() && DeclaresSpatialExpectation(spec);
        IModelDoc2? probeDoc = null;
        GeometryCounts? geometryBefore = null;
        FeatureSpatialSnapshot spatialBefore = default;

        // The geometry baseline is only taken when the operation declares something
        // its result can be measured against.
        if ((expectedEffect != GeometricEffect.None || valueExpectation is not null || mergeIntent || spatialCheck)
            && !deferring
            && GeometryStateCapture.IsSupportedContext(doc))
        {
            using (DispatchPhaseClock.Time("geometryBaseline"))
            {
                // The probe document stays null unless a baseline is taken. Its non-null value is
                // what later guarantees the probeDoc! in the geometry comparison.
                probeDoc = featureDoc;
                geometryBefore = BatchBaselineMemo.GeometryFromPrecedingCall(probeDoc)
                                 ?? GeometryStateCapture.Capture(probeDoc);
                if (spatialCheck)
                    spatialBefore = CaptureSpatialBaseline(probeDoc);
            }
        }

        // The memo is dropped before the first mutation. This keeps a later call from reusing a
        // baseline that describes the model as it was before this edit.
        BatchBaselineMemo.Invalidate();

        IOperationResult result;
        try
        {
            PrepareSelection(doc, spec);

            // A stop requested during the preparation read refuses before
            // the first creator or modifier call.
            var beforeMutation = RunCancellation.RefusalIfStopped();
            // A stop at this point still goes through FinishWithRestore, so anything
            // PrepareSelection registered is backed out.
            if (beforeMutation is not null) return FinishWithRestore(doc, beforeMutation);

            using (DispatchPhaseClock.Time("executeCore")) result = ExecuteCore(doc, spec);

            // A failed core call returns before the rebuild and error scan; the restore path
            // performs its own rebuild.
            if (!result.Success)
                return FinishWithRestore(doc, result);

            var verified = VerifyResult(doc, spec, result);
            if (!verified.Success)
            {
                return FinishWithRestore(doc, verified);
            }

            // Does the newly-created feature actually rebuild cleanly? A creator that
            // succeeded but produced a feature in an error state would otherwise return
            // success with corrupt geometry.
            using (DispatchPhaseClock.Time("rebuildAndErrors"))
                result = RebuildAndCheckErrors(doc, verified, errorBaseline, dependencyBaseline);

            // When the baseline capture succeeded and the result still stands, compare
            // the post-rebuild shape against the declared expectation.
            if (geometryBefore is { } before && result.Success)
            {
                using (DispatchPhaseClock.Time("geometryOutcome"))
                    result = CheckGeometryOutcome(probeDoc!, result, before, expectedEffect,
                        valueExpectation, mergeIntent,
                        spatialCheck
                            ? name => ResolveSpatialOutcome(doc, spec, name)
                            : null,
                        spatialBefore);
            }

            using (DispatchPhaseClock.Time("consumedSketches"))
                result = SketchStabilityCheck.WarnAboutConsumedSketches(featureDoc, result);
        }
        catch (Exception ex)
        {
            // An exception from any step, including verification or the rebuild check, becomes a
            // failed result. That result then goes through the restore below, just like an
            // explicit failure.
            result = OperationResult.FromException(ex, $"Unexpected COM exception: {ex.Message}");
        }

        return FinishWithRestore(doc, result);
    }

    // ── Edit rollback ──────────────────────────────────────────────────────────────

    private readonly List<EditRestorePoint> _restorePoints = new();
    private readonly List<string> _resolutionNotes = new();

    /// <summary>
    /// Registers an action that backs the edit out and proves it did; it returns false
    /// when the restore itself could not be verified.
    /// </summary>
    protected void RegisterRestorePoint(string description, Func<bool> restoreAndVerify)
        => _restorePoints.Add(new EditRestorePoint(description, restoreAndVerify));

    /// <summary>The edit completed and verified: nothing to give up to.</summary>
    protected void DiscardRestorePoints() => _restorePoints.Clear();

    // A note the operation found out while resolving its target. The operation carries
    // on; the note is attached as a warning to the result it finishes with.
    protected void NoteResolution(string note)
    {
        // Blank notes are dropped, so every warning added here carries text.
        if (!string.IsNullOrWhiteSpace(note)) _resolutionNotes.Add(note);
    }

    // A selection fault met while taking a baseline is reported as a warning.
    private void NoteSelectionFault(SelectionFault fault) => _resolutionNotes.Add(fault.ToString());

    private IOperationResult WithResolutionNotes(IOperationResult result)
    {
        if (_resolutionNotes.Count == 0) return result;
        var warnings = new List<string>(result.Warnings);
        warnings.AddRange(_resolutionNotes);
        _resolutionNotes.Clear();
        return OperationResult.From(result) with { Warnings = warnings };
    }

    /// <summary>
    /// An edit that did not complete must not remain in the model. Restores every registered
    /// prior state NEWEST-FIRST and proves each; rebuilds either way. Only edits this
    /// operation registered are backed out.
    /// </summary>
    private IOperationResult FinishWithRestore(IModelDoc2 doc, IOperationResult incoming)
    {
        // A failed result must not leave a baseline behind for the next call to reuse.
        if (!incoming.Success) BatchBaselineMemo.Invalidate();

        // The resolution notes are attached before the early return, so a successful result
        // carries them too. Attaching them also clears them, so each note reaches exactly one
        // result.
        var result = WithResolutionNotes(incoming);
        // A successful result drops its restore points, and nothing is rolled back. When no
        // restore point was registered, a failure is returned with its notes and without a
        // rollback receipt.
        if (result.Success) _restorePoints.Clear();
        if (result.Success || _restorePoints.Count == 0) return result;

        var restored = new List<string>();
        var failed = new List<string>();
        // Restore points are walked newest-first, so a later edit is backed out before the earlier
        // edit it was layered on. A restore that throws counts as failed and does not stop the
        // rest of the loop.
        for (var i = _restorePoints.Count - 1; i >= 0; i--)
        {
            var point = _restorePoints[i];
            bool ok;
            try { ok = point.RestoreAndVerify(); } catch { ok = false; }
            (ok ? restored : failed).Add(point.Description);
        }
        // The list is cleared whatever the outcome, so a later call on this instance never replays
        // these restores.
        _restorePoints.Clear();
        // The rebuild runs even when every restore failed, so the model is regenerated from
        // whatever state it ended in.
        RebuildDeferral.Rebuild(doc);

        string summary;
        if (failed.Count == 0)
            summary = string.Concat(
                "The model was restored to its prior state and verified (",
                string.Join("; ", restored), ").");
        else if (restored.Count == 0)
            summary = string.Concat(
                "ROLLBACK FAILED: the prior value could not be restored or verified (",
                string.Join("; ", failed),
                ") — the model may still hold the failed change. "
                + "Inspect the value (get_feature_dimensions / get_feature_details) before continuing.");
        else
            summary = string.Concat(
                "Partially restored: ", string.Join("; ", restored), ". ",
                "ROLLBACK FAILED for: ", string.Join("; ", failed),
                " — verify those values before continuing.");

        // The error type becomes ROLLBACK_FAILED as soon as any single restore failed. For
        // example, two restored and one failed gives a partial summary, a Mismatch receipt and
        // ROLLBACK_FAILED.
        return (OperationResult.From(result) with
        {
            Success = false,
            ErrorType = failed.Count == 0 ? result.ErrorType : "ROLLBACK_FAILED",
            UserFacingMessage = string.IsNullOrEmpty(result.UserFacingMessage)
                ? summary
                : $"{result.UserFacingMessage} {summary}",
        })
        .WithDetail("restore", new Dictionary<string, object?>
        {
            ["restoredAndVerified"] = restored,
            ["restoreFailed"] = failed,
        })
        .WithRollbackReceipt(new RollbackReceipt
        {
            Attempted = true,
            State = failed.Count == 0 ? VerificationState.VerifiedChanged : VerificationState.VerificationFailed,
            Summary = summary,
            Restored = restored,
            Remaining = failed,
        });
    }

    // ── Overridable hooks ──────────────────────────────────────────────────────────

    protected virtual IOperationResult? ValidateSpec(TSpec spec) => null;

    protected virtual void PrepareSelection(IModelDoc2 doc, TSpec spec) { }

    protected virtual IOperationResult VerifyResult(IModelDoc2 doc, TSpec spec, IOperationResult coreResult)
        => coreResult;

    // ── Rebuild diagnostics ────────────────────────────────────────────────────────

    /// <summary>
    /// The geometric effect this operation is expected to produce. Defaults to
    /// <see cref="GeometricEffect.None"/> ("nothing expected").
    /// </summary>
    protected virtual GeometricEffect ExpectedEffect => GeometricEffect.None;

    /// <summary>
    /// Expected effect when it depends on the per-call <paramref name="spec"/>.
    /// Defaults to <see cref="ExpectedEffect"/>.
    /// </summary>
    protected virtual GeometricEffect ExpectedEffectFor(TSpec spec) => ExpectedEffect;

    /// <summary>
    /// The expected value, when the outcome is declared as a value rather than a shape.
    /// Null (the default) declares shape-based evidence only.
    /// </summary>
    protected virtual GeometryValueExpectation? ExpectedValueOutcome(TSpec spec) => null;

    /// <summary>
    /// Whether the edit was scoped to a spatial selection whose claims are re-read
    /// against the post-edit surfaces.
    /// </summary>
    protected virtual bool DeclaresSpatialExpectation(TSpec spec) => false;

    /// <summary>
    /// Whether a success on this operation names a feature whose dependents can be walked.
    /// </summary>
    protected virtual bool ResultNamesAWalkableFeature => true;

    /// <summary>
    /// The spatial expectation for the named feature, read after the rebuild. Null (the
    /// default) opts out.
    /// </summary>
    protected virtual SpatialExpectation? ResolveSpatialOutcome(IModelDoc2 doc, TSpec spec, string featureName) => null;

    /// <summary>
    /// The spatial post-check, gated by an environment switch that is on by default.
    /// </summary>
    private static bool SpatialPostCheckEnabled()
        => FeatureEngineEnvKeys.IsEnabled("VELLAFEN_SPATIAL_POSTCHECK", true);

    /// <summary>
    /// Whether this run declared its edited bodies as meant to merge into one piece.
    /// </summary>
    protected virtual bool DeclaresMergeIntent(TSpec spec) => false;

    /// <summary>
    /// Rebuild the part, then check for features in an error state:
    ///
    /// 1. The feature the operation created or edited is in an error state → <b>fail</b>.
    /// 2. The edited feature rebuilt with a warning → the result stands, with a warning.
    /// 3. Other features went into a NEW error state → reported as collateral breakage.
    ///
    /// Features that were ALREADY in an error state before the operation are reported as
    /// pre-existing and NOT treated as failures.
    /// </summary>
    protected virtual IOperationResult RebuildAndCheckErrors(
        IModelDoc2 doc,
        IOperationResult current,
        IReadOnlyList<RebuildDiagnostic> errorBaseline,
        DangledDependentBaseline dependencyBaseline)
    {
        // Batch rebuild deferral: regenerate now and skip every diagnostic read below.
        if (RebuildDeferral.IsActive)
        {
            // Only the rebuild runs here. Diagnostics and the dependency walk are left out for the
            // deferred batch.
            RebuildDeferral.Rebuild(doc);
            return current;
        }

        try
        {
            doc.EditRebuild3();
        }
        catch (Exception ex)
        {
            return OperationResult.FromException(ex, $"Rebuild failed: {ex.Message}");
        }

        var scan = FeatureErrorScanner.Scan(doc);

        // The post-edit scan is published so the next call in a batch can reuse it as its
        // baseline. A failed result invalidates the memo again in FinishWithRestore.
        BatchBaselineMemo.PublishErrorScan(doc, scan.Diagnostics);

        // An edit must not leave a dependent sketch relation dangling. Re-walked on the
        // post-edit model and diffed against the baseline.
        var dependencyScan = ResultNamesAWalkableFeature
            ? ScanDependencySafety(current, dependencyBaseline)
            : DependencyScanResult.NotApplicable;

        // The result is returned untouched only when everything is known to be clean. An
        // incomplete error scan, an unscanned dependency walk, a truncated walk or an unreadable
        // dependent all fall through, so the caller gets a warning instead of a silent pass.
        if (scan.Count == 0 && scan.Complete && dependencyScan.Scanned && !dependencyScan.HasCollateral
            && dependencyScan.TruncationNote is null && dependencyScan.UnreadableNote is null)
            return current;

        var outcome = RebuildOutcomeEvaluator.Evaluate(errorBaseline, scan.Diagnostics, current.FeatureName);

        var warnings = new List<string>(current.Warnings);

        // The caller cannot tell "nothing is broken" from "we could not look" unless
        // this is said.
        if (scan.IncompletenessNote is { } incomplete)
            warnings.Add(incomplete);

        if (dependencyScan.TruncationNote is { } truncated) warnings.Add(truncated);
        if (dependencyScan.UnreadableNote is { } unreadable) warnings.Add(unreadable);
        if (dependencyScan.NotScannedBecause is { } unableToScan) warnings.Add(unableToScan);

        if (outcome.AssemblyIssues.Count > 0)
        {
            warnings.Add(
                $"{outcome.AssemblyIssues.Count} assembly mate/reference conflict(s) detected after the geometry change. " +
                $"The feature itself is valid; resolve mate conflicts separately if needed.");
            foreach (var d in outcome.AssemblyIssues)
                warnings.Add(d.Message);
        }

        if (outcome.PreExistingPartErrors.Count > 0)
        {
            warnings.Add(
                $"{outcome.PreExistingPartErrors.Count} feature error(s) were already present before this operation " +
                $"(not caused by it).");
            foreach (var d in outcome.PreExistingPartErrors)
                warnings.Add(d.Message);
        }

        if (outcome.NewOtherPartErrors.Count > 0)
        {
            warnings.Add(
                $"{outcome.NewOtherPartErrors.Count} feature(s) went into an error/warning state after this operation. " +
                $"Inspect the feature tree — a downstream feature may depend on what changed.");
            foreach (var d in outcome.NewOtherPartErrors)
                warnings.Add(d.Message);
        }

        // A feature rebuilt with its own warning. The operation still succeeds, but the
        // caller is told.
        if (outcome.OwnFeatureWarnings.Count > 0)
        {
            warnings.Add(
                "This feature rebuilt with a warning and is carrying it now. It is not broken, " +
                "but it is not clean either, and it will still be flagged every time the part " +
                "rebuilds. Repair it before building anything on top of it.");
            foreach (var d in outcome.OwnFeatureWarnings)
                warnings.Add(d.Message);
        }

        // The feature the operation created/targeted is in an error state.
        if (outcome.ShouldFail)
        {
            var names = string.Join("; ", outcome.CreatedFeatureErrors
                .Select(d => $"'{d.FeatureName}' [{d.TypeName}] error code {d.ErrorCode}"));

            return OperationResult.From(current) with
            {
                Success = false,
                ErrorType = "FEATURE_REBUILD_ERROR",
                UserFacingMessage = $"The operation created/edited the feature but it is in an error state after " +
                                    $"rebuild ({names}). The resulting geometry is invalid.",
                Resolution = "Review the inputs that define this feature (e.g. depth, selected edges/faces, " +
                             "references, or dimension values) and retry with corrected values; call " +
                             "get_feature_details for specifics.",
                Warnings = warnings,
                Errors = outcome.CreatedFeatureErrors.Select(d => d.Message).ToList(),
                Details = MergeVerificationDetail(current, outcome),
            };
        }

        var collateralSummary = BuildCollateralSummary(outcome, dependencyScan);
        if (collateralSummary is not null)
            warnings.Add(collateralSummary);

        return OperationResult.From(current) with
        {
            Warnings = warnings,
            Details = MergeVerificationDetail(current, outcome),
            // A receipt never asserts downstream integrity once collateral breakage is known.
            MutationReceipt = DowngradeOnCollateral(current.MutationReceipt, collateralSummary),
            CollateralSummary = collateralSummary,
        };
    }

    /// <summary>
    /// Whether the dependent reference check runs (on by default).
    /// </summary>
    internal static bool RefCheckEnabled()
        => FeatureEngineEnvKeys.IsEnabled("VELLAFEN_EDIT_REFCHECK", true);

    /// <summary>
    /// Whether dependent repair is switched on (off by default).
    /// </summary>
    private static bool DependentRepairEnabled()
        => FeatureEngineEnvKeys.IsEnabled("VELLAFEN_EDIT_DEPENDENT_REPAIR", false);

    /// <summary>
    /// Downgrades a mutation receipt when collateral breakage was found.
    /// </summary>
    internal static MutationReceipt? DowngradeOnCollateral(MutationReceipt? receipt, string? collateralSummary)
    {
        // A receipt is only downgraded when a collateral summary exists. With no receipt, there is
        // nothing to downgrade.
        if (collateralSummary is null || receipt is null)
            return receipt;

        return CollateralBreakageReceipt.Downgrade(receipt, collateralSummary);
    }

    /// <summary>
    /// Records which dependent sketches of the targeted feature already had dangling or
    /// broken references BEFORE the edit, so the post-edit scan does not blame this
    /// operation for them.
    /// </summary>
    private static DangledDependentBaseline ScanDangledDependents(IModelDoc2 featureDoc, string? featureName)
    {
        // With no target feature name, no baseline is taken. Any dangling found later is then
        // reported with a note that it may already have been there.
        if (string.IsNullOrWhiteSpace(featureName))
            return DangledDependentBaseline.NotTakenIn(featureDoc);

        if (!RefCheckEnabled() && !DependentRepairEnabled())
            return DangledDependentBaseline.NotTakenIn(featureDoc);

        try
        {
            var anchor = DependencyWalkRoots.Resolve(featureDoc, featureName!);
            if (!anchor.Resolved)
                return DangledDependentBaseline.NotTakenIn(featureDoc);

            var roots = anchor.Walk(featureDoc);

            var dangled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dependent in DependencyWalkRoots.DistinctSketches(roots))
            {
                var scan = SketchReferenceIntegrity.ScanFeatureByName(featureDoc, dependent.Name);
                if (scan.HasDangledOrBrokenReference)
                    dangled.Add(dependent.Name);
            }

            // Names are compared case-insensitively, matching the lookup in ScanDependencySafety.
            return new DangledDependentBaseline(featureDoc, Established: true, Dangled: dangled);
        }
        catch
        {
            // Fail open: the baseline is reported as not taken.
            return DangledDependentBaseline.NotTakenIn(featureDoc);
        }
    }

    /// <summary>
    /// Walks the dependent sketches of the feature the result names and reports those whose
    /// references dangle now but did not before the edit.
    /// </summary>
    private static DependencyScanResult ScanDependencySafety(
        IOperationResult current,
        DangledDependentBaseline dependencyBaseline)
    {
        var featureDoc = dependencyBaseline.FeatureDoc;

        // Disabled means the walk did not run — say so rather than reporting a clean result.
        if (!RefCheckEnabled() && !DependentRepairEnabled())
        {
            return DependencyScanResult.NotScanned(
                "The dependent reference check is switched off for this session, so whether "
                + "this edit dangled anything downstream was NOT determined. This is not a "
                + "clean result.");
        }

        try
        {
            // A null FeatureName is passed through here. When it cannot be resolved, the branch
            // below tells an empty name apart from an unknown one.
            var anchor = DependencyWalkRoots.Resolve(featureDoc, current.FeatureName!);
            if (!anchor.Resolved)
            {
                return DependencyScanResult.NotScanned(string.IsNullOrWhiteSpace(current.FeatureName)
                    ? "this operation named no feature, so no dependent walk was possible. "
                      + "Whether anything downstream dangled is UNKNOWN, not clean."
                    : $"'{current.FeatureName}' names neither a feature in the tree, a dimension owned "
                      + "by one, nor an equation this document declares, so its dependents could not "
                      + "be walked. Whether anything downstream dangled is UNKNOWN, not clean.");
            }

            var walks = anchor.Walk(featureDoc);
            var roots = DependencyWalkRoots.DistinctSketches(walks);
            if (roots.Count == 0)
            {
                // No dependent sketches means the walk ran and found nothing to break. That counts
                // as a clean, scanned result.
                return new DependencyScanResult(true, false, null);
            }

            var collateral = new List<string>();
            var unreadable = new List<string>();
            foreach (var root in roots)
            {
                // Only dependents that dangle NOW but did not before are this edit's
                // collateral damage.
                if (dependencyBaseline.Dangled.Contains(root.Name))
                    continue;

                var refScan = SketchReferenceIntegrity.ScanFeatureByName(featureDoc, root.Name);
                // A sketch whose scan failed is listed as unreadable, not as clean or broken. It
                // then surfaces through its own note.
                if (refScan.ScanFailed)
                    unreadable.Add(root.Name);
                else if (refScan.HasDangledOrBrokenReference)
                    collateral.Add(root.Name);
            }

            var truncated = walks.Select(DependentResolver.DescribeTruncatedDependentScan)
                             .FirstOrDefault(note => note is not null);

            var unreadableNote = DependentResolver.DescribeUnreadableDependents(unreadable);

            if (collateral.Count == 0)
                return new DependencyScanResult(true, false, null, truncated, unreadableNote);

            var summary = DependentResolver.DescribeReanchorNeed(collateral)
                          ?? $"{collateral.Count} dependent sketch relation(s) dangled after this edit.";

            // Without an established baseline, every dangling sketch counts as collateral. The
            // summary says so, so the caller does not read it as proven damage.
            if (!dependencyBaseline.Established)
                summary += " No pre-edit reference baseline was captured for this operation, so one or more of them may already have been dangling before it.";

            return new DependencyScanResult(true, true, summary, truncated, unreadableNote);
        }
        catch (Exception ex)
        {
            // Fail closed: an exception while scanning dependents must not be
            // reported as "scanned, none broken".
            return DependencyScanResult.NotScanned(
                $"the dependent walk failed ({ex.GetType().Name}: {ex.Message}), so whether this "
                + "edit dangled anything downstream is UNKNOWN, not clean.");
        }
    }

    /// <summary>
    /// Scanned is false only when NotScannedBecause is set. Notes carried while Scanned is true
    /// still keep the early clean return in RebuildAndCheckErrors from firing.
    /// </summary>
    internal readonly record struct DependencyScanResult(
        bool Scanned,
        bool HasCollateral,
        string? Summary,
        string? TruncationNote = null,
        string? UnreadableNote = null,
        string? NotScannedBecause = null)
    {
        /// <summary>
        /// The walk did not run; <paramref name="because"/> says why.
        /// </summary>
        internal static DependencyScanResult NotScanned(string because)
            => new(false, false, null, null, null, because);

        /// <summary>
        /// Nothing to scan: the operation does not name a walkable feature.
        /// </summary>
        internal static DependencyScanResult NotApplicable
            => new(Scanned: true, HasCollateral: false, Summary: null);
    }

    /// <summary>
    /// The dependent sketches that dangled BEFORE this operation ran. Established is false
    /// when no baseline was taken.
    /// </summary>
    protected readonly record struct DangledDependentBaseline(
        IModelDoc2 FeatureDoc,
        bool Established,
        HashSet<string> Dangled)
    {
        public static DangledDependentBaseline NotTakenIn(IModelDoc2 featureDoc) => new(
            featureDoc,
            false,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    internal static string? BuildCollateralSummary(
        RebuildOutcome outcome,
        DependencyScanResult dependencyScan)
    {
        var parts = new List<string>();

        if (outcome.CollateralBreakage)
        {
            parts.Add(
                $"{outcome.NewOtherPartErrors.Count} other feature(s) went into a NEW error state after this edit " +
                $"({string.Join("; ", outcome.NewOtherPartErrors.Select(d => d.FeatureName))})");
        }

        if (dependencyScan.HasCollateral && !string.IsNullOrWhiteSpace(dependencyScan.Summary))
            parts.Add(dependencyScan.Summary!);

        // Null means no collateral was found. DowngradeOnCollateral relies on that null to leave
        // the receipt as it is.
        return parts.Count == 0
            ? null
            : $"Collateral breakage after this edit — {string.Join(" ", parts)}.";
    }

    /// <summary>
    /// Adds the rebuild-error comparison to the result details.
    /// </summary>
    private static Dictionary<string, object?> MergeVerificationDetail(IOperationResult current, RebuildOutcome outcome)
    {
        // The details are copied into a new dictionary, so the incoming result's details are never
        // mutated in place.
        var details = (current as OperationResult)?.Details is { } d
            ? new Dictionary<string, object?>(d)
            : new Dictionary<string, object?>();

        details["verification"] = new Dictionary<string, object?>
        {
            ["createdFeatureErrors"] = outcome.CreatedFeatureErrors.Count,
            ["newOtherFeatureErrors"] = outcome.NewOtherPartErrors.Count,
            ["preExistingErrors"] = outcome.PreExistingPartErrors.Count,
            ["assemblyConflicts"] = outcome.AssemblyIssues.Count,
        };

        return details;
    }

    // ── Geometry outcome ───────────────────────────────────────────────────────────

    /// <summary>
    /// Measures the post-rebuild geometry, compares it with the pre-edit baseline and the
    /// declared expectation, and adds placement, fragmentation and unread-probe notes.
    /// When the geometry cannot be captured, the result is returned unchanged.
    /// </summary>
    private static IOperationResult CheckGeometryOutcome(
        IModelDoc2 probeDoc,
        IOperationResult current,
        GeometryCounts before,
        GeometricEffect expectedEffect,
        GeometryValueExpectation? valueExpectation,
        bool declaresMergeIntent,
        Func<string, SpatialExpectation?>? resolveSpatialExpectation,
        FeatureSpatialSnapshot spatialBefore)
    {
        GeometryCounts after;
        try
        {
            after = GeometryStateCapture.Capture(probeDoc);
            // Separation is measured only when a part that already had bodies gains more. A first
            // body appearing from zero bodies is not measured.
            if (before.CountsKnown && after.CountsKnown && before.Bodies > 0 && after.Bodies > before.Bodies)
            {
                after = after with
                {
                    NewBodySeparation = GeometryStateCapture.MeasureNewBodySeparation(probeDoc, before),
                };
            }

            BatchBaselineMemo.PublishGeometry(probeDoc, after);
        }
        catch
        {
            // If the capture fails, the result is returned unchanged, without a geometry verdict
            // or memo publish. The prior Invalidate keeps any stale baseline from being reused.
            return current;
        }

        var spatialExpectation = resolveSpatialExpectation is not null
            ? resolveSpatialExpectation(current.FeatureName!)
            : null;
        var spatialAfter = spatialExpectation is null
            ? default
            : CaptureSpatialIndex(probeDoc);

        var verdict = ComposeVerdict(
            expectedEffect,
            before,
            after,
            valueExpectation,
            declaresMergeIntent,
            new SpatialOutcomeProbe(spatialExpectation, spatialBefore, spatialAfter, current.FeatureName),
            SolidWorksBodyContactProbe.For(probeDoc, after.BodyExtents ?? Array.Empty<BodyExtent>()));
        verdict = ConfirmHardInconsistencyAfterRebuild(probeDoc, current, verdict, expectedEffect, before,
            valueExpectation, declaresMergeIntent, spatialExpectation, spatialBefore);

        var result = ApplyGeometryVerdict(current, verdict);

        // New bodies placed more than 0.5 from the pre-edit body extents are flagged. The 0.5 is
        // passed to BodyPlacementScan, and its unit comes from there.
        var placement = BodyPlacementScan.NewFaults(before.BodyExtents, after.BodyExtents, 0.5);
        if (placement is not null && placement.Any)
            result = OperationResult.From(result).WithDetail("bodyPlacement", placement, placement.Summary);

        var fragmentation = ModelFragmentationScan.NewFragmentation(before, after,
            SolidWorksBodyContactProbe.For(probeDoc, after.BodyExtents ?? Array.Empty<BodyExtent>()));
        if (fragmentation is { } fragment)
        {
            result = OperationResult.From(result) with
            {
                Warnings = result.Warnings.Concat(new[] { fragment.Summary }).ToList(),
            };
        }

        var unreadNotes = ComReadFault.NotesOf(after.Unread);
        if (unreadNotes is not null && unreadNotes.Count > 0)
        {
            result = OperationResult.From(result) with
            {
                Warnings = result.Warnings
                    .Concat(new[] { FeatureEngineErrors.ReadsFailed("The geometry probe", unreadNotes) })
                    .ToList(),
            };
        }

        return result;
    }

    /// <summary>
    /// A hard inconsistency is re-checked after one more rebuild before it is acted on;
    /// any failure of that re-check keeps the original verdict.
    /// </summary>
    private static GeometryVerdict ConfirmHardInconsistencyAfterRebuild(
        IModelDoc2 probeDoc,
        IOperationResult current,
        GeometryVerdict verdict,
        GeometricEffect expectedEffect,
        GeometryCounts before,
        GeometryValueExpectation? valueExpectation,
        bool declaresMergeIntent,
        SpatialExpectation? spatialExpectation,
        FeatureSpatialSnapshot spatialBefore)
    {
        if (verdict.Consistency != GeometryConsistency.HardInconsistency)
            return verdict;

        // The extra rebuild changes the model state that any memoized baseline described, so the
        // memo is dropped first.
        BatchBaselineMemo.Invalidate();
        try
        {
            probeDoc.EditRebuild3();
            var after = GeometryStateCapture.Capture(probeDoc);
            var spatialAfter = spatialExpectation is null
                ? default
                : CaptureSpatialIndex(probeDoc);

            // The re-check compares against the original pre-edit baseline. Only a verdict that is
            // still hard after this rebuild is acted on.
            return ComposeVerdict(
                expectedEffect,
                before,
                after,
                valueExpectation,
                declaresMergeIntent,
                new SpatialOutcomeProbe(spatialExpectation, spatialBefore, spatialAfter, current.FeatureName),
                SolidWorksBodyContactProbe.For(probeDoc, after.BodyExtents ?? Array.Empty<BodyExtent>()));
        }
        catch
        {
            return verdict;
        }
    }

    /// <summary>
    /// Captures the face index that spatial comparison will use. Anything but a part, or
    /// a failed capture, yields an unmeasured snapshot.
    /// </summary>
    private static FeatureSpatialSnapshot CaptureSpatialIndex(IModelDoc2 doc, out BodyTopologySnapshot? raw)
    {
        raw = null;
        try
        {
            // Only parts are indexed. For any other document the snapshot stays default, meaning
            // unmeasured.
            if (!GeometryStateCapture.IsPartContext(doc))
                return default;

            var snapshot = BodyTopologyHelper.Capture(doc);
            raw = snapshot;
            return new FeatureSpatialSnapshot(FeatureSpatialIndex.Aggregate(snapshot.Faces), snapshot.Truncated);
        }
        catch
        {
            return default;
        }
    }

    private static FeatureSpatialSnapshot CaptureSpatialIndex(IModelDoc2 doc)
        => CaptureSpatialIndex(doc, out _);

    private FeatureSpatialSnapshot CaptureSpatialBaseline(IModelDoc2 doc)
    {
        var snapshot = CaptureSpatialIndex(doc, out var topology);
        // The document is kept only alongside a captured topology, so a failed capture never pairs
        // a null topology with a document.
        _preMutationTopology = topology;
        _preMutationTopologyDoc = topology is null ? null : doc;
        return snapshot;
    }

    private BodyTopologySnapshot? _preMutationTopology;
    private IModelDoc2? _preMutationTopologyDoc;

    /// <summary>
    /// Returns the pre-mutation topology captured with the spatial baseline (once, and only
    /// for the same document); otherwise captures it now.
    /// </summary>
    protected BodyTopologySnapshot CapturePreMutationTopology(IModelDoc2 doc)
    {
        var reusable = _preMutationTopology;
        // The cached topology is reused once and only when the same document is positively
        // confirmed. Clearing it afterwards stops a second caller from getting a snapshot taken
        // before the edit that has since become stale.
        if (reusable is not null &&
            RunDocumentBinding.AreSameDocument(_preMutationTopologyDoc, doc) == true)
        {
            _preMutationTopology = null;
            _preMutationTopologyDoc = null;
            return reusable;
        }

        return BodyTopologyHelper.Capture(doc);
    }

    // ── Result assembly ────────────────────────────────────────────────────────────

    /// <summary>
    /// Combines the effect, value, merge/contact and spatial evaluations; a later verdict
    /// replaces the current one only when it is strictly worse. The spatial reading is
    /// always carried on the verdict in force.
    /// </summary>
    internal static GeometryVerdict ComposeVerdict(
        GeometricEffect expectedEffect,
        GeometryCounts before,
        GeometryCounts after,
        GeometryValueExpectation? valueExpectation,
        bool declaresMergeIntent,
        SpatialOutcomeProbe spatialProbe = default,
        IBodyContactProbe? contactProbe = null)
    {
        var delta = GeometryDelta.Between(before, after);
        var verdict = GeometryOutcomeEvaluator.Evaluate(expectedEffect, delta);
        if (valueExpectation is not null)
        {
            var value = GeometryOutcomeEvaluator.EvaluateValue(valueExpectation, before, after);
            // Consistency values are compared with >, so a later evaluation wins only when it
            // ranks strictly worse; a tie keeps the earlier verdict. The value and spatial
            // verdicts are re-stamped with the declared effect so the details report what was
            // asked for.
            if (value.Consistency > verdict.Consistency)
                verdict = value with { ExpectedEffect = expectedEffect };
        }
        // Merge intent and separate-body contact exclude each other: bodies declared to merge are
        // not also judged for touching.
        if (declaresMergeIntent)
        {
            var merge = GeometryOutcomeEvaluator.EvaluateMergeIntent(expectedEffect, before, after);
            if (merge.Consistency > verdict.Consistency) verdict = merge;
        }
        else
        {
            var contact = GeometryOutcomeEvaluator.EvaluateSeparateBodyContact(
                expectedEffect,
                before,
                after,
                contactProbe);
            if (contact.Consistency > verdict.Consistency) verdict = contact;
        }
        if (spatialProbe.Expectation is not null)
        {
            var spatial = GeometryOutcomeEvaluator.EvaluateSpatial(
                spatialProbe.Expectation,
                spatialProbe.Before,
                spatialProbe.After,
                spatialProbe.FeatureName,
                delta);
            if (spatial.Consistency > verdict.Consistency)
                verdict = spatial with { ExpectedEffect = expectedEffect };
            else
                verdict = verdict with { Spatial = spatial.Spatial };
        }
        return verdict;
    }

    private static IOperationResult ApplyGeometryVerdict(IOperationResult current, GeometryVerdict verdict)
    {
        var details = MergeGeometryDetail(current, verdict);

        // A hard inconsistency turns a reported success into a failure. That failure reaches
        // FinishWithRestore, which backs the edit out.
        if (verdict.IsHardInconsistency)
        {
            return OperationResult.From(current) with
            {
                Success = false,
                ErrorType = "SILENT_FAILURE",
                UserFacingMessage = $"The operation reported success but the resulting geometry did not match its " +
                                    $"intended effect ({verdict.Message})." +
                                    (verdict.Resolution is null ? " The feature may not have produced any real geometry change." : ""),
                Resolution = verdict.Resolution
                             ?? "Verify the inputs actually affect the model (profile intersects the body, selected "
                             + "edges/faces exist, dimensions are non-degenerate), then retry. Call get_mass_properties "
                             + "or list_features to inspect the current state.",
                Errors = new[] { verdict.Message },
                Details = details,
            };
        }

        var warnings = current.Warnings;
        // A soft inconsistency only adds an advisory and leaves Success as it is.
        if (verdict.IsSoftInconsistency)
        {
            warnings = new List<string>(current.Warnings)
            {
                $"Geometry-outcome advisory: {verdict.Message}",
            };
        }

        return OperationResult.From(current) with
        {
            Warnings = warnings,
            Details = details,
        };
    }

    /// <summary>
    /// Adds the geometry comparison to the verification entry of the result details.
    /// </summary>
    private static Dictionary<string, object?> MergeGeometryDetail(IOperationResult current, GeometryVerdict verdict)
    {
        var merged = (current as OperationResult)?.Details is { } d
            ? new Dictionary<string, object?>(d)
            : new Dictionary<string, object?>();

        // The existing verification entry is copied and extended rather than replaced, so the
        // rebuild-error counts written earlier survive next to the geometry entry.
        var existing = merged.TryGetValue("verification", out var v) && v is Dictionary<string, object?> vd
            ? new Dictionary<string, object?>(vd)
            : new Dictionary<string, object?>();

        var delta = verdict.Delta;
        existing["expectedEffect"] = verdict.ExpectedEffect.ToString();
        existing["geometryConsistency"] = verdict.Consistency.ToString();
        existing["geometry"] = new Dictionary<string, object?>
        {
            ["bodyDelta"] = delta.BodyDelta,
            ["bodiesBefore"] = delta.BodiesBefore,
            ["bodiesAfter"] = delta.BodiesAfter,
            ["faceDelta"] = delta.FaceDelta,
            ["edgeDelta"] = delta.EdgeDelta,
            ["volumeDeltaM3"] = delta.VolumeDeltaM3,
            ["volumeAfterM3"] = delta.VolumeAfterM3,
            ["countsMeasured"] = delta.CountsKnown,
            ["hadChange"] = delta.HadChange,
            ["spatialCheck"] = ExecutorGeometryEvidence.SpatialCheckToken(verdict.Spatial),
        };

        merged["verification"] = existing;
        return merged;
    }

    private sealed record EditRestorePoint(string Description, Func<bool> RestoreAndVerify);
}
