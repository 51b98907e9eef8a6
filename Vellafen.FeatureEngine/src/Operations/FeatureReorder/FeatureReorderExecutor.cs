namespace Vellafen.FeatureEngine.Operations.FeatureReorder;

using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

/// <summary>
/// Executes ReorderFeature against a Part or Assembly via the unified-engine base.
/// </summary>
public sealed class FeatureReorderExecutor : FeatureOperatorBase<FeatureReorderSpec>
{
    // Move locations passed to IModelDocExtension.ReorderFeature.
    private const int MoveToEnd = 1;
    /// <summary>
    /// Move-location values handed straight to ReorderFeature; changing them changes what
    /// SolidWorks does with the move.
    /// </summary>
    private const int MoveBefore = 2;
    private const int MoveAfter = 3;
    private const int MoveToTop = 4;

    /// <summary>
    /// Document-type and sketch checks run only when a document is supplied; with doc null this
    /// always returns Ok.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, FeatureReorderSpec spec)
    {
        if (doc is not null)
        {
            bool isPart = DocumentContext.IsPart(doc);
            bool isAsm = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAsm)
                return PreconditionResult.Fail(FeatureEngineErrors.RequiresPartOrAssembly("reorder_feature"),
                    "Open or activate a Part or Assembly document, then retry.");
            // Reordering is refused while a sketch is being edited.
            var stateCheck = DocumentContext.RequireNoActiveSketch(doc, "reorder_feature");
            if (!stateCheck.IsMet) return stateCheck;
        }
        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(FeatureReorderSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
            return OperationResult.ValidationFailed(
                "reorder_feature: featureName is required (the name of the feature to move).");

        // Only relative moves need an anchor; top and end may omit it.
        if (spec.Position is "before" or "after")
        {
            if (string.IsNullOrWhiteSpace(spec.TargetFeatureName))
                return OperationResult.ValidationFailed(
                    $"reorder_feature: targetFeatureName is required when position='{spec.Position}'. " +
                    "Provide the name of the anchor feature.");
        }

        // Self-anchoring is rejected case-insensitively, matching how names are looked up in the
        // tree.
        if (!string.IsNullOrWhiteSpace(spec.TargetFeatureName) &&
            spec.FeatureName.Equals(spec.TargetFeatureName, StringComparison.OrdinalIgnoreCase))
            return OperationResult.ValidationFailed(
                $"reorder_feature: featureName and targetFeatureName are the same " +
                $"('{spec.FeatureName}'). Nothing to move.");

        return null;
    }

    /// <summary>
    /// Runs the preconditions with no document, so only spec-independent checks apply; useful
    /// before any document is open.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(FeatureReorderSpec spec) =>
        CheckPreconditions(doc: null, spec);

    public IOperationResult? ValidateSpecPublic(FeatureReorderSpec spec) =>
        ValidateSpec(spec);

    protected override IOperationResult ExecuteCore(IModelDoc2? doc, FeatureReorderSpec spec)
    {
        // The base is relied on to supply a document here; ExecuteCore does not guard against
        // null.
        var targetDoc = doc!;
        IComponent2? componentScope = null;
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            var (targetComponent, componentDoc, result) =
                AssemblyComponentResolver.Resolve(doc, spec.ComponentPath!);
            if (result is not null) return result;
            // From here on, every lookup and the move itself use the component's document, not the
            // assembly.
            targetDoc = componentDoc!;
            componentScope = targetComponent;
        }
        // ── Verify both feature names exist before calling ReorderFeature ──
        // ReorderFeature on a non-existent name silently returns true — always pre-check.
        // Scan once so we both verify and gather available names for any error message.
        var (foundFeature, foundTarget, allNames) =
            VerifyFeatureNames(targetDoc, spec.FeatureName, spec.TargetFeatureName);

        if (!foundFeature)
        {
            // allNames comes from the same scan, so suggestions reflect the tree that was just
            // checked.
            var sugg = BuildSuggestion(spec.FeatureName, allNames);
            return OperationResult.PreconditionFailed(
                $"Feature '{spec.FeatureName}' was not found in the FeatureManager design tree. " +
                $"{sugg}Use list_features() to see all available feature names.",
                $"Call list_features() to find the exact feature name, then retry.");
        }

