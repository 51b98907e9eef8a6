using System.Diagnostics;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Configuration;
using Vellafen.FeatureEngine.Operations.DimensionEdit;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ConfigureVariants;

/// <summary>
/// Table-driven creation of configuration variants. For each
/// <see cref="ConfigVariant"/>: create-or-reuse a configuration through
/// <see cref="ManageConfigurationExecutor"/>, then set <see cref="ConfigureVariantsSpec.DimensionName"/>
/// through <see cref="DimensionEditExecutor"/> with <c>configuration</c> scoping.
/// <c>replaceExisting</c> removes every pre-existing configuration that is NOT in the new
/// list after the sweep.
/// </summary>
public sealed class ConfigureVariantsExecutor
{
    public BatchOperationResult Execute(IModelDoc2 doc, ConfigureVariantsSpec spec)
    {
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
        {
            return BatchOperationResult.NoTargetsFound(FeatureEngineErrors.RequiresPartOrAssembly("configure_variants"));
        }

        IModelDoc2 workingDoc = doc;
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            if (!DocumentContext.IsAssembly(doc))
            {
                return BatchOperationResult.NoTargetsFound(
                    "componentPath was provided but the active document is not an Assembly. " +
                    "Open the part directly or remove componentPath.");
            }

            var resolved = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (resolved.Item3 is not null)
            {
                return BatchOperationResult.NoTargetsFound(resolved.Item3.UserFacingMessage ?? "Could not resolve component.");
            }

            workingDoc = resolved.Item2;
        }

        var sw = Stopwatch.StartNew();
        var items = new List<BatchItemResult>(spec.Variants.Count);

        var warnings = new List<string>();
        // Read once before the sweep; this snapshot decides both which variants are reused and
        // which configurations replace mode may remove.
        IReadOnlyList<string> existingNames = ReadConfigurationNames(workingDoc);
        var existingSet = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        // An empty string means the active configuration could not be read; the plan then neither
        // switches nor restores.
        string originalActive = ReadActiveConfigurationName(workingDoc);

        // Items for variants skipped after a stop are added through items.Add, so items can still
        // be non-empty when the loop ends early.
        foreach (ConfigVariant variant in BatchSteps.UntilStopped(spec.Variants, "configure_variants", v => v.Name, items.Add))
        {
            var variantWatch = Stopwatch.StartNew();
            IOperationResult result;
            try
            {
                result = CreateAndSetVariant(workingDoc, spec, variant, existingSet);
            }
            catch (Exception ex)
            {
                // An exception from one variant becomes that variant's failure and the remaining
                // variants still run.
                result = OperationResult.Error($"configuration '{variant.Name}': {ex.Message}");
            }

            items.Add(new BatchItemResult
            {
                TargetName = variant.Name,
                Success = result.Success,
                ErrorType = result.Success ? null : result.ErrorType ?? "ERROR",
                UserFacingMessage = result.Success
                    ? $"'{variant.Name}' set to {UnitConvert.MetersToMm(variant.ValueMeters):0.###} mm."
                    : result.UserFacingMessage,
                DurationMs = variantWatch.ElapsedMilliseconds,
            });
        }

        // Sweeping changes active configuration. Restore the user's original before any
        // replaceExisting deletion and before returning so nothing is left switched.
        int createdCount = items.Count(i => i.Success);
        // Only variants that succeeded count as survivors, so a variant whose add or value set
        // failed is never chosen as the active configuration before deletions.
        ConfigureVariantsExecutor.ActiveConfigurationPlan plan =
            PlanActiveConfiguration(originalActive, spec.Variants.Select(v => v.Name).ToList(), items.Where(i => i.Success).Select(i => i.TargetName).ToList(), spec.ReplaceExisting);

        // With replaceExisting and an original active configuration not in the new list, switching
        // to a created variant first means the deletions below never have to remove the
        // configuration that is currently shown.
        if (!string.IsNullOrWhiteSpace(plan.ActivateBeforeSweep))
        {
            try { workingDoc.ShowConfiguration2(plan.ActivateBeforeSweep); } catch { /* best effort */ }
        }

