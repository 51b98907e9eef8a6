using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.FeatureDelete;

/// <summary>
/// Deletes a named feature from the open Part or Assembly, or reverts the most recently
/// created user feature of a Part.
///
/// Deletion semantics:
///   • Selects the feature and calls DeleteSelection2. A named delete_feature call also
///     removes the absorbed sub-features (its embedded sketch); revert_last_step does not.
///     DeleteSelection2 can report success while the feature is still in the tree, so the
///     outcome is verified against the feature tree afterwards, with one retry after the
///     model's UI state has been reset.
///   • Default features are protected — callers get a PreconditionFailed result rather
///     than a cryptic SolidWorks error.
///   • revert_last_step finds and deletes the most recently created user feature,
///     providing a lightweight undo path between dispatch calls.
///
/// Every outcome is self-reporting: after the SolidWorks delete the document is rebuilt
/// and walked again, so the caller learns exactly which features were removed and whether
/// the delete left any dependent feature in an error state.
/// </summary>
public sealed class FeatureDeleteExecutor
{
    /// <summary>
    /// Top-level nodes with this type name are assembly components; their sub-features are not
    /// walked, so a component's internals never enter the snapshots or the name lookup.
    /// </summary>
    private const string ComponentNodeTypeName = "Reference";

    public IOperationResult Execute(IModelDoc2? doc, FeatureDeleteSpec spec)
    {
        if (doc is null)
        {
            return OperationResult.PreconditionFailed("No SolidWorks document is currently open.", "");
        }

        bool isPart     = DocumentContext.IsPart(doc);
        bool isAssembly = DocumentContext.IsAssembly(doc);

        if (!isPart && !isAssembly)
        {
            return OperationResult.PreconditionFailed(
                FeatureEngineErrors.RequiresPartOrAssembly("delete_feature / revert_last_step"),
                "");
        }

        // Without a component path, or when the resolver returns no sub-document, the operation
        // runs against the top-level document itself.
        IModelDoc2 operationDoc = doc;
        if (isAssembly && !string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            var (component, subDoc, compErr) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath!);
            if (compErr is not null)
            {
                return compErr;
            }

            if (subDoc is not null)
            {
                operationDoc = subDoc;
            }
        }

        var stopwatch = Stopwatch.StartNew();
        IFeature feat;

        if (spec.RevertLast)
        {
            if (!DocumentContext.IsPart(operationDoc))
            {
                return OperationResult.PreconditionFailed(
                    "revert_last_step is only available in a Part document — the last node in an " +
                    "assembly tree may be a mate or component, not the step you created.",
                    "Use delete_feature with the exact feature name to remove an assembly feature.");
            }

            // Only top-level nodes are considered, so an absorbed sketch is never picked as the
            // step to revert.
            IFeature? last = FindLastDeletableFeature(operationDoc);
            if (last is null)
            {
                return OperationResult.PreconditionFailed(
                    "Nothing to revert — the document has no user-created feature to remove.",
                    "There is no prior build step to undo; proceed with the next step instead.");
            }

            feat = last;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(spec.FeatureName))
            {
                return OperationResult.ValidationFailed(
                    "delete_feature requires a non-empty featureName.");
            }

            var (found, allNames) = FindByName(operationDoc, spec.FeatureName!);
            if (found is null)
            {
                string suggestion = BuildSuggestion(spec.FeatureName!, allNames);
                return OperationResult.Error($"Feature '{spec.FeatureName}' was not found. {suggestion}");
            }

            // Reference planes are classified by their position among RefPlane nodes, not by name
            // alone, so a renamed default plane stays protected.
            if (FeatureDeleteClassifier.IsProtected(SafeTypeName(found), found.Name, RefPlaneOrdinalOf(operationDoc, found)))
            {
                return OperationResult.PreconditionFailed(
                    $"'{found.Name}' is a default feature and cannot be deleted.",
                    "Only user-created features (sketches, extrudes, cuts, fillets, holes) can be deleted.");
            }