        // foundTarget is already true when no target was given, but the explicit blank check also
        // covers an empty or whitespace target.
        if (!string.IsNullOrWhiteSpace(spec.TargetFeatureName) && !foundTarget)
        {
            var sugg = BuildSuggestion(spec.TargetFeatureName!, allNames);
            return OperationResult.PreconditionFailed(
                $"Target feature '{spec.TargetFeatureName}' was not found in the FeatureManager design tree. " +
                $"{sugg}Use list_features() to see all available feature names.",
                $"Call list_features() to find the exact target feature name, then retry.");
        }

        // Refuse up front when the move would contradict the dependency DAG.
        // SolidWorks' ReorderFeature silently accepts these and the document never changes.
        var blockage = ReorderDependencyDiagnosis.Diagnose(
            targetDoc, spec.FeatureName, spec.TargetFeatureName, spec.Position);
        if (blockage.Blocks)
        {
            return OperationResult.PreconditionFailed(
                $"reorder_feature: '{spec.FeatureName}' cannot move {spec.Position} " +
                $"'{spec.TargetFeatureName}'. {blockage.Chain}",
                "Pick an anchor outside that dependency chain, or change the dependency first. " +
                "Do NOT retry with emit_solidworks_macro.");
        }

        // Translate position string to the SolidWorks move-location value.
        int positionInt = spec.Position switch
        {
            "before" => MoveBefore,
            "after"  => MoveAfter,
            "top"    => MoveToTop,
            "end"    => MoveToEnd,
            _        => MoveBefore,
        };

        // For top and end, targetName must be empty string
        string anchorName = (positionInt == MoveToTop || positionInt == MoveToEnd)
            ? string.Empty
            : spec.TargetFeatureName ?? string.Empty;

        // Determine current position before reorder (for the success message)
        int positionBefore = FindFeaturePosition(targetDoc, spec.FeatureName);