        if (spec.ReplaceExisting)
        {
            // If nothing was created, deleting the old configurations would leave the document
            // with only what existed before minus the replaced ones, so removal is skipped
            // entirely.
            if (createdCount == 0)
            {
                warnings.Add("Replace skipped: no variant was created, so no existing configuration was removed.");
            }
            else
            {
                var newSet = new HashSet<string>(spec.Variants.Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
                int removed = 0;
                // Only names read before the sweep are candidates, so configurations created in
                // this call are never deleted here; comparison is case-insensitive, matching the
                // existing-name set.
                foreach (string name in existingNames)
                {
                    if (newSet.Contains(name))
                    {
                        continue;
                    }

                    var deletion = new ManageConfigurationExecutor().Execute(workingDoc, new ManageConfigurationSpec
                    {
                        Action = ConfigurationAction.Delete,
                        Name = name,
                    });

                    if (deletion.Success)
                    {
                        removed++;
                    }
                    else
                    {
                        warnings.Add($"Could not remove existing configuration '{name}': {deletion.UserFacingMessage}");
                    }
                }

                if (removed > 0)
                {
                    warnings.Add($"Replaced existing configurations: removed {removed} not in the new list.");
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(plan.RestoreAfterSweep))
        {
            try { workingDoc.ShowConfiguration2(plan.RestoreAfterSweep); } catch { /* best effort */ }
        }

        sw.Stop();

        // Checked after the restore so the active configuration is put back even when nothing was
        // processed.
        if (items.Count == 0)
        {
            return BatchOperationResult.NoTargetsFound("No variants were provided.");
        }

        var tallied = BatchOperationResult.Tallied(items, BatchSubject.Configuration, 1,
            _ => VariantsPresenceReceipt(workingDoc, items));
        return tallied with
        {
            DurationMs = sw.ElapsedMilliseconds,
            UserFacingMessage = tallied.UserFacingMessage
                + $" Dimension: '{spec.DimensionName}'" + (spec.ReplaceExisting ? " (replace mode)." : "."),
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Where to put the active configuration before the sweep and whether/where to put it
    /// back after.
    /// </summary>
    internal readonly record struct ActiveConfigurationPlan(string? ActivateBeforeSweep, string? RestoreAfterSweep);

    /// <summary>
    /// Decides how to keep the user's active configuration stable across a sweep that
    /// calls <c>ShowConfiguration2</c> per variant. Without this guard the sweep leaves
    /// the model parked on the last variant and, with replaceExisting, the user's original
    /// active configuration may be one about to be deleted. Pure.
    /// </summary>
    internal static ActiveConfigurationPlan PlanActiveConfiguration(
        string originalActive,
        IReadOnlyList<string> requestedNames,
        IReadOnlyList<string> createdNames,
        bool replaceExisting)
    {
        if (string.IsNullOrWhiteSpace(originalActive))
        {
            return new ActiveConfigurationPlan(null, null);
        }

        // Without replace mode, or when nothing was created, no configuration can be deleted, so
        // the original is simply restored.
        if (!replaceExisting || createdNames.Count == 0)
        {
            return new ActiveConfigurationPlan(null, originalActive);
        }

        bool originalRequested = requestedNames.Any(n =>
            string.Equals(n, originalActive, StringComparison.OrdinalIgnoreCase));

        if (!originalRequested)
        {
            // Example: original "Default" not requested, created ["A", "B"]: "A" is shown before
            // deletions and stays active afterward, because "Default" is about to be removed.
            string survivor = createdNames[0];
            return new ActiveConfigurationPlan(survivor, survivor);
        }

        // The user's active configuration is itself in the new list, so it survives the
        // replace. Restore it after cleanup.
        return new ActiveConfigurationPlan(null, originalActive);
    }

    // Present ⇔ enumerated in the document's configurations, read back after the sweep
    // (and the active configuration's restore). A removed configuration must read
    // "absent" in every state, so this reads the configuration set, not per-configuration
    // state queries.
    private static MutationReceipt VariantsPresenceReceipt(IModelDoc2 doc, List<BatchItemResult> items)
    {
        var present = new HashSet<string>(ReadConfigurationNames(doc), StringComparer.OrdinalIgnoreCase);
        IEnumerable<ValueReadback> readbacks = items
            .Where(i => i.Success)
            .Select(i => new ValueReadback(i.TargetName, "absent", present.Contains(i.TargetName) ? i.TargetName : "absent", i.TargetName, false));
        return ValueReadbackEvidence.Receipt("configure_variants", "configuration", readbacks);
    }

    private static IOperationResult CreateAndSetVariant(
        IModelDoc2 workingDoc,
        ConfigureVariantsSpec spec,
        ConfigVariant variant,
        HashSet<string> existingSet)
    {
        bool createdNew = false;
        // existingSet is shared across variants and updated here, so a repeated name in the list
        // is reused on its second occurrence rather than added twice.
        if (!existingSet.Contains(variant.Name))
        {
            IOperationResult created = new ManageConfigurationExecutor().Execute(workingDoc, new ManageConfigurationSpec
            {
                Action = ConfigurationAction.Add,
                Name = variant.Name,
            });

            // The add can report failure while still creating the configuration. Verify by
            // enumerating before treating a failure as fatal.
            if (!created.Success && !ReadConfigurationNames(workingDoc).Any(n =>
                    string.Equals(n, variant.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return OperationResult.Error($"could not create configuration '{variant.Name}': {created.UserFacingMessage}");
            }

            existingSet.Add(variant.Name);
            createdNew = true;
        }

        IOperationResult setResult = new DimensionEditExecutor().Execute(workingDoc, new DimensionEditSpec
        {
            DimensionName = spec.DimensionName,
            ValueMeters = variant.ValueMeters,
            Configuration = variant.Name,
            FeatureScope = spec.FeatureScope,
            ComponentPath = null,
        });

        if (setResult.Success)
        {
            return setResult;
        }

        // A configuration this call created did not get its value; remove it rather than
        // leaving a silently broken variant.
        if (createdNew)
        {
            new ManageConfigurationExecutor().Execute(workingDoc, new ManageConfigurationSpec
            {
                Action = ConfigurationAction.Delete,
                Name = variant.Name,
            });
            existingSet.Remove(variant.Name);
        }

        return OperationResult.Error($"'{variant.Name}': the value could not be set: {setResult.UserFacingMessage}" +
            (createdNew ? " The configuration this call created was removed again." : ""));
    }

    private static IReadOnlyList<string> ReadConfigurationNames(IModelDoc2 doc)
        => Shared.ConfigurationNameReader.Read(doc);

    private static string ReadActiveConfigurationName(IModelDoc2 doc)
    {
        try
        {
            // Any failure or null along the chain yields an empty string rather than an exception.
            return doc.ConfigurationManager?.ActiveConfiguration?.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