            feat = found;
        }

        // Prefer the tree's own name over the requested one, so the post-delete existence check
        // matches the node actually selected (the request may carry a status prefix).
        string targetName = feat.Name ?? spec.FeatureName ?? "feature";

        // The tree before the delete — the yardstick the outcome report is measured against —
        // and the error baseline the rebuild outcome is evaluated against.
        IReadOnlyList<string> beforeNames = SnapshotFeatureNames(operationDoc);
        // Captured before the delete so that errors already present are not blamed on this delete.
        IReadOnlyList<RebuildDiagnostic> errorBaseline = FeatureErrorScanner.Scan(operationDoc).Diagnostics;

        // revert_last_step removes a committed step without taking absorbed sub-features
        // along. A named delete_feature call targets a specific feature and also removes
        // its absorbed sub-features.
        int deleteOption = FeatureDeleteOptions.For(spec.RevertLast ? AbsorbedSubFeatures.Keep : AbsorbedSubFeatures.Remove);

        try
        {
            // Clear first: Select2 with append=false replaces the selection, but any stale
            // selection would otherwise widen what DeleteSelection2 removes.
            operationDoc.ClearSelection2(true);

            bool selected = feat.Select2(false, 0);
            if (!selected)
            {
                return OperationResult.Error($"Could not select feature '{targetName}' for deletion.");
            }

            bool deleteSucceeded = operationDoc.Extension.DeleteSelection2(deleteOption);
            // Cleared right after the delete so the rebuild and the retry start with no live
            // selection.
            operationDoc.ClearSelection2(true);

            // Rebuild before walking, otherwise the walk can still list nodes the delete removed.
            RebuildDeferral.RebuildForReadBack(operationDoc);
            IReadOnlyList<string> afterNames = SnapshotFeatureNames(operationDoc);
            // Existence is judged by name, case-insensitively, matching the comparer used when the
            // snapshots were built.
            bool stillExists = afterNames.Contains(targetName, StringComparer.OrdinalIgnoreCase);

            if (!deleteSucceeded || stillExists)
            {
                // A modal state (an open sketch-edit session, or live selection) makes
                // SolidWorks silently ignore a delete — the API reports success while the
                // tree is unchanged. Close the edit session, clear the selection and
                // retry once before reporting the failure.
                ModelUiStateReset.ToNeutral(operationDoc);
                // If the feature cannot be reselected, no retry happens and the original failure
                // stands.
                if (feat.Select2(false, 0))
                {
                    deleteSucceeded = operationDoc.Extension.DeleteSelection2(deleteOption);
                    operationDoc.ClearSelection2(true);
                    RebuildDeferral.RebuildForReadBack(operationDoc);
                    afterNames = SnapshotFeatureNames(operationDoc);
                    stillExists = afterNames.Contains(targetName, StringComparer.OrdinalIgnoreCase);
                }
            }

            // Both checks matter: a reported failure fails even if the name vanished, and a
            // reported success fails if the name remains.
            if (!deleteSucceeded || stillExists)
            {
                return OperationResult.SilentFailure(
                    $"DeleteSelection2 reported no change for '{targetName}', including after the " +
                    "open sketch-edit session was closed, the selection cleared and the delete " +
                    "retried. The feature is referenced by something that blocks removal — inspect " +
                    "it with get_dependencies before retrying.");
            }

            RebuildErrorScan walk = FeatureErrorScanner.Scan(operationDoc);
            RebuildOutcome outcome = RebuildOutcomeEvaluator.Evaluate(errorBaseline, walk.Diagnostics, targetName);

            // Only errors new relative to the baseline are listed, so a delete in an already
            // broken model does not report old errors as its own.
            var erroredFeatures = outcome.CreatedFeatureErrors.Concat(outcome.NewOtherPartErrors)
                                         .Select(d => d.FeatureName)
                                         .ToList();

            FeatureDeleteReport.Result report = FeatureDeleteReport.Build(
                beforeNames: beforeNames,
                afterNames: afterNames,
                targetName: targetName,
                newlyErroredFeatures: erroredFeatures,
                revertLast: spec.RevertLast,
                componentPath: spec.ComponentPath);

            stopwatch.Stop();
            return new OperationResult
            {
                Success = true,
                FeatureName = targetName,
                FeatureCountDelta = afterNames.Count - beforeNames.Count,
                DurationMs = stopwatch.ElapsedMilliseconds,
                UserFacingMessage = report.UserFacingMessage,
                Warnings = walk.IncompletenessNote is { } note
                    ? report.Warnings.Append(note).ToList()
                    : report.Warnings,
                Details = new Dictionary<string, object?>
                {
                    ["removedFeatures"] = report.RemovedFeatures,
                    ["erroredDependents"] = erroredFeatures,
                }
            };
        }
        catch (Exception ex)
        {
            // Any COM exception lands here, including one after the delete went through, so the
            // tree may already have changed.
            return OperationResult.Error($"Delete failed for '{targetName}': {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Feature enumeration
    // ------------------------------------------------------------------

    private static IEnumerable<(IFeature Feature, string Name)> EnumerateFeatures(IModelDoc2 doc)
    {
        var result = new List<(IFeature, string)>();
        // Names are deduplicated case-insensitively; a later node sharing an earlier node's name
        // is dropped, so name lookup always resolves to the first occurrence.
        var seen   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            IFeature? top = doc.FirstFeature() as IFeature;
            while (top is not null)
            {
                string name = top.Name;
                if (!string.IsNullOrEmpty(name) && seen.Add(name))
                {
                    result.Add((top, name));
                }

                if (!string.Equals(SafeTypeName(top), ComponentNodeTypeName, StringComparison.OrdinalIgnoreCase))
                {
                    IFeature? sub = top.GetFirstSubFeature() as IFeature;
                    while (sub is not null)
                    {
                        string subName = sub.Name;
                        if (!string.IsNullOrEmpty(subName) && seen.Add(subName))
                        {
                            result.Add((sub, subName));
                        }

                        sub = sub.GetNextSubFeature() as IFeature;
                    }
                }

                top = top.GetNextFeature() as IFeature;
            }
        }
        catch
        {
            // Return whatever we managed to enumerate before the exception.
        }

        return result;
    }

    /// <summary>All feature and sub-feature names in the document, in tree order.</summary>
    private static List<string> SnapshotFeatureNames(IModelDoc2 doc)
    {
        var names = new List<string>();
        foreach (var (_, name) in EnumerateFeatures(doc))
        {
            names.Add(name);
        }
        return names;
    }

    // ------------------------------------------------------------------
    // Revert-last-step: walk the feature tree from top to find the last
    // user-created feature (skipping all protected defaults).
    // ------------------------------------------------------------------

    private static IFeature? FindLastDeletableFeature(IModelDoc2 doc)
    {
        IFeature? last = null;
        // Counts RefPlane nodes seen so far; it is passed only for planes, with -1 for everything
        // else.
        int refPlaneOrdinal = 0;

        IFeature? cur = doc.FirstFeature() as IFeature;
        while (cur is not null)
        {
            string type = SafeTypeName(cur);
            bool isRefPlane = string.Equals(type, "RefPlane", StringComparison.OrdinalIgnoreCase);

            // Later candidates overwrite earlier ones, so the final candidate in tree order wins.
            if (FeatureDeleteClassifier.IsRevertCandidate(type, cur.Name, isRefPlane ? refPlaneOrdinal : -1))
            {
                last = cur;
            }

            if (isRefPlane)
            {
                refPlaneOrdinal++;
            }

            cur = cur.GetNextFeature() as IFeature;
        }

        return last;
    }

    /// <summary>
    /// Returns the zero-based position of the plane among top-level RefPlane nodes, or -1 when the
    /// target is not a plane or is not found.
    /// </summary>
    private static int RefPlaneOrdinalOf(IModelDoc2 doc, IFeature target)
    {
        if (!string.Equals(SafeTypeName(target), "RefPlane", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        string targetName = target.Name ?? "";
        int ordinal = 0;
        for (IFeature? cur = doc.FirstFeature() as IFeature; cur is not null; cur = cur.GetNextFeature() as IFeature)
        {
            if (!string.Equals(SafeTypeName(cur), "RefPlane", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(cur.Name ?? "", targetName, StringComparison.OrdinalIgnoreCase))
            {
                return ordinal;
            }

            ordinal++;
        }

        return -1;
    }

    private static string SafeTypeName(IFeature feat)
    {
        // A failing or null type name becomes empty, which matches no type check and so counts as
        // a non-component and non-plane.
        try { return feat.GetTypeName2() ?? ""; }
        catch { return ""; }
    }

    // ------------------------------------------------------------------
    // Name lookup
    // ------------------------------------------------------------------

    private static (IFeature? feature, List<string> allNames) FindByName(IModelDoc2 doc, string targetName)
    {
        var allNames = new List<string>();
        IFeature? found = null;
        // Both sides have the status prefix stripped, so a name copied with or without the prefix
        // finds the same node.
        string stripped = SketchTreeHelper.StripSwStatusPrefix(targetName ?? string.Empty);

        foreach (var (feat, name) in EnumerateFeatures(doc))
        {
            if (found is null &&
                string.Equals(SketchTreeHelper.StripSwStatusPrefix(name), stripped, StringComparison.OrdinalIgnoreCase))
            {
                found = feat;
            }

            // All names are collected even after a match, since the same list feeds the suggestion
            // text.
            allNames.Add(name);
        }

        return (found, allNames);
    }

    private static string BuildSuggestion(string requested, List<string> allNames)
    {
        if (allNames.Count == 0)
        {
            return "No features found. Call list_features() to verify.";
        }

        string stripped = StripSwStatusPrefix(requested);
        // Uses up to the first four characters, e.g. "Boss-Extrude3" yields "Boss"; at most five
        // matches are shown.
        string prefix = stripped[..Math.Min(4, stripped.Length)];
        var similar = prefix.Length == 0
            ? new List<string>()
            : allNames.FindAll(n => StripSwStatusPrefix(n).StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        return similar.Count > 0
            ? $"Did you mean: {string.Join(", ", similar.GetRange(0, Math.Min(5, similar.Count)))}? " +
              "Call list_features() to see all names."
            : "Call list_features() to see all feature names.";
    }

    private static string StripSwStatusPrefix(string name) =>
        SketchTreeHelper.StripSwStatusPrefix(name);
}

/// <summary>
/// Self-reporting deletion: the tree before the delete, the tree after it (rebuilt and
/// walked again), and — once the removed feature's own name is discounted — the exact
/// list of features that vanished with it (its sketch, and any step built on top of it)
/// together with whether the delete left a dependent in an error state.
/// </summary>
public static class FeatureDeleteReport
{
    public sealed record Result(
        IReadOnlyList<string> RemovedFeatures,
        IReadOnlyList<string> Warnings,
        string UserFacingMessage);

    public static Result Build(
        IReadOnlyCollection<string> beforeNames,
        IReadOnlyCollection<string> afterNames,
        string targetName,
        IReadOnlyCollection<string> newlyErroredFeatures,
        bool revertLast,
        string? componentPath)
    {
        // Null inputs are treated as empty rather than throwing.
        var afterSet = new HashSet<string>(afterNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var removed = new List<string>();
        foreach (string name in beforeNames ?? Array.Empty<string>())
        {
            // A name that reappears in the after-tree counts as kept, even if the node is a
            // different one.
            if (!string.IsNullOrEmpty(name) && !afterSet.Contains(name))
            {
                removed.Add(name);
            }
        }

        // Everything that vanished besides the feature the caller asked to delete is a
        // dependent it took with it — typically the absorbed sketch, and any later step
        // that was built on the deleted feature and could not survive without it.
        var removedDependents = removed
            .Where(n => !string.Equals(n, targetName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var erroredTouched = (newlyErroredFeatures ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        string verb = revertLast ? "Reverted last step — deleted" : "Deleted";
        string where = !string.IsNullOrWhiteSpace(componentPath)
            ? $" in component '{componentPath}'"
            : "";
        string subject = string.IsNullOrWhiteSpace(targetName) ? "the feature" : $"**{targetName}**";
        string sketchNote = revertLast ? "" : " (including its absorbed sketch)";

        var message = new System.Text.StringBuilder();
        message.Append($"{verb} {subject}{where}{sketchNote}.");
        if (removedDependents.Count > 0)
        {
            message.Append(
                $" This also removed {removedDependents.Count} dependent feature(s) that " +
                $"referenced it: {string.Join(", ", removedDependents)}.");
        }

        var warnings = new List<string>();
        if (erroredTouched.Count > 0)
        {
            warnings.Add(
                $"{erroredTouched.Count} feature(s) are in an error state after the delete " +
                $"(they likely depended on what was removed): {string.Join(", ", erroredTouched)}. " +
                "Inspect the feature tree before building further.");
            message.Append(
                " WARNING: the delete left dependent feature(s) in an error state — the " +
                "tree is NOT clean; review it before proceeding.");
        }
        else
        {
            // With no errored features, the wording only distinguishes whether dependents went
            // along with the target.
            message.Append(removedDependents.Count > 0
                ? " No feature is left in an error state."
                : " The feature tree is back to the prior state.");
        }

        return new Result(removed, warnings, message.ToString());
    }
}