        // ReorderFeature is on IModelDocExtension, not IModelDoc2.
        bool ok;
        try
        {
            var ext = targetDoc.Extension;
            if (ext is null)
                return OperationResult.Error("reorder_feature: failed to obtain IModelDocExtension from the document.", 0);
            ok = ext.ReorderFeature(spec.FeatureName, anchorName, positionInt);
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"reorder_feature: ReorderFeature threw an exception: {ex.Message}", 0);
        }

        if (!ok)
            return ReorderFailed(targetDoc, spec);

        // Read back after the move; both the ordering check and the success message use this
        // value.
        int positionAfter = FindFeaturePosition(targetDoc, spec.FeatureName);

        // Verify the requested relative ORDER took, not just that the call returned
        // true. Before/after are relative moves — an accepted call can still leave the
        // feature where it was when SolidWorks treats it as a no-op for a cycle it didn't
        // block. For top/end the target is empty, so there is
        // nothing to verify the relative order against.
        var silentFailure = CheckRequestedOrdering(targetDoc, spec, positionAfter);
        if (silentFailure is not null) return silentFailure;

        string locationDesc = spec.Position switch
        {
            "before" => $"before '{spec.TargetFeatureName}'",
            "after"  => $"after '{spec.TargetFeatureName}'",
            "top"    => "to the top of the tree",
            "end"    => "to the end of the tree",
            _        => spec.Position,
        };

        string componentScopeNote = componentScope is not null
            ? $" (component: {spec.ComponentPath})" : string.Empty;
        return new OperationResult
        {
            Success = true,
            FeatureName = spec.FeatureName,
            Details = new Dictionary<string, object?>
            {
                { "fromPosition", positionBefore },
                { "toPosition",   positionAfter },
            },
            UserFacingMessage =
                $"**{spec.FeatureName}** moved {locationDesc} in the feature tree{componentScopeNote}. " +
                $"(Position: {positionBefore} → {positionAfter})",
            MutationReceipt = ValueReadbackEvidence.Receipt("reorder_feature", quantity: "tree order", new[]
            {
                new ValueReadback(spec.FeatureName, $"position {positionBefore}",
                    ObservedOrdering(targetDoc, spec, positionAfter, locationDesc), locationDesc, true),
            }),
        };
    }

    /// <summary>The tree order actually observed. When the requested relative order holds,
    /// the location description is returned; otherwise the moved feature's
    /// <c>position N</c> against the anchor <c>at M</c>.</summary>
    private static string ObservedOrdering(
        IModelDoc2 targetDoc, FeatureReorderSpec spec, int positionAfter, string locationDesc)
    {
        // Mirrors the comparability test in CheckRequestedOrdering so the receipt and the check
        // agree on when order is verifiable.
        bool comparable = spec.Position is "before" or "after" &&
            !string.IsNullOrWhiteSpace(spec.TargetFeatureName);
        if (!comparable) return locationDesc;
        int anchorPosition = FindFeaturePosition(targetDoc, spec.TargetFeatureName!);
        return IsRequestedOrderingSatisfied(spec.Position, positionAfter, anchorPosition)
            ? locationDesc
            : $"position {positionAfter} against '{spec.TargetFeatureName}' at {anchorPosition}";
    }

    /// <summary>Reads the two features back and confirms the tree order actually
    /// changed the way the caller asked. SolidWorks returns <c>true</c> from
    /// <c>ReorderFeature</c> for moves it knows are wrong (e.g. a genuine dependency
    /// cycle), without moving anything — a bare bool is therefore not evidence.
    /// Returns the failure envelope to emit, or <c>null</c> when the order holds.</summary>
    private static IOperationResult? CheckRequestedOrdering(
        IModelDoc2 targetDoc, FeatureReorderSpec spec, int positionAfter)
    {
        // Top and end, or a missing anchor, give nothing to compare against, so no failure is
        // raised.
        bool comparable = spec.Position is "before" or "after" &&
            !string.IsNullOrWhiteSpace(spec.TargetFeatureName);
        if (!comparable) return null;

        int anchorPosition = FindFeaturePosition(targetDoc, spec.TargetFeatureName!);
        if (IsRequestedOrderingSatisfied(spec.Position, positionAfter, anchorPosition))
            return null;

        string msg =
            $"ReorderFeature reported success but '{spec.FeatureName}' is still at tree position " +
            $"{positionAfter} and '{spec.TargetFeatureName}' at {anchorPosition} — the requested " +
            $"'{spec.Position}' order did not take. " +
            $"{ReorderDependencyDiagnosis.DescribeObservedRelationship(targetDoc, spec.FeatureName, spec.TargetFeatureName)}";
        return new OperationResult
        {
            Success         = false,
            ErrorType       = "SILENT_FAILURE",
            UserFacingMessage = msg,
            Resolution      = "Call list_features() to read the current order and report it. " +
                              "Do NOT retry with emit_solidworks_macro.",
            Errors          = new[] { msg },
        };
    }

    /// <summary>True when the moved feature's readback actually satisfies the
    /// requested relative position. For <c>before</c> the mover must land at a lower
    /// tree ordinal than the anchor; <c>after</c> the reverse. Non-feature positions
    /// (<c>top</c>/<c>end</c>) and unreadable ordinals (&lt; 1) are treated as
    /// satisfied — there is no relative edge to verify against.</summary>
    internal static bool IsRequestedOrderingSatisfied(string position, int movedPosition, int targetPosition)
    {
        // An unreadable ordinal (-1 from FindFeaturePosition) counts as satisfied rather than as a
        // silent failure.
        if (movedPosition <= 0 || targetPosition <= 0) return true;
        return position switch
        {
            "before" => movedPosition < targetPosition,
            "after"  => movedPosition > targetPosition,
            _        => true,
        };
    }

    // -- Helpers ----------------------------------------------------------------

    /// <summary>Single tree scan that reports whether the source and (optional) target
    /// names exist and the full list of feature names. Used to build a precise
    /// PRECONDITION_FAILED error and a "did you mean" suggestion.</summary>
    private static (bool foundFeature, bool foundTarget, System.Collections.Generic.List<string> names)
        VerifyFeatureNames(IModelDoc2 doc, string featureName, string? targetName)
    {
        // One walk serves both existence checks and the suggestion list, avoiding a second pass
        // over the tree.
        bool foundFeature = false;
        bool foundTarget  = false;
        var names = new System.Collections.Generic.List<string>();
        try
        {
            var feat = doc.FirstFeature() as IFeature;
            while (feat is not null)
            {
                string name = feat.Name ?? "";
                names.Add(name);
                if (!foundFeature && string.Equals(name, featureName, StringComparison.OrdinalIgnoreCase))
                    foundFeature = true;
                if (!foundTarget && targetName is not null &&
                    string.Equals(name, targetName, StringComparison.OrdinalIgnoreCase))
                    foundTarget = true;
                feat = feat.GetNextFeature() as IFeature;
            }
        }
        catch { /* defensive */ }
        // A null target counts as found so callers only need to check it when a target was
        // supplied.
        return (foundFeature, foundTarget || targetName is null, names);
    }

    /// <summary>Returns the 1-based position of a feature in the FeatureManager tree, or -1.</summary>
    private static int FindFeaturePosition(IModelDoc2 doc, string featureName)
    {
        // Counts every top-level feature, so ordinals include the fixed entries ahead of the
        // modelling features.
        int pos = 0;
        try
        {
            var feat = doc.FirstFeature() as IFeature;
            while (feat is not null)
            {
                pos++;
                if (string.Equals(feat.Name ?? "", featureName, StringComparison.OrdinalIgnoreCase))
                    return pos;
                feat = feat.GetNextFeature() as IFeature;
            }
        }
        catch { /* defensive */ }
        return -1;
    }

    /// <summary>Refusal that names the blocking dependency edge instead of a bare refusal.
    /// Carries a specific <see cref="OperationResult.Resolution"/> so the caller gets a
    /// concrete next step rather than a generic retry hint.</summary>
    private static OperationResult ReorderFailed(IModelDoc2 targetDoc, FeatureReorderSpec spec)
    {
        // For top/end there is no anchor, so the message names only the feature being moved.
        string relative = string.IsNullOrWhiteSpace(spec.TargetFeatureName)
            ? string.Empty : $" relative to '{spec.TargetFeatureName}'";
        // Order matters for the consumer: "did not move as requested" is the concrete
        // refusal — downstream messaging needs it first. The why is appended as evidence.
        string msg =
            $"SolidWorks refused to move '{spec.FeatureName}'{relative}. " +
            $"{ReorderDependencyDiagnosis.DescribeObservedRelationship(targetDoc, spec.FeatureName, spec.TargetFeatureName)}";
        return new OperationResult
        {
            Success         = false,
            ErrorType       = "REORDER_FAILED",
            UserFacingMessage = msg,
            Resolution      = "Report the dependency chain above to the user and pick an anchor outside it. " +
                              "Do NOT retry with emit_solidworks_macro.",
            Errors          = new[] { msg },
        };
    }

    /// <summary>Builds a short "Did you mean: ..." suggestion from the supplied feature names.
    /// Falls back to listing the first ten names when nothing in <paramref name="allNames"/> is close to <paramref name="requested"/>.</summary>
    private static string BuildSuggestion(string requested, System.Collections.Generic.List<string> allNames)
    {
        if (allNames.Count == 0) return "No features found in the document. ";
        // Two-way containment: "Fill" suggests "Fillet1", and "Fillet1 copy" also matches
        // "Fillet1".
        var matches = allNames.FindAll(n =>
            n.Contains(requested, StringComparison.OrdinalIgnoreCase) ||
            requested.Contains(n, StringComparison.OrdinalIgnoreCase));
        if (matches.Count > 0)
            return $"Did you mean: {string.Join(", ", matches)}? ";
        // With no close match, only the first ten names are listed to keep the message short.
        var first = allNames.GetRange(0, Math.Min(10, allNames.Count));
        return $"Available features (first 10): {string.Join(", ", first)}. ";
    }
}
