using System.Diagnostics;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.DeleteMate;

/// <summary>
/// Executor for <c>delete_mate</c>: removes a named mate from the active assembly.
///
/// <para><b>Why deleting a mate changes component positions.</b> SolidWorks assembly mates are
/// constraints the solver honours. Once the mate is gone, the components it constrained are free,
/// and the NEXT rebuild's solve can hand them positions that differ from what the mate had dictated.</para>
///
/// <para><b>Match the tree verbatim.</b> A mate inside a sub-assembly is a
/// feature of THAT sub-assembly's own FeatureManager tree; mate numbering restarts at 1 in every
/// document. This executor resolves the mate to the document that owns it and removes it from
/// that document.</para>
///
/// <para><b>Verified result, never an assumed one.</b> The verdict comes from
/// <see cref="MateDeletionVerdict"/>: a mate that is gone is a success; one still present after
/// DeleteSelection2 reported success is a silent failure.</para>
/// </summary>
public sealed class DeleteMateExecutor : FeatureOperatorBase<DeleteMateSpec>
{
    /// <summary>A mate edits no geometry, so no volume verdict is attached to an already-verified result.</summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.None;

    /// <summary>The surviving name is the mate's own, never a feature-manager tier label.</summary>
    protected override bool ResultNamesAWalkableFeature => false;

    /// <summary>
    /// Rejects anything but an assembly before the spec is looked at, so a Part never reaches the
    /// mate lookup and gets a targeted message instead of a "not found".
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, DeleteMateSpec spec)
    {
        // The empty second argument means there is no corrective hint to give when nothing is
        // open.
        if (doc == null)
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "");

        // A Part cannot carry a mate; say so instead of funnelling it into a generic SilentFailure.
        if (!DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                "delete_mate requires an active Assembly document (.sldasm). Mates exist only in assemblies.",
                "Activate the assembly that contains the mate and retry.");
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// The normalizer already rejects a blank name; this repeats the check so a spec built in code
    /// without parsing still cannot reach the tree walk with an empty name.
    /// </summary>
    protected override IOperationResult? ValidateSpec(DeleteMateSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.MateName))
        {
            return OperationResult.ValidationFailed(
                "delete_mate: mateName is required (e.g. \"Concentric1\").");
        }

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, DeleteMateSpec spec)
    {
        var sw = Stopwatch.StartNew();

        (MateInstance? match, List<string> knownMates) = MateTreeWalker.FindMateInstance(doc, spec.MateName);
        // A miss returns the names that were seen so the caller can pick the exact one, prefix
        // included for mates in sub-assemblies.
        if (match is not { } instance)
        {
            string list = knownMates.Count > 0
                ? $" Known mates: {string.Join(", ", knownMates)}."
                : " No mate features were found in this assembly.";
            return OperationResult.PreconditionFailed(
                $"delete_mate: mate '{spec.MateName}' was not found.{list}",
                "Use get_mate_details or list_mates to confirm the exact mate name, then retry with it EXACTLY. "
                + "A mate inside a sub-assembly is reported as 'SubAsm-1/Coincident1'; mate numbering restarts in every "
                + "document, so dropping the prefix deletes a DIFFERENT mate at the top level.");
        }

        IFeature feature = instance.Feature;
        // From here on doc is the owning document, not the active one; removing a sub-assembly
        // mate through the top-level document would match a different mate of the same number.
        doc = instance.OwnerDocument;     // everything downstream touches the mate's own document
        // Prefers the name the tree reports over the requested one, falling back to the request
        // only when the feature gives no name.
        string removedName = feature.Name ?? spec.MateName;
        // The "before" count is every mate name seen during the lookup; the "after" count comes
        // from the owning document only, so the two cover the same set only when the mate sits in
        // the top-level document.
        int mateCountBefore = knownMates.Count;

        try
        {
            // A null verdict means the removal was verified; any other outcome is returned as is,
            // and the success path below is never reached.
            var removal = MateDeletionVerdict.Failure(MateRemoval.Remove(doc, feature, removedName), removedName, sw.ElapsedMilliseconds);
            if (removal != null)
                return removal;

            List<string> matesAfter = MateTreeWalker.AllMateNames(doc);

            sw.Stop();
            return new OperationResult
            {
                Success = true,
                FeatureName = removedName,

                // Count the delta, never assume "-1".
                FeatureCountDelta = matesAfter.Count - mateCountBefore,
                DurationMs = sw.ElapsedMilliseconds,
                UserFacingMessage =
                    $"Mate **{removedName}** deleted. The constrained components are now free to move; "
                    + "the assembly solver refreshes positions on the next rebuild.",
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one from the removal or the recount, becomes an Error; its
            // duration is reported as 0 rather than the elapsed time.
            return OperationResult.Error($"delete_mate failed for '{removedName}': {ex.Message}", 0L);
        }
    }
}
