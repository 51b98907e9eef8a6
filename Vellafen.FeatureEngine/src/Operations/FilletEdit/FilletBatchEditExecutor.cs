/*
 * Sets the radius of fillet features in one part or across many parts of an assembly, and reports
 * per fillet whether the change landed. Execute resolves the edit scopes and runs RunInScope for
 * each one. RunInScope picks targets either by explicit name or by walking every fillet through a
 * name filter, then hands them to RunTargets. RunTargets peeks each fillet, writes the rest under
 * a deferred rebuild, rebuilds once, restores fillets the rebuild broke and reads every written
 * radius back. Item indices recorded during the write loop are what the restore and readback
 * passes use to rewrite those same items afterwards.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// Sweeps fillet features and sets their radius, either across the parts of an assembly (one scope per part) or
/// within one part. Each target is peeked first, so a fillet already within the requested bounds is left alone. The
/// rest are written under one deferred rebuild. A fillet that breaks on the rebuild is rolled back to its prior radius,
/// and every written radius is read back to confirm that it held.
/// </summary>
public sealed class FilletBatchEditExecutor
{
    /// <summary>
    /// Resolves the parts the batch reaches (the part itself, one component, or every component)
    /// and sweeps them: one scope directly, several one after another.
    /// </summary>
    public BatchOperationResult Execute(IModelDoc2 doc, FilletBatchEditSpec spec)
    {
        // The resolver picks the part itself, one component or every component; a failed
        // resolution ends the call before any fillet is touched, and a generic message stands in
        // when the failure carries none.
        var scopes = AssemblyEditScopeResolver.Resolve(doc, spec.ComponentPath, spec.AllComponents, "edit_fillet_batch");
        if (scopes.Failed)
            return BatchOperationResult.NoTargetsFound(
                scopes.Failure!.UserFacingMessage ?? "Could not resolve an edit scope.");
        // One scope passes its skipped notes straight to ExecuteInScope; several scopes go through
        // ExecuteAcrossScopes, which puts those notes into its own list once instead.
        return scopes.Scopes.Count == 1
            ? ExecuteInScope(doc, scopes.Scopes[0], spec, scopes.SkippedNotes)
            : ExecuteAcrossScopes(doc, scopes, spec);
    }

    /// <summary>
    /// Runs each scope in order and merges items, warnings, readback evidence and changed documents
    /// into one result counted over every scope.
    /// </summary>
    private BatchOperationResult ExecuteAcrossScopes(
        IModelDoc2 doc, AssemblyEditScopeSet scopeSet, FilletBatchEditSpec spec)
    {
        var items = new List<BatchItemResult>();
        var notes = new List<string>(scopeSet.SkippedNotes);
        var evidence = new List<VerificationEvidence>();
        var changedDocs = new List<string>();
        var overallSw = Stopwatch.StartNew();

        foreach (var scope in scopeSet.Scopes)
        {
            // An empty list is passed because the skipped notes already seed the note list above;
            // passing them here would repeat them once per scope.
            var scopeResult = ExecuteInScope(doc, scope, spec, Array.Empty<string>());
            // ExecuteInScope tags ChangedDocuments only when something succeeded, so a scope with
            // no success may leave it null.
            changedDocs.AddRange(scopeResult.ChangedDocuments ?? Array.Empty<string>());
            notes.AddRange(scopeResult.Warnings);
            // Each scope's evidence is labelled with that scope so the merged receipt stays
            // attributable; a scope with no receipt contributes nothing.
            evidence.AddRange(BatchReadbackEvidence.InScope(scope.Label,
                scopeResult.MutationReceipt?.Verification.Evidence ?? Array.Empty<VerificationEvidence>()));
            foreach (var item in scopeResult.Items)
            {
                // The scope prefix keeps equal fillet names in different parts apart, so "Fillet1"
                // in scope "Bracket" is reported as "Bracket/Fillet1".
                items.Add(item with { TargetName = scope.Label + "/" + item.TargetName });
            }

            if (scope.SharedAcrossInstances)
            {
                // With InstanceNames [A-1, A-2, A-3] the note reads "A-1 is the same part as 2
                // other instance(s)".
                notes.Add($"{scope.InstanceNames[0]} is the same part as {scope.InstanceNames.Count - 1} other " +
                          "instance(s); it was edited once and every instance shows the change.");
            }
            if (scope.SpansConfigurations)
            {
                notes.Add($"{scope.Label} is referenced in {scope.ReferencedConfigurations.Count} configurations " +
                          $"({string.Join(", ", scope.ReferencedConfigurations)}); the edit lands in the part, not one configuration.");
            }
        }

        overallSw.Stop();

        // This holds only when no scope produced a single item, whether attempted, skipped or
        // failed by name.
        if (items.Count == 0)
        {
            return BatchOperationResult.NoTargetsFound(
                $"No constant-radius fillets found in the {scopeSet.Scopes.Count} parts of this assembly.");
        }

        // Tallied builds the receipt from the landed items plus the per-scope evidence; the
        // overall duration, all notes and the changed documents (null when none) then replace its
        // own values.
        return BatchOperationResult.Tallied(items, BatchSubject.Fillet, scopeSet.Scopes.Count,
                landed => BatchReadbackEvidence.Merge("edit_fillet_batch", landed, evidence)) with
        {
            DurationMs = overallSw.ElapsedMilliseconds,
            Warnings = notes.ToArray(),
            ChangedDocuments = changedDocs.Count == 0 ? null : changedDocs,
        };
    }

    /// <summary>Sweeps one scope's fillets, then tags the result with the part that was edited.</summary>
    private BatchOperationResult ExecuteInScope(
        IModelDoc2 doc, AssemblyEditScope scope, FilletBatchEditSpec spec, IReadOnlyList<string> skippedNotes)
    {
        var result = RunInScope(doc, scope, spec, skippedNotes);
        // When nothing landed, no document is reported as changed and the untagged result is
        // returned as is.
        if (result.Succeeded <= 0)
        {
            return result;
        }

        // The part this scope edited.
        return result with { ChangedDocuments = AssemblyEditScope.ComponentDocumentsOf(new[] { scope }) };
    }

    /// <summary>
    /// The sweep proper, which is <see cref="ExecuteInScope"/> without the tag: collects the part's fillets, picks the
    /// targets by explicit name or by the name filter, and runs them.
    /// </summary>
    private BatchOperationResult RunInScope(
        IModelDoc2 doc, AssemblyEditScope scope, FilletBatchEditSpec spec, IReadOnlyList<string> skippedNotes)
    {
        var targetDoc = scope.TargetDocument;
        var component = scope.Component;

        // The map is keyed without regard to case, so an edit naming "fillet1" finds the feature
        // "Fillet1".
        var fillets = CollectFilletFeatures(targetDoc);

        // The per-item radius wins; the spec's uniform radius fills in where the item named none.
        List<FilletTarget> targets;
        // A non-empty edit list selects explicit mode; otherwise every fillet in the part is
        // considered through the name filter.
        if (spec.Edits.Count > 0)
        {
            targets = new List<FilletTarget>(spec.Edits.Count);
            var unresolved = new List<string>();
            foreach (var edit in spec.Edits)
            {
                // A radius of zero or below counts as unnamed: an edit with radius 0 and a uniform
                // radius of 0.002 targets 0.002 m.
                var radius = edit.Radius > 0 ? edit.Radius : spec.UniformRadius;
                // Relative follows the same rule, while bounds always come from the spec.
                var relative = edit.Relative.IsSpecified ? edit.Relative : spec.Relative;
                if (!fillets.TryGetValue(edit.FeatureName, out var feature))
                {
                    unresolved.Add(edit.FeatureName);
                    continue;
                }
                targets.Add(new FilletTarget(edit.FeatureName, feature, radius, relative, spec.Bounds));
            }

            // Only when every requested name misses does the whole scope fail; with edits [A, B]
            // both absent the message lists the fillets that do exist.
            if (unresolved.Count == spec.Edits.Count)
            {
                var availableHint = fillets.Count > 0
                    ? " Available fillets: " + string.Join(", ", fillets.Keys) + "."
                    : " No fillet features exist in this part.";
                return BatchOperationResult.NoTargetsFound(
                    "None of the requested fillets were found: " + string.Join(", ", unresolved) + "." + availableHint);
            }

            // A name that does not resolve fails its own item only, with a suggestion of the nearest fillet names.
            var allNames = fillets.Keys;
            // Each missing name becomes a failed item offering up to three of the nearest fillet
            // names.
            var missing = unresolved.Select(n =>
            {
                var suggest = FilletNameMatcher.BuildSuggestionSentence(
                    FilletNameMatcher.NearestFilletNames(n, allNames, 3), allNames);
                return new BatchItemResult
                {
                    TargetName = n,
                    Success = false,
                    ErrorType = "ERROR",
                    UserFacingMessage = "Feature '" + n + "' not found in the part feature tree. " + suggest,
                };
            }).ToList();
            // Missing-name items are appended only after the run, so they never shift the item
            // indices that the write loop records for written fillets.
            return WithNotes(RunTargets(doc, targetDoc, component, targets, missing), skippedNotes);
        }

        // Walk mode — every fillet feature in scope, honouring the optional name filter + uniform radius.
        targets = new List<FilletTarget>(fillets.Count);
        foreach (var (name, feature) in fillets)
        {
            if (!MatchesNameFilter(name, spec.NameFilter))
            {
                continue;
            }
            // Filter-walked targets all take the spec's uniform radius, relative setting and
            // bounds.
            targets.Add(new FilletTarget(name, feature, spec.UniformRadius, spec.Relative, spec.Bounds)
            {
                // The name filter selected this fillet rather than the caller naming it.
                SweptByFilter = true,
            });
        }

        if (targets.Count == 0)
        {
            // The hint names the filter only when one was given, so an unfiltered walk over a part
            // with no fillets reports just "No fillet features found".
            var filterText = spec.NameFilter != null ? " matching '" + spec.NameFilter + "'" : "";
            return BatchOperationResult.NoTargetsFound(
                "No fillet features" + filterText + " found in this part. Call list_features(typeFilter=\"fillet\") to verify.");
        }

        return WithNotes(RunTargets(doc, targetDoc, component, targets, null), skippedNotes);
    }

    /// <summary>
    /// The notes follow the result's own warnings; an empty list returns the result unchanged.
    /// </summary>
    private static BatchOperationResult WithNotes(BatchOperationResult result, IReadOnlyList<string> notes)
        => notes.Count == 0
            ? result
            : result with { Warnings = result.Warnings.Concat(notes).ToArray() };

    /// <summary>
    /// The radius sweep over an already-resolved target set, shared by the explicit-name and name-filter walks:
    /// skips fillets already within bounds, writes the rest under one deferred rebuild, rolls back any fillet the
    /// rebuild left in error, and reads every written radius back.
    /// </summary>
    private static BatchOperationResult RunTargets(
        IModelDoc2 topDoc, IModelDoc2 targetDoc, IComponent2? component,
        List<FilletTarget> targets, List<BatchItemResult>? preFailedItems)
    {
        // Assigned inside the second deferral block, after the restore pass has run.
        IReadOnlyList<BatchItemMeasurement> measurements;
        var overallSw = Stopwatch.StartNew();

        var items = new List<BatchItemResult>(targets.Count + (preFailedItems?.Count ?? 0));

        // The rebuild errors the part already had, so only errors this batch introduced are attributed to it.
        var errorBaseline = FeatureErrorScanner.Scan(targetDoc).Diagnostics;
        // Both lists record the index the fillet's item will take in items, which is how the
        // restore and readback passes later find and rewrite that item.
        var mutated = new List<MutatedFillet>();
        var intendedRadii = new List<(int ItemIndex, string Name, IFeature Feature, IReadOnlyList<double> Applied)>();
        var writeSet = new List<FilletTarget>(targets.Count);

        // A fillet already within the requested bounds is reported as done and not written.
        var boundsSkipped = 0;
        // Every bounds check runs before any write, so each fillet is judged against the part as
        // it stood when the batch began.
        foreach (var target in targets)
        {
            if (TryBoundsSkip(target, topDoc, component) is { } skipped)
            {
                boundsSkipped++;
                items.Add(new BatchItemResult
                {
                    TargetName = target.Name,
                    Success = true,
                    UserFacingMessage = skipped.BoundsNote,
                    BoundsCompliant = true,
                    AlreadyAsRequested = true,
                    DurationMs = 0,
                });
                continue;
            }
            writeSet.Add(target);
        }
        Audit.BuildDiagnostics.Log("fillet_batch.targets", new JsonObject
        {
            ["count"] = targets.Count, ["writeCount"] = writeSet.Count, ["peekedCompliant"] = boundsSkipped,
            ["component"] = component?.Name2,
            ["writeNames"] = new JsonArray(writeSet.Select(t => (JsonNode)t.Name).ToArray()),
        });

        RebuildErrorScan? restoreScan;
        // All writes run inside this deferral scope; the single rebuild comes only after it is
        // disposed.
        using (RebuildDeferral.Begin())
        {
            var processedCount = 0;
            // Targets come through BatchSteps.UntilStopped, which is handed items.Add as its way
            // to record results.
            foreach (var target in BatchSteps.UntilStopped(writeSet, "edit_fillet_batch", t => t.Name, items.Add))
            {
                var sw = Stopwatch.StartNew();
                Audit.BuildDiagnostics.Log("fillet_batch.item.start", new JsonObject
                {
                    ["i"] = processedCount, ["of"] = writeSet.Count, ["name"] = target.Name,
                    ["elapsedMs"] = overallSw.ElapsedMilliseconds,
                });
                // The feature is looked up again by name just before writing; when that finds
                // nothing, the handle collected at the start is used.
                var currentFeature = ResolveFeature(targetDoc, component, target.Name) ?? target.Feature;
                // Rounded faces are counted before the write so their growth can be described afterwards.
                var roundedBefore = FilletFaceAbsorption.RoundedFacesOf(currentFeature);
                var apply = ApplyRadius(target with { Feature = currentFeature }, topDoc, component);
                if (apply.Success)
                {
                    // items.Count is read before the item is added below, so it equals the index
                    // that item will take.
                    mutated.Add(new MutatedFillet(items.Count, target.Name, currentFeature, apply.PriorMeters, roundedBefore));
                    intendedRadii.Add((items.Count, target.Name, currentFeature, apply.AppliedMeters));
                    // A true BoundsCompliant comes only from AlreadyWithinBounds, where nothing
                    // was written, so only real writes are noted.
                    if (apply.BoundsCompliant != true)
                    {
                        RebuildDeferral.NoteWrite(topDoc);
                    }
                }

                items.Add(new BatchItemResult
                {
                    TargetName = target.Name,
                    Success = apply.Success,
                    ErrorType = apply.Success ? null : apply.ErrorType,
                    UserFacingMessage = apply.Success ? apply.BoundsNote ?? CollapseNote(target.Name, apply) : apply.Message,
                    BoundsCompliant = apply.BoundsCompliant,
                    // A corrected fillet is reported corrected, not done — "already as requested" is for one the part already held.
                    AlreadyAsRequested = apply.Success && apply.BoundsCompliant == true,
                    DurationMs = sw.ElapsedMilliseconds,
                });

                // Once SolidWorks stops answering, every later call fails the same way, so the rest are reported
                // as not attempted.
                if (apply.ComServerLost)
                {
                    // processedCount is still this target's index in writeSet, so with five
                    // targets and a loss on the second, the last three are reported as not
                    // attempted; the break also skips the end log.
                    items.AddRange(BatchAbandonment.NotAttempted(
                        writeSet.Skip(processedCount + 1).Select(t => t.Name),
                        $"Not attempted — SolidWorks stopped answering while editing '{target.Name}', so every call " +
                        "after it would fail the same way rather than tell you anything about this fillet. Reopen the " +
                        "document and reissue the sweep; the fillets reported above it did land.",
                        "ERROR"));
                    break;
                }

                Audit.BuildDiagnostics.Log("fillet_batch.item.end", new JsonObject
                {
                    ["i"] = processedCount, ["name"] = target.Name, ["success"] = apply.Success,
                    ["boundsCompliant"] = apply.BoundsCompliant,
                    ["applyMs"] = sw.ElapsedMilliseconds,
                    ["settleCount"] = RebuildDeferral.SettleCount,
                    ["error"] = apply.Success ? null : apply.Message,
                });
                // Incremented last so it stays equal to the current target's position in writeSet.
                processedCount++;
            }
        }

        // Rebuild once, after every write has landed, then settle.
        RebuildDeferral.Rebuild(topDoc);
        // The rebuild above follows the closed deferral, and settling comes before any feature is
        // scanned or re-read.
        RebuildDeferral.SettleNow();
        using (RebuildDeferral.Begin())
        {
            // Restore runs before readback, so an item it has just failed is skipped by the
            // readback; restoreScan is null when nothing was written or when a restore forced
            // another rebuild.
            restoreScan = RestoreItemsThatBrokeOnRebuild(topDoc, targetDoc, component, errorBaseline, items, mutated);

            // Flag any item whose committed radius disagrees with the value it meant to write.
            measurements = FlagRadiiThatDidNotLand(topDoc, component, items, intendedRadii,
                mutated.ToDictionary(m => m.ItemIndex, m => m.PriorMeters));
        }

        // Rounded-face counts before and after are compared only for items still successful after
        // restore and readback.
        var absorption = FilletFaceAbsorption.Describe(mutated
            .Where(m => items[m.ItemIndex].Success)
            .Select(m => new FilletFaceCount(m.Name, m.RoundedFacesBefore, FilletFaceAbsorption.RoundedFacesOf(m.Feature)))
            .ToList());
        overallSw.Stop();

        // Name failures go last, after the indices used by the restore and readback passes have
        // already been consumed.
        if (preFailedItems != null)
        {
            items.AddRange(preFailedItems);
        }

        // Without a usable scan from the restore pass, the part is scanned again so collateral
        // breakage is judged against its final state.
        var collateral = BatchCollateralBreakage.Detect(
            errorBaseline, restoreScan ?? FeatureErrorScanner.Scan(targetDoc), mutated.Select(m => m.Name));
        // One scope is reported here; the multi-scope caller tallies its own count.
        return BatchOperationResult.Tallied(items, BatchSubject.Fillet, 1,
                landed => collateral.ApplyTo(BatchReadbackEvidence.Receipt(
                    "edit_fillet_batch", landed, "radius", measurements, "mm"))) with
        {
            DurationMs = overallSw.ElapsedMilliseconds,
            Warnings = absorption is not null
                ? collateral.Warnings.Append(absorption).ToArray()
                : collateral.Warnings,
        };
    }

    /// <summary>
    /// Returns null unless the plan merged distinct radii; prior [2, 3] and applied [2.5] in
    /// millimetres read "carried 2 different radii (2 mm, 3 mm); all of them were set to 2.5 mm".
    /// </summary>
    private static string? CollapseNote(string name, in ApplyOutcome outcome)
    {
        if (!outcome.CollapsedDistinctRadii)
        {
            return null;
        }
        return $"'{name}' carried {outcome.PriorMeters?.Count ?? 0} different radii " +
               $"({Millimetres(outcome.PriorMeters)}); all of them were set to {UnitConvert.MetersToMm(outcome.AppliedMeters[0]):0.###} mm.";
    }

    /// <summary>
    /// A null or empty list reads "unreadable"; the 0.### format shows at most three decimals, so
    /// 2.54321 prints as 2.543.
    /// </summary>
    private static string Millimetres(IReadOnlyList<double>? metres)
        => metres is { Count: > 0 }
            ? string.Join(", ", metres.Select(m => $"{UnitConvert.MetersToMm(m):0.###} mm"))
            : "unreadable";

    /// <summary>
    /// Reads the committed radius of every successful write back through the fillet definition and fails the items
    /// whose radius did not hold. Returns the per-radius measurements for the receipt.
    /// </summary>
    private static List<BatchItemMeasurement> FlagRadiiThatDidNotLand(
        IModelDoc2 topDoc, IComponent2? component, List<BatchItemResult> items,
        List<(int ItemIndex, string Name, IFeature Feature, IReadOnlyList<double> Applied)> intended,
        IReadOnlyDictionary<int, IReadOnlyList<double>?> priorByItem)
    {
        var measurements = new List<BatchItemMeasurement>(intended.Count);
        foreach (var (itemIndex, name, feature, applied) in intended)
        {
            // Indices past the list and items already failed, including those the restore pass
            // rolled back, are not read back.
            if (itemIndex >= items.Count || !items[itemIndex].Success)
            {
                continue;
            }
            // The radius is read from the committed fillet definition after the rebuild, not taken
            // from the values the write loop applied.
            var actual = FilletDefinitionIo.ReadCommittedMeters(feature, topDoc, component);
            var prior = priorByItem.TryGetValue(itemIndex, out var known) ? known : null;
            measurements.AddRange(PerRadius(name, prior, actual, applied));
            // A radius that cannot be re-read fails its item just as one that reads back different
            // from the applied value does.
            if (actual is null || !FilletRadiusTolerance.AllMatch(actual, applied))
            {
                // Items are immutable records, so the failed version replaces the entry at the
                // same index.
                items[itemIndex] = items[itemIndex] with
                {
                    Success = false,
                    ErrorType = "SILENT_FAILURE",
                    UserFacingMessage = actual is not null
                        ? $"'{name}' still measures {Millimetres(actual)} after the rebuild, " +
                          $"not the requested {Millimetres(applied)} — " +
                          "SolidWorks accepted the write and did not keep it."
                        : "'" + name + "' could not be re-read after the rebuild, so the new radius is unverified.",
                };
            }
        }
        return measurements;
    }

    /// <summary>
    /// Yields one measurement per planned radius; a single-radius fillet keeps its bare name, while
    /// a two-radius one yields "Fillet2[0]" and "Fillet2[1]".
    /// </summary>
    private static IEnumerable<BatchItemMeasurement> PerRadius(
        string name, IReadOnlyList<double>? prior, IReadOnlyList<double>? actual, IReadOnlyList<double> targets)
    {
        for (var i = 0; i < targets.Count; i++)
        {
            var label = targets.Count == 1 ? name : $"{name}[{i}]";
            yield return new BatchItemMeasurement(label, At(prior, i), At(actual, i),
                UnitConvert.MetersToMm(targets[i]), true, null);
        }
    }

    /// <summary>
    /// An index past the end gives null, so a shorter prior or actual list leaves gaps rather than
    /// throwing.
    /// </summary>
    private static double? At(IReadOnlyList<double>? meters, int index)
    {
        if (meters is null || index >= meters.Count)
        {
            return null;
        }
        return UnitConvert.MetersToMm(meters[index]);
    }

    /// <summary>
    /// Neither failure shape carries prior radii; only Failed can carry the lost-connection flag
    /// that stops the write loop.
    /// </summary>
    private static ApplyOutcome Failed(string message, bool comServerLost = false)
        => new(false, "ERROR", message, null, Array.Empty<double>(), false, ComServerLost: comServerLost);

    private static ApplyOutcome Unsupported(string message)
        => new(false, "UNSUPPORTED", message, null, Array.Empty<double>(), false);

    /// <summary>
    /// A 1 mm minimum and 3 mm maximum read "1–3 mm range", a lone minimum reads "1 mm minimum",
    /// and no limits at all read "bounds".
    /// </summary>
    private static string BoundsRangeText(SizeBounds bounds)
    {
        double? min = bounds.MinMeters is { } lo ? UnitConvert.MetersToMm(lo) : null;
        double? max = bounds.MaxMeters is { } hi ? UnitConvert.MetersToMm(hi) : null;
        return (min, max) switch
        {
            ({ } from, { } to) => $"{from:0.###}–{to:0.###} mm range",
            ({ } from, null) => $"{from:0.###} mm minimum",
            (null, { } to) => $"{to:0.###} mm maximum",
            _ => "bounds",
        };
    }

    /// <summary>
    /// Reads the fillet's definition and current radii and plans the new ones. Either the peek or the outcome that
    /// explains why the fillet cannot be edited is returned.
    /// </summary>
    private static (FilletPeek? Peek, ApplyOutcome? Failure) PeekOrFail(
        FilletTarget target, IModelDoc2 topDoc, IComponent2? component)
    {
        // Exceptions become failures instead of propagating, and ComConnectionLost.Describes
        // decides whether the write loop abandons the remaining targets.
        object definition;
        try
        {
            definition = target.Feature.GetDefinition();
        }
        catch (Exception ex)
        {
            return (null, Failed("GetDefinition threw for '" + target.Name + "': " + ex.Message,
                ComConnectionLost.Describes(ex)));
        }

        // Collection matches any type name containing "Fillet", so this check turns away features
        // whose definition is not a fillet one.
        if (!FilletRadii.IsFilletDefinition(definition))
        {
            return (null, Unsupported("'" + target.Name +
                "' exposes no fillet definition object, so its radius cannot be edited here."));
        }

        IReadOnlyList<double>? prior;
        try
        {
            prior = FilletDefinitionIo.Read(target.Feature, definition, topDoc, component);
        }
        catch (Exception ex)
        {
            return (null, Failed("Could not read the radii of '" + target.Name + "': " + ex.Message,
                ComConnectionLost.Describes(ex)));
        }

        // A null read means the definition could not be locked, which counts as a failure and not
        // an unsupported fillet.
        if (prior is null)
        {
            return (null, Failed("Could not lock '" + target.Name + "' to read its per-item radii."));
        }

        // When ShapeOf yields nothing, the shape type's default value is used.
        var shape = FilletRadii.ShapeOf(definition).GetValueOrDefault();
        return (new FilletPeek(definition, prior, FilletRadiusTargets.Resolve(
            shape, prior, target.AbsoluteRadiusMeters, target.Relative, target.Bounds, target.SweptByFilter)), null);
    }

    /// <summary>
    /// Reported as a success with BoundsCompliant true, although nothing is written.
    /// </summary>
    private static ApplyOutcome AlreadyWithinBounds(FilletTarget target, FilletPeek peek)
        => new(true, null, null, peek.PriorMeters, peek.Plan.TargetsMeters, false, true,
            $"'{target.Name}' is {Millimetres(peek.PriorMeters)} — already within the {BoundsRangeText(target.Bounds)}; left unchanged.");

    private static ApplyOutcome Corrected(
        FilletTarget target, IReadOnlyList<double> priorMeters, FilletRadiusTargets plan, bool collapsed)
    {
        // BoundsCompliant is false when bounds were given, so the loop notes the write and never
        // reports the item as already as requested; it is null otherwise.
        bool? boundsCompliant = target.Bounds.IsSpecified ? false : null;
        var note = target.Bounds.IsSpecified
            ? $"'{target.Name}' was {Millimetres(priorMeters)}, outside the {BoundsRangeText(target.Bounds)} — corrected to {Millimetres(plan.TargetsMeters)}."
            : null;
        return new ApplyOutcome(true, null, null, priorMeters, plan.TargetsMeters, collapsed, boundsCompliant, note);
    }

    /// <summary>
    /// With bounds given, a fillet whose radius already matches the planned one is reported as already within bounds
    /// instead of being written.
    /// </summary>
    private static ApplyOutcome? TryBoundsSkip(FilletTarget target, IModelDoc2 topDoc, IComponent2? component)
    {
        // Without bounds a fillet is never skipped, so a plain radius sweep writes every target
        // even when it already has that radius.
        if (!target.Bounds.IsSpecified)
        {
            return null;
        }
        // A failed peek is not skipped here; ApplyRadius peeks again and reports the failure as
        // that item's result.
        if (PeekOrFail(target, topDoc, component).Peek is not { } peek)
        {
            return null;
        }
        // A refused plan is never skipped, so ApplyRadius can report the refusal.
        if (!peek.Plan.Refused && FilletRadiusTolerance.AllMatch(peek.Plan.TargetsMeters, peek.PriorMeters))
        {
            return AlreadyWithinBounds(target, peek);
        }
        return null;
    }

    /// <summary>
    /// Writes one fillet's new radius: through its driving dimension when it has one, otherwise by leasing the
    /// fillet's definition, writing the radii and committing the definition.
    /// </summary>
    private static ApplyOutcome ApplyRadius(FilletTarget target, IModelDoc2 topDoc, IComponent2? component)
    {
        var name = target.Name;
        var feature = target.Feature;
        // The peek runs against the feature just re-resolved by the loop, not the one peeked
        // before the loop.
        var (peeked, failure) = PeekOrFail(target, topDoc, component);
        if (peeked is not { } peek)
        {
            return failure!.Value;
        }

        var plan = peek.Plan;
        var prior = peek.PriorMeters;
        if (plan.Refused)
        {
            return Unsupported("'" + name + "' was not changed: " + plan.Refusal);
        }
        // Repeats the pre-loop compliance check against the freshly read radii.
        if (target.Bounds.IsSpecified && FilletRadiusTolerance.AllMatch(plan.TargetsMeters, prior))
        {
            return AlreadyWithinBounds(target, peek);
        }

        // The dimension path sets only the first planned radius and always reports no collapse.
        var driving = FilletRadiusDimension.DrivingRadiusOf(feature, prior);
        if (driving is not null)
        {
            if (!FilletRadiusDimension.TrySet(driving, plan.TargetsMeters[0]))
            {
                return Failed($"SolidWorks refused the new radius for '{name}': its driving dimension would not move " +
                              $"from {Millimetres(prior)} to {Millimetres(plan.TargetsMeters)}. The feature is unchanged.");
            }
            return Corrected(target, prior, plan, false);
        }

        // Otherwise the fillet definition is leased; a refused lease carries its own message when
        // it has one.
        if (!FeatureDefinitionLease.TryAcquire(feature, FilletDefinitionAccessor.For(peek.Definition),
                topDoc, component, name, out var acquired, out var refusal))
        {
            return Failed(refusal?.UserFacingMessage ?? "Could not lock '" + name + "' for editing.");
        }

        // The using block disposes the lease on every return inside it, failures included.
        using (var lease = acquired)
        {
            try
            {
                FilletRadii.Write(lease, plan.TargetsMeters);
            }
            catch (Exception ex)
            {
                return Failed("COM exception modifying '" + name + "': " + ex.Message, ComConnectionLost.Describes(ex));
            }

            bool committed;
            try
            {
                committed = lease.Commit(feature);
            }
            catch (Exception ex)
            {
                return Failed("COM exception committing '" + name + "': " + ex.Message, ComConnectionLost.Describes(ex));
            }

            // A false commit leaves the item failed with the radius unchanged.
            if (!committed)
            {
                return Failed($"SolidWorks refused the edit to '{name}': ModifyDefinition returned false going from " +
                              $"{Millimetres(prior)} to {Millimetres(plan.TargetsMeters)}. It reports no reason, and " +
                              "the usual one is that the new radius does not build on this geometry — too large for the " +
                              "faces it rounds, or it would swallow a neighbouring feature. The feature is unchanged. " +
                              "Try a smaller radius for this one, or leave it out of the sweep by name.");
            }
            return Corrected(target, prior, plan, plan.CollapsedDistinctRadii);
        }
    }

    /// <summary>
    /// Fails every written fillet the batch rebuild left in a new error state and writes its prior radius back. When
    /// anything was restored the part is rebuilt again and no scan is returned; otherwise the post-rebuild scan is.
    /// </summary>
    private static RebuildErrorScan? RestoreItemsThatBrokeOnRebuild(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        IReadOnlyList<RebuildDiagnostic> errorBaseline,
        List<BatchItemResult> items,
        List<MutatedFillet> mutated)
    {
        // With nothing written there is nothing to restore; null makes the caller scan afresh.
        if (mutated.Count == 0)
        {
            return null;
        }
        var scan = FeatureErrorScanner.Scan(targetDoc);
        // A clean scan is handed back so the caller can reuse it for collateral detection.
        if (scan.Count == 0)
        {
            return scan;
        }

        var restoredAny = false;
        // Walks from the last write back to the first, so restores undo the writes in reverse
        // order.
        for (var i = mutated.Count - 1; i >= 0; i--)
        {
            var (itemIndex, name, feature, prior, _) = mutated[i];
            // Only a blocking error that is not already in the baseline counts against this
            // fillet.
            if (!HasNewBlockingError(name, errorBaseline, scan.Diagnostics))
            {
                continue;
            }

            var message = "'" + name + "' is in an error state after the batch rebuild — the new radius produced invalid geometry.";
            string rollback;
            // A rollback is tried only with a non-empty prior list of finite, positive radii;
            // otherwise the item is failed and the message says no rollback was possible.
            if (prior is { Count: > 0 } && AllUsableRadii(prior))
            {
                // Set before the attempt, so even a restore that fails leads to the extra rebuild
                // below.
                restoredAny = true;
                bool restored;
                try
                {
                    restored = FilletDefinitionIo.RestoreMeters(feature, topDoc, component, prior);
                }
                catch
                {
                    // Any exception from the restore counts as a failed restore rather than ending
                    // the pass.
                    restored = false;
                }
                rollback = restored
                    ? " The radius was restored to " + Millimetres(prior) + " and verified."
                    : " ROLLBACK FAILED: the prior radius could not be restored or verified — inspect the fillet (get_feature_dimensions) before continuing.";
            }
            else
            {
                rollback = " No rollback was possible: the prior radius could not be read before the edit.";
            }

            items[itemIndex] = items[itemIndex] with
            {
                Success = false,
                ErrorType = "FEATURE_REBUILD_ERROR",
                UserFacingMessage = message + rollback,
            };
        }

        // No restore was attempted, so the scan still reflects the part and is returned for reuse.
        if (!restoredAny)
        {
            return scan;
        }
        // The restores changed geometry, so the earlier scan is stale; returning null makes the
        // caller scan again.
        RebuildDeferral.Rebuild(topDoc);
        return null;
    }

    internal static bool HasNewBlockingError(
        string featureName, IReadOnlyList<RebuildDiagnostic> errorBaseline, IReadOnlyList<RebuildDiagnostic> after)
        => FeatureErrorAttribution.HasNewBlockingError(featureName, errorBaseline, after);

    // Usable = finite and positive.
    private static bool AllUsableRadii(IReadOnlyList<double> priorMeters)
        => priorMeters.All(r => double.IsFinite(r) && r > 0);

    // ---------------------------------------------------------------------
    // Collection
    // ---------------------------------------------------------------------

    private static Dictionary<string, IFeature> CollectFilletFeatures(IModelDoc2 doc)
    {
        // Walks the feature list from FirstFeature through GetNextFeature and keeps each feature
        // whose type name contains "Fillet" in any case.
        var result = new Dictionary<string, IFeature>(StringComparer.OrdinalIgnoreCase);
        try
        {
            for (var feature = doc.FirstFeature() as IFeature; feature is not null; feature = feature.GetNextFeature() as IFeature)
            {
                try
                {
                    var typeName = feature.GetTypeName2() ?? string.Empty;
                    if (typeName.IndexOf("Fillet", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // A feature with no name is keyed by an empty string, and a later feature
                        // with the same name under this comparer replaces the earlier one.
                        result[feature.Name ?? string.Empty] = feature;
                    }
                }
                catch { /* skip unreadable */ }
            }
        }
        catch { /* return what we have */ }
        // An exception from the walk itself returns the fillets gathered so far rather than
        // failing the batch.
        return result;
    }

    /// <summary>
    /// Resolve a fillet by name: component-rooted first, then a name scan of the part's own feature tree as a fallback.
    /// </summary>
    private static IFeature? ResolveFeature(IModelDoc2 targetDoc, IComponent2? component, string name)
    {
        // A blank name gives null, which sends the caller back to the handle collected at the
        // start.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        if (component is not null)
        {
            try
            {
                // A component, when present, is asked first; a miss or an exception falls through
                // to the part's own tree.
                IFeature? byComponent = component.FeatureByName(name);
                if (byComponent is not null)
                {
                    return byComponent;
                }
            }
            catch { /* fall through to the part-tree scan */ }
        }
        try
        {
            // The fallback compares names without regard to case and returns the first match.
            for (var feature = targetDoc.FirstFeature() as IFeature; feature is not null; feature = feature.GetNextFeature() as IFeature)
            {
                if (string.Equals(feature.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return feature;
                }
            }
        }
        catch { /* not found */ }
        return null;
    }

    /// <summary>
    /// Honours the name-glob filter, shared with the other batch tools through <see cref="FeatureNameGlob"/>.
    /// </summary>
    public static bool MatchesNameFilter(string name, string? filter)
        => FeatureNameGlob.Matches(name, filter);

    /// <summary>Everything the post-loop sweep needs about one written fillet.</summary>
    private readonly record struct MutatedFillet(int ItemIndex, string Name, IFeature Feature,
        IReadOnlyList<double>? PriorMeters, int RoundedFacesBefore);

    /// <summary>
    /// SweptByFilter is init-only and stays false for explicitly named targets.
    /// </summary>
    private readonly record struct FilletTarget(string Name, IFeature Feature, double AbsoluteRadiusMeters,
        RelativeMagnitude Relative, SizeBounds Bounds)
    {
        public bool SweptByFilter { get; init; }
    }

    /// <summary>
    /// BoundsCompliant is true when the fillet already sat within bounds and nothing was written,
    /// false when it was written to bring it within bounds, and null when no bounds were given.
    /// </summary>
    private readonly record struct ApplyOutcome(bool Success, string? ErrorType, string? Message,
        IReadOnlyList<double>? PriorMeters, IReadOnlyList<double> AppliedMeters, bool CollapsedDistinctRadii,
        bool? BoundsCompliant = null, string? BoundsNote = null, bool ComServerLost = false);

    /// <summary>
    /// Keeps the definition object from the peek so the lease path can reuse it without reading it
    /// again.
    /// </summary>
    private readonly record struct FilletPeek(object Definition, IReadOnlyList<double> PriorMeters,
        FilletRadiusTargets Plan);
}
