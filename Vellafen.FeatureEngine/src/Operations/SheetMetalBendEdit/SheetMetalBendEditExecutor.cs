/*
 * Changes the bend radii of an existing SolidWorks sheet-metal part, either to one absolute value
 * or relative to each bend's current radius, and returns a per-bend batch result. Execute resolves
 * a single edit scope and scans its sheet-metal features. BuildWritePlan sorts those features into
 * bends to write, inheriting bends to count, and features with no editable radius. RunPlan applies
 * each planned write through ApplyBend and rebuilds once. A write is credited only if its feature
 * shows no new blocking rebuild error and its radius reads back within tolerance; a write that
 * broke the rebuild is rolled back to the radius read before it.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

public sealed class SheetMetalBendEditExecutor
{
    /// <summary>
    /// One planned write. FlipToOverride is set only for an inheriting bend that a name filter
    /// selected, and it makes ApplyBend clear that bend's default-radius flag first. RunPlan uses
    /// Role afterwards to tell whether the base default was written.
    /// </summary>
    internal sealed record WriteItem(
        string                 Name,
        IFeature               Feat,
        SheetMetalBendRole     Role,
        bool                  FlipToOverride);

    // A radius read back within a micron of its target counts as kept: the
    // getter and setter round-trip through unit conversion and never agree
    // bit-for-bit.
    private const double ReadBackToleranceMeters = 1e-6;

    /// <summary>
    /// Returns before any write when no scope resolves, the document has no sheet-metal feature, or
    /// the plan is empty. With allComponents false, only the first resolved scope is used.
    /// </summary>
    public BatchOperationResult Execute(
        IModelDoc2 doc, SheetMetalBendEditSpec spec)
    {
        // Held by a using declaration, so the deferral is disposed on every return path, including
        // the early ones below.
        using var _ = RebuildDeferral.Begin();

        var resolved = AssemblyEditScopeResolver.Resolve(
            doc, spec.ComponentPath, allComponents: false, toolName: "edit_sheet_metal_bends");
        if (resolved.Failed)
            return BatchOperationResult.NoTargetsFound(
                resolved.Failure.UserFacingMessage
                ?? "Could not resolve an edit scope.");

        var scope     = resolved.Scopes[0];
        var targetDoc = scope.TargetDocument;
        // Component may be null; ApplyBend and the rollback helper both take it as IComponent2?.
        var component = scope.Component;

        var features = SheetMetalFeatureScan.Collect(targetDoc);
        if (features.Count == 0)
            return BatchOperationResult.PreconditionFailed(
                "edit_sheet_metal_bends needs an EXISTING sheet-metal part: this document "
                + "has no sheet-metal feature at all (no base Sheet-Metal, flange, bend, "
                + "hem or jog), so there is no bend to edit. VELLAFEN cannot create one — "
                + "sheet-metal CREATION is not built here.",
                "Do not retry and do not substitute a plain solid modelled at material "
                + "thickness — it has no bend radius and no flat pattern. Confirm with "
                + "list_features, then tell the user the part must be made sheet metal in "
                + "SolidWorks (Insert > Sheet Metal > Base Flange/Tab) before bends can be "
                + "edited.");

        var plan = BuildWritePlan(features, spec);

        // An empty plan is explained in a fixed order: a filter that matched nothing, then matched
        // features without an editable radius, then the fallback message.
        if (plan.Items.Count == 0)
        {
            if (plan.FilterMatchedNothing)
                return BatchOperationResult.NoTargetsFound(
                    $"No sheet-metal bend feature matched nameFilter '{spec.NameFilter}'. "
                    + "Omit nameFilter to change every bend, or call list_features to see "
                    + "the bend/flange names.");

            if (plan.WithoutBendRadius.Count > 0)
                return BatchOperationResult.NoTargetsFound(
                    WithoutBendRadiusNote(plan.WithoutBendRadius).TrimStart());

            return BatchOperationResult.NoTargetsFound(
                "Every bend inherits the part default radius, but the base Sheet-Metal feature "
                + "that holds that default could not be located. Pass a nameFilter naming "
                + "specific bend/flange features to override them individually.");
        }

        return RunPlan(doc, targetDoc, component, spec, plan);
    }

    /// <summary>
    /// Decides what each bend needs. Default inheritance is read per candidate
    /// from its definition; features that expose no definition (hems, lofted
    /// bends) are collected as carrying no editable radius.
    /// </summary>
    private static WritePlan BuildWritePlan(
        IReadOnlyList<SheetMetalFeature> features, SheetMetalBendEditSpec spec)
    {
        // A null filter means every bend. In that mode an inheriting bend is only counted, because
        // it changes when the base default is written. A named inheriting bend instead gets its
        // own write.
        bool filterIsAll = spec.NameFilter == null;
        var items        = new List<WriteItem>();
        var unwritable   = new List<string>();

        int inheritingCount = 0;
        bool baseDefaultPresent = false;
        int matchedCount = 0;

        foreach (var (name, feat, typeName) in features)
        {
            // This first classification passes no inheritance flag, so it rests on the type name
            // alone. It only screens out features that carry no bend before any definition is
            // fetched.
            var incoming = SheetMetalBendClassifier.Classify(typeName, inheritsDefault: null);
            if (incoming == SheetMetalBendRole.NotBendBearing) continue;

            bool filterMatches = filterIsAll || MatchesNameFilter(name, spec.NameFilter);

            var definition = SheetMetalBendDefinition.Of(feat);
            // A feature without a definition is never planned. It is listed only if the filter
            // selects it, and it never counts toward matchedCount.
            if (definition == null)
            {
                if (filterMatches) unwritable.Add(name);
                continue;
            }

            // Bend-bearing types are classified again with the flag read from their definition, so
            // inheriting the default can change their role; other types keep the name-only role.
            var role = SheetMetalBendClassifier.IsBendBearing(typeName)
                ? SheetMetalBendClassifier.Classify(typeName,
                    definition.ReadInheritsDefaultRadius())
                : incoming;

            // Set before the filter check, so a base feature outside the filter still counts as
            // present.
            if (role == SheetMetalBendRole.BaseDefault) baseDefaultPresent = true;
            // matchedCount is kept only for filtered runs and counts only features that have a
            // definition.
            if (!filterIsAll && filterMatches) matchedCount++;

            if (!filterMatches)
            {
                if (role == SheetMetalBendRole.InheritsDefault && filterIsAll)
                    inheritingCount++;
                continue;
            }

            switch (role)
            {
                // In both of these roles the feature's own radius is written directly, so no flip
                // is needed.
                case SheetMetalBendRole.BaseDefault:
                case SheetMetalBendRole.HasOwnRadius:
                    items.Add(new WriteItem(name, feat, role, FlipToOverride: false));
                    break;
                case SheetMetalBendRole.InheritsDefault:
                    // inheritingCount grows only when there is no filter, so
                    // DescribeInheritedBends sees zero whenever a filter was given.
                    if (filterIsAll)
                        inheritingCount++;
                    else
                        items.Add(new WriteItem(name, feat, role, FlipToOverride: true));
                    break;
                default:
                    break;
            }
        }

        // Example: a filter matching only a hem gives matchedCount 0 but one unwritable name.
        // FilterMatchedNothing is false, so Execute reports the no-radius note rather than
        // "matched nothing".
        bool filterMatchedNothing = !filterIsAll && matchedCount == 0 && unwritable.Count == 0;
        return new WritePlan(items, inheritingCount, baseDefaultPresent,
                             filterMatchedNothing, unwritable);
    }

    /// <summary>
    /// Example: names Hem1 and Hem2 produce " 2 sheet-metal feature(s) carry no editable bend
    /// radius and were NOT changed (Hem1, Hem2): …". An empty list returns an empty string, which
    /// callers then drop.
    /// </summary>
    internal static string WithoutBendRadiusNote(IReadOnlyList<string> withoutBendRadius)
    {
        if (withoutBendRadius.Count == 0) return "";
        return  $" {withoutBendRadius.Count} sheet-metal feature(s) carry no editable bend radius and were NOT "
             +  $"changed ({string.Join(", ", withoutBendRadius)}): a hem and a lofted bend take their radius "
             +  "from the geometry they wrap, so SolidWorks exposes none to set. Change the part default "
             +  "or a flange instead.";
    }

    /// <summary>
    /// Checks run in order: no inheriting bends, base feature missing, base write failed, success.
    /// With a count of 0 and no filter, a missing base feature still yields a note that only
    /// overrides changed. With a filter and a count of 0, the result is always empty.
    /// </summary>
    internal static string DescribeInheritedBends(
        int  inheritingCount, bool baseDefaultPresent, bool baseDefaultWritten, bool filterIsAll)
    {
        if (inheritingCount <= 0)
            return !filterIsAll || baseDefaultPresent
                ? ""
                : " No base Sheet-Metal default feature was found, so only per-feature "
                  + "overrides were changed.";

        if (!baseDefaultPresent)
            return $" {inheritingCount} bend(s) inherit the part default and were NOT changed: the base "
                 + "Sheet-Metal feature that holds that default was not found. Name them with nameFilter to "
                 + "override each one.";

        if (!baseDefaultWritten)
            return $" {inheritingCount} bend(s) inherit the part default and were NOT changed: the write to "
                 + "the base Sheet-Metal feature failed. Name them with nameFilter to override each one.";

        return $" {inheritingCount} bend(s) inherit the part default and were updated via the base "
             + "Sheet-Metal feature.";
    }

    /// <summary>
    /// Writes every planned item first and rebuilds once, then judges each real write against the
    /// rebuilt model. Verdicts are overwritten in place in perItem, so the tallied result reflects
    /// read-back, not just the commit call.
    /// </summary>
    private BatchOperationResult RunPlan(
        IModelDoc2   topDoc,
        IModelDoc2   targetDoc,
        IComponent2? component,
        SheetMetalBendEditSpec spec,
        WritePlan     plan)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var perItem = new List<BatchItemResult>(plan.Items.Count);

        // Read back and attribute with the one shared rule every feature batch
        // uses. Anything the doc already carried before this run is
        // the user's, not this call's.
        var priorScan        = FeatureErrorScanner.Scan(targetDoc);
        var errorBaseline    = priorScan.Diagnostics;

        // Each entry keeps its index into perItem so a later verdict can replace that item's
        // result. Unchanged and refused items are never added, so they get no read-back or
        // rollback.
        var applied = new List<(int Index, WriteItem Write, BendWriteOutcome Out)>();

        foreach (var w in BatchSteps.UntilStopped(plan.Items, "edit_sheet_metal_bends", wr => wr.Name, perItem.Add))
        {
            var itemSw = System.Diagnostics.Stopwatch.StartNew();
            var outcome = ApplyBend(w, topDoc, component, spec);
            // Read from perItem.Count just before this item's entry is added, so the index stays
            // right even if the step helper adds entries of its own through perItem.Add.
            int resultIndex = perItem.Count;
            perItem.Add(new BatchItemResult
            {
                TargetName           = w.Name,
                Success              = outcome.Ok,
                ErrorType            = outcome.ErrorType,
                AlreadyAsRequested   = outcome.AlreadyThere,
                UserFacingMessage    = outcome.Ok ? null : outcome.Message,
                DurationMs           = itemSw.ElapsedMilliseconds,
            });
            // An AlreadyThere item was already confirmed by ApplyBend's tolerance check on the
            // value it read.
            if (outcome.Ok && !outcome.AlreadyThere)
                applied.Add((resultIndex, w, outcome));
        }

        // Rebuild once so the read-back and the error scan below see the
        // written radii and any error they caused.
        RebuildDeferral.RebuildForReadBack(topDoc);

        // Compared against the baseline taken before any write; its IncompletenessNote becomes one
        // of the warnings.
        var errorScan   = FeatureErrorScanner.Scan(targetDoc);
        var afterErrors = errorScan.Diagnostics;

        // Read back the value each write must have produced. A write is only
        // credited once the model reports it — nothing is trusted because
        // the commit call returned.
        var measurements = new List<BatchItemMeasurement>(applied.Count);

        // Set when any rollback commits, which triggers a second rebuild once all items are
        // judged.
        bool healed = false;
        foreach (var (resultIndex, w, out_) in applied)
        {
            double prior = out_.Prior;
            double target = out_.Target;
            bool broke = HasNewBlockingError(w.Name, errorBaseline, afterErrors);
            // Read before any rollback. It is null when the feature no longer exposes a definition
            // or its radius cannot be read.
            double? readBack = ReadBendRadius(w.Feat);

            // Evidence is recorded only for items whose rebuild stayed clean.
            if (!broke)
                measurements.Add(new BatchItemMeasurement(
                    w.Name,
                    UnitConvert.MetersToMm(prior),
                    readBack is { } rb ? UnitConvert.MetersToMm(rb) : null,
                    UnitConvert.MetersToMm(target),
                    true,
                    null));

            if (broke)
            {
                // The new radius broke the rebuild: restore the prior radius
                // and report the item as failed.
                bool rolledBack = TryWriteRadius(w.Feat, topDoc, component, prior,
                                                  flipToOverride: false);
                healed |= rolledBack;
                perItem[resultIndex] = perItem[resultIndex] with
                {
                    Success          = false,
                    ErrorType        = "FEATURE_REBUILD_ERROR",
                    UserFacingMessage =
                        $"'{w.Name}': the new radius {UnitConvert.MetersToMm(target):0.###} mm "
                      + $"produced invalid geometry. "
                      + (rolledBack
                            ? $"Restored to {UnitConvert.MetersToMm(prior):0.###} mm."
                            : "ROLLBACK FAILED — inspect the feature before continuing."),
                };
                continue;
            }

            switch (readBack)
            {
                // Example: with a target of 0.002 m, a read-back of 0.0020000004 m differs by
                // 4e-10, which is within 1e-6, so the item stays successful. A read-back of 0.0021
                // m differs by 1e-4 and fails as 2.1 mm against 2 mm expected.
                case { } radius when Math.Abs(radius - target) <= ReadBackToleranceMeters:
                    break;
                case { } radius:
                    perItem[resultIndex] = perItem[resultIndex] with
                    {
                        Success           = false,
                        ErrorType         = "ERROR",
                        UserFacingMessage =
                            $"'{w.Name}': SolidWorks did not keep the radius — read back "
                          + $"{UnitConvert.MetersToMm(radius):0.###} mm, expected "
                          + $"{UnitConvert.MetersToMm(target):0.###} mm{AccessNote(out_.Access)}.",
                    };
                    break;
                // A null read-back cannot confirm the write, so the item fails even though the
                // commit succeeded.
                default:
                    perItem[resultIndex] = perItem[resultIndex] with
                    {
                        Success           = false,
                        ErrorType         = "ERROR",
                        UserFacingMessage =
                            $"'{w.Name}': the radius could not be read back to confirm the "
                          + $"change{AccessNote(out_.Access)}.",
                    };
                    break;
            }
        }

        // The rebuild runs again so the model reflects the restored radii.
        if (healed) RebuildDeferral.RebuildForReadBack(topDoc);

        sw.Stop();

        bool writtenBaseDefault = false;
        // Pairs plan items with results by position, bounded by both counts. The base default
        // counts as written only if its result is still successful after the read-back and
        // rollback checks.
        for (int i = 0; i < plan.Items.Count && i < perItem.Count; i++)
        {
            if (plan.Items[i].Role == SheetMetalBendRole.BaseDefault && perItem[i].Success)
                writtenBaseDefault = true;
        }

        // Example: Absolute with 0.0015 m gives "to 1.5 mm". A scale factor of 1.5 gives "by
        // ×1.5". A delta of 0.5 gives "by +0.5 mm", and a missing delta gives "by +0 mm".
        string requested = spec.Mode == BendRadiusEditMode.Absolute
            ? $"to {UnitConvert.MetersToMm(spec.TargetRadiusMeters):0.###} mm"
            : spec.Relative.ScaleFactor is { } factor
                ? $"by ×{factor:0.###}"
                : $"by {spec.Relative.DeltaMm.GetValueOrDefault():+0.###;-0.###} mm";

        string baseDefaultNote = DescribeInheritedBends(
            plan.InheritingCount,
            plan.BaseDefaultPresent,
            writtenBaseDefault,
            filterIsAll: spec.NameFilter == null);

        // Empty notes are dropped and the rest trimmed, since each note is built with a leading
        // space for appending.
        var warnings = new[] { baseDefaultNote, WithoutBendRadiusNote(plan.WithoutBendRadius), errorScan.IncompletenessNote }
            .Where(note => !string.IsNullOrWhiteSpace(note))
            .Select(note => note.Trim())
            .ToArray();

        // The receipt draws only on measurements, which hold no entry for an item whose rebuild
        // broke.
        var r = BatchOperationResult.Tallied(perItem,
            Contracts.BatchSubject.Bend, parts: 1,
            receiptClaiming: landed =>
                BatchReadbackEvidence.Receipt("edit_sheet_metal_bends", landed, "bend radius", measurements, "mm"));

        // Replaces the tallied duration with the whole run's time, including both rebuilds and the
        // error scans.
        return r with
        {
            DurationMs        = sw.ElapsedMilliseconds,
            UserFacingMessage = r.UserFacingMessage
                + $" Requested {requested}.",
            Warnings          = warnings,
        };
    }

    /// <summary>
    /// One bend's write. A relative change needs the current radius; a target
    /// already within tolerance is reported as unchanged. <c>FlipToOverride</c>
    /// clears <c>UseDefaultBendRadius</c> before the per-bend radius, so a
    /// previously inheriting bend gets its own radius rather than silently
    /// updating the shared default.
    /// </summary>
    internal static BendWriteOutcome ApplyBend(
        WriteItem w, IModelDoc2 topDoc, IComponent2? component, SheetMetalBendEditSpec spec)
    {
        var definition = SheetMetalBendDefinition.Of(w.Feat);
        if (definition == null)
            return BendWriteOutcome.NoLever(
                $"'{w.Name}' did not expose a sheet-metal feature data object carrying BendRadius, "
                + "so it has no editable bend radius.");

        // In Absolute mode an unreadable radius is allowed: prior becomes 0 and the current-value
        // check below is skipped.
        double? current = definition.ReadRadiusMeters();
        if (spec.Mode == BendRadiusEditMode.Relative && current == null)
            return BendWriteOutcome.Refused(
                $"'{w.Name}': could not read the current bend radius, so a relative change cannot "
                + "be computed. Use an absolute radiusMm for this feature.");

        double prior  = current.GetValueOrDefault();
        double target = spec.ResolveTargetRadius(prior);
        // Refused before the model is touched. Zero counts as non-positive, and prior and target
        // are kept in the outcome for reporting.
        if (target <= 0)
            return BendWriteOutcome.Refused(
                $"'{w.Name}': the requested change resolves to a non-positive radius.",
                prior, target);

        // Unchanged uses the existing radius as both prior and target, with access Unanswered and
        // no selections opened.
        if (current is { } existing && Math.Abs(existing - target) <= ReadBackToleranceMeters)
            return BendWriteOutcome.Unchanged(existing);

        // The access answer is carried into every outcome from here on, so failure messages can
        // cite it. The finally block closes selections on each path through the try, including the
        // early returns.
        var access = definition.OpenSelections(topDoc, component);
        try
        {
            // The flip happens before the radius write. If it fails, the bend is left inheriting
            // and no radius is written.
            if (w.FlipToOverride && !definition.TryStopInheritingDefaultRadius())
                return BendWriteOutcome.Refused(
                    $"'{w.Name}': this bend still inherits the part default bend radius and "
                    + $"UseDefaultBendRadius could not be cleared on {definition.Family}, so a "
                    + "per-bend radius cannot be set. Change the sheet-metal default instead.",
                    prior, target, access);
            if (!definition.TryWriteRadiusMeters(target))
                return BendWriteOutcome.Refused(
                    $"'{w.Name}': BendRadius could not be set on {definition.Family}.",
                    prior, target, access);
            // Only a true Commit yields Written; false becomes a refusal that carries the access
            // note.
            return definition.Commit(w.Feat, topDoc, component)
                ? BendWriteOutcome.Written(prior, target, access)
                : BendWriteOutcome.Refused(
                    $"'{w.Name}': ModifyDefinition returned false{AccessNote(access)}.",
                    prior, target, access);
        }
        catch (Exception ex)
        {
            // An exception becomes a refusal with its message and is not rethrown, so the batch
            // moves on to the next item.
            return BendWriteOutcome.Refused(
                $"'{w.Name}': COM exception applying radius: {ex.Message}",
                prior, target, access);
        }
        finally { definition.CloseSelections(); }
    }

    /// <param name="Target">The radius the write was aiming at, in metres.</param>
    internal readonly record struct BendWriteOutcome(
        bool   Ok,
        string? ErrorType,
        string? Message,
        double Prior,
        double Target,
        SheetMetalSelectionAccess Access,
        bool AlreadyThere = false)
    {
        /// <summary>
        /// Marks the item as already correct; RunPlan skips read-back for it and reports
        /// AlreadyAsRequested.
        /// </summary>
        public static BendWriteOutcome Unchanged(double radius)
            => new(true, null, null, radius, radius, SheetMetalSelectionAccess.Unanswered,
                   AlreadyThere: true);
        public static BendWriteOutcome Written(double prior, double target,
            SheetMetalSelectionAccess access)
            => new(true, null, null, prior, target, access);
        /// <summary>
        /// NoLever is the only factory with error type UNSUPPORTED. It carries zero radii and the
        /// Unanswered access state.
        /// </summary>
        public static BendWriteOutcome NoLever(string message)
            => new(false, "UNSUPPORTED", message, 0, 0, SheetMetalSelectionAccess.Unanswered);
        public static BendWriteOutcome Refused(string message, double prior = 0,
            double target = 0,
            SheetMetalSelectionAccess access = SheetMetalSelectionAccess.Unanswered)
            => new(false, "ERROR", message, prior, target, access);
    }

    /// <summary>The per-bend truth behind a failed radius write.</summary>
    internal static string AccessNote(SheetMetalSelectionAccess access) => access switch
    {
        SheetMetalSelectionAccess.Refused    => " (AccessSelections returned false first)",
        SheetMetalSelectionAccess.Unanswered => " (AccessSelections did not answer first)",
        _                               => "",
    };

    /// <summary>
    /// Writes a radius back onto a bend (used to roll back a write that broke
    /// the rebuild) and reports only whether it was committed.
    /// </summary>
    private static bool TryWriteRadius(IFeature feat, IModelDoc2 topDoc,
        IComponent2? component, double radiusMeters, bool flipToOverride)
    {
        // Returns false when the feature has no definition, when any step refuses, or when a step
        // throws. Nothing beyond that flag reaches the caller.
        var definition = SheetMetalBendDefinition.Of(feat);
        if (definition == null) return false;

        definition.OpenSelections(topDoc, component);
        try
        {
            if (flipToOverride && !definition.TryStopInheritingDefaultRadius())
                return false;
            if (!definition.TryWriteRadiusMeters(radiusMeters))
                return false;
            return definition.Commit(feat, topDoc, component);
        }
        catch (Exception) { return false; }
        finally { definition.CloseSelections(); }
    }

    /// <summary>
    /// Null when the feature exposes no definition; otherwise whatever the definition reports,
    /// possibly also null.
    /// </summary>
    private static double? ReadBendRadius(IFeature feat)
        => SheetMetalBendDefinition.Of(feat)?.ReadRadiusMeters();

    /// <summary>
    /// Null when the feature exposes no definition; otherwise the definition's inheritance flag.
    /// </summary>
    private static bool? ReadUsesDefault(IFeature feat)
        => SheetMetalBendDefinition.Of(feat)?.ReadInheritsDefaultRadius();

    /// <param name="InheritingCount">
    /// Bends that inherit the base Sheet-Metal feature's default and are not
    /// written one by one.
    /// </param>
    /// <param name="BaseDefaultPresent">
    /// Whether the base <c>Sheet-Metal</c> feature that holds the default was
    /// found among the bend-bearing features.
    /// </param>
    /// <param name="FilterMatchedNothing">
    /// A <c>NameFilter</c> was given and matched no bend at all, so the caller
    /// can report "filter matched nothing" instead of "done".
    /// </param>
    /// <param name="WithoutBendRadius">
    /// Matched features that expose no editable radius (hem, lofted bend).
    /// </param>
    private sealed record WritePlan(
        List<WriteItem> Items,
        int InheritingCount,
        bool BaseDefaultPresent,
        bool FilterMatchedNothing,
        IReadOnlyList<string> WithoutBendRadius);

    /// <summary>Whether a feature name passes the caller's glob filter —
    /// <c>*</c>/<c>?</c> only, matched case-insensitively. The shared
    /// <see cref="FeatureNameGlob"/> matcher, so bend selection and every other
    /// feature-name filter agree on what a glob means.</summary>
    internal static bool MatchesNameFilter(string name, string? filter)
        => FeatureNameGlob.Matches(name, filter);

    /// <summary>Whether <paramref name="featureName"/> newly carries a BLOCKING
    /// rebuild error — the shared per-feature attribution rule.</summary>
    internal static bool HasNewBlockingError(
        string featureName,
        IReadOnlyList<RebuildDiagnostic> errorBaseline,
        IReadOnlyList<RebuildDiagnostic> after)
        => FeatureErrorAttribution.HasNewBlockingError(featureName, errorBaseline, after);
}
