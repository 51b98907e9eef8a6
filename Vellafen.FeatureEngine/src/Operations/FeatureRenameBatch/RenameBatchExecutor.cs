/*
 * Renames a list of features in a part or assembly, or inside one resolved component, and records
 * a result for each item instead of stopping at the first failure. A name index of the searched
 * document's feature tree is built once. Items whose type is empty, "feature" or "auto" and whose
 * name is in that index are renamed by setting the feature name directly; all other items go
 * through FeatureRenameExecutor one at a time. Results are then tallied into counts, an error list
 * and a summary message, and earlier renames are not undone when later ones fail.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.FeatureRename;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

public sealed class RenameBatchExecutor
{
    public BatchOperationResult Execute(
        IModelDoc2? doc,
        RenameBatchSpec spec)
    {
        if (doc is null)
            return BatchOperationResult.PreconditionFailed("rename_batch requires an open document.");

        // Drawings and other document kinds are rejected before any name is touched.
        bool isPart     = DocumentContext.IsPart(doc);
        bool isAssembly = DocumentContext.IsAssembly(doc);
        if (!isPart && !isAssembly)
            return BatchOperationResult.PreconditionFailed("rename_batch requires an open Part or Assembly document.");

        // When renaming items inside a specific component, resolve the component's own model doc.
        IModelDoc2 searchDoc = doc;
        // A componentPath is only honoured in an assembly; if resolution fails the batch is
        // rejected.
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) && isAssembly)
        {
            // Only the resolved model doc is used for searching. If resolution reports an error or
            // returns no model, nothing in the batch is attempted.
            var (_, compModel, compErr) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath!);
            if (compErr is null && compModel is not null)
                searchDoc = compModel;
            else
                return BatchOperationResult.PreconditionFailed($"Could not resolve component '{spec.ComponentPath}': {compErr?.UserFacingMessage}");
        }

        // The index is built once per batch from the searched document. Lookups ignore case, so
        // "boss-extrude1" finds "Boss-Extrude1". When two features share a name, the first one met
        // in the tree is kept.
        var featureIndex   = FeatureTreeNameIndex.Build(searchDoc, out _);
        var items          = new List<BatchItemResult>(spec.Renames.Count);
        var singleExecutor = new FeatureRenameExecutor();

        foreach (var ren in spec.Renames)
        {
            // Both names are stripped of a parenthesised tree status marker, so "(-) Sketch1" is
            // looked up as "Sketch1".
            var currentName = RenameBatchInputNormalizer.StripTreeStatusPrefix(ren.CurrentName);
            var newName = RenameBatchInputNormalizer.StripTreeStatusPrefix(ren.NewName);
            var requestedType = (ren.EntityType ?? "").Trim();

            // Items with an explicit other type, and feature names missing from the index, fall
            // through to the single-item executor.
            if ((string.IsNullOrEmpty(requestedType) ||
                 requestedType.Equals("feature", StringComparison.OrdinalIgnoreCase) ||
                 requestedType.Equals("auto", StringComparison.OrdinalIgnoreCase)) &&
                featureIndex.TryGetValue(currentName, out var holder))
            {
                items.Add(ApplyFeatureNameDirect(holder, currentName, newName));
                continue;
            }

            // The single executor receives the top-level document together with ComponentPath, not
            // searchDoc. Its result is folded into the same per-item shape as direct renames.
            var r = singleExecutor.Execute(doc, new FeatureRenameSpec
            {
                FeatureName   = currentName,
                NewName       = newName,
                EntityType    = ren.EntityType,
                ComponentPath = spec.ComponentPath,
            });
            // A failed result without an error type is reported as "ERROR".
            items.Add(new BatchItemResult
            {
                TargetName         = currentName,
                Success            = r.Success,
                ErrorType          = r.Success ? null : r.ErrorType ?? "ERROR",
                UserFacingMessage  = r.Success ? null : r.UserFacingMessage,
            });
        }

        // Counting and error collection follow item order, so Errors lists failures in the order
        // the renames were given.
        int succeeded = 0, failed = 0;
        foreach (var ipr in items)
        {
            if (ipr.Success) succeeded++;
            else failed++;
        }

        var errors = new List<string>(failed);
        foreach (var fr in items)
        {
            if (!fr.Success)
                errors.Add($"{fr.TargetName}: {fr.UserFacingMessage}");
        }

        var total  = items.Count;
        string message;
        // With an empty renames list, total is 0 and the all-succeeded message is used.
        if (succeeded == total)
            message = $"All {total} item(s) renamed successfully.";
        else
            message = $"{succeeded} of {total} item(s) renamed; {failed} failed. Successful renames remain committed.";

        return new BatchOperationResult
        {
            TotalAttempted = total,
            Succeeded      = succeeded,
            Failed         = failed,
            Items          = items,
            UserFacingMessage = message,
            Errors         = errors.ToArray(),
        };
    }

    /// <summary>
    /// Renames one indexed feature in place and checks the outcome by reading the name back.
    /// </summary>
    private static BatchItemResult ApplyFeatureNameDirect(IFeature feat, string currentName, string newName)
    {
        // If the feature already carries exactly the new name (compared case-sensitively), nothing
        // is written and the item counts as a success.
        if (string.Equals(SafeName(feat, currentName), newName, StringComparison.Ordinal))
            return Ok(currentName);

        try
        {
            feat.Name = newName;
        }
        catch (Exception ex)
        {
            // An exception from the setter becomes a failed item instead of aborting the batch.
            return Fail(currentName, $"Failed to rename '{currentName}' to '{newName}': {ex.Message}");
        }

        // The read-back falls back to an empty string when reading fails, which then fails the
        // comparison. The comparison ignores case, so a name accepted with different letter case
        // still passes.
        var after = SafeName(feat, "");
        if (!string.Equals(after, newName, StringComparison.OrdinalIgnoreCase))
            return Fail(currentName, $"SolidWorks did not accept the name '{newName}' for '{currentName}' (current name is still '{after}').");

        return Ok(currentName);
    }

    private static BatchItemResult Ok(string name) =>
        new() { TargetName = name, Success = true };

    private static BatchItemResult Fail(string name, string message) =>
        new() { TargetName = name, Success = false, ErrorType = "ERROR", UserFacingMessage = message };

    /// <summary>
    /// Reading Name can throw on some features. The fallback is returned in that case and when the
    /// name is null.
    /// </summary>
    private static string SafeName(IFeature feat, string fallback)
    {
        try { return feat.Name ?? fallback; }
        catch { return fallback; }
    }
}
