/*
 * Works out what verification the agent still owes after the latest mutating call, from the gate
 * state on the loop context. OutstandingRequirement checks the current receipt first: a failed or
 * incomplete undo, or a contradicted verification, each return their own warning, and a
 * self-verified receipt owes nothing. Otherwise it collects one requirement for a feature-tree
 * probe and one for a structural probe, each only when that kind of check can verify the mutation
 * and has not yet been satisfied. The helper predicates below decide that by reading the recorded
 * verification evidence.
 */
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The POST_MUTATION_VERIFY_REQUIRED condition in one place: what the agent
/// still owes after a mutating call before it may build further.
/// </summary>
internal static class PostMutationGate
{
    /// <summary>
    /// The outstanding requirement for the current mutation, or null when
    /// nothing is owed.
    /// </summary>
    internal static string? OutstandingRequirement(LoopExecutionContext ctx)
    {
        MutationReceipt? receipt = ctx.Gate.CurrentMutationReceipt;
        if (receipt is not null)
        {
            // The failed-undo check comes before the contradiction check, so a possible partial
            // edit is reported first.
            if ((receipt.Rollback?.Failed ?? false)
                || receipt.Verification.State == VerificationState.RollbackIncomplete)
            {
                return "The undo of that change did not complete, so the model may hold a partial edit — inspect it before changing anything else.";
            }

            if (receipt.Verification.State == VerificationState.Contradicted)
            {
                return $"The model came back CONTRADICTING {Describe(receipt)} — it is not there, or not as requested. Do not stack onto it: revert_last_step and build it again.";
            }

            // Self-verification is consulted only after both failure states, so it never clears a
            // contradicted or half-undone change.
            if (ctx.Gate.PostMutationReceiptSelfVerified)
            {
                return null;
            }
        }

        // With no receipt, the tree requirement still applies, because TreeLegCanSpeak returns
        // true for null.
        var missing = new List<string>();
        if (TreeLegCanSpeak(receipt) && !ctx.Gate.PostMutationSawHierarchyProbe)
        {
            // Either names a single probe bare and several as "(a or b)". The two requirements are
            // then joined with AND, giving for example "Run (a or b) AND c".
            missing.Add(Either(BuildControlLoop.PostMutationVerificationContract.AdvertisedHierarchyProbesFor(receipt, ctx.DocType)));
        }

        if (StructuralLegCanSpeak(receipt) && !StructuralLegAnswered(ctx))
        {
            missing.Add(Either(BuildControlLoop.PostMutationVerificationContract.AdvertisedStructuralProbes));
        }

        if (missing.Count == 0)
        {
            return null;
        }

        return Describe(receipt) + " is not corroborated yet. Run " + string.Join(" AND ", missing)
               + ". Emit it in the SAME batch as your next mutating call and ahead of it — tools run in the order you emit them, so it clears this gate before the mutation behind it is evaluated, and you do not spend a round waiting.";
    }

    /// <summary>Whether the feature tree can verify this mutation.</summary>
    internal static bool TreeLegCanSpeak(MutationReceipt? receipt)
        => receipt is null || MutationIntentPolicy.FeatureTreeCanVerify(receipt.Intent, receipt.ToolName);

    /// <summary>Whether a structural read can verify this mutation — not when the tool only writes to disk.</summary>
    internal static bool StructuralLegCanSpeak(MutationReceipt? receipt)
        => !AgentToolRegistry.WritesOnlyToDisk(receipt?.ToolName);

    internal static bool StructuralLegAnswered(LoopExecutionContext ctx)
    {
        // This counts as answered without any probe when a structural read cannot verify the tool,
        // or when tree evidence already covers a change that moves no material.
        if (!StructuralLegCanSpeak(ctx.Gate.CurrentMutationReceipt) || TheTreeAlreadyReadEverythingThisChangeCouldMove(ctx))
        {
            return true;
        }

        if (!ctx.Gate.PostMutationSawStructuralOrVisualProbe)
        {
            return false;
        }

        // Seeing a probe is enough unless the receipt carries a geometry claim that can be
        // compared; then a structural reading must actually have checked that claim.
        return !ExecutorGeometryClaim.Of(ctx.Gate.CurrentMutationReceipt).CanBeCompared
               || ctx.Gate.CurrentVerificationEvidence.Exists(ComparedTheOperationsClaim);
    }

    private static bool TheTreeAlreadyReadEverythingThisChangeCouldMove(LoopExecutionContext ctx)
    {
        MutationReceipt? receipt = ctx.Gate.CurrentMutationReceipt;
        // All four conditions must hold, so any comparable geometry claim forces a structural
        // read.
        return AgentToolRegistry.ConstrainsWithoutMovingMaterial(receipt?.ToolName)
               && !ExecutorGeometryClaim.Of(receipt).CanBeCompared
               && TreeLegCanSpeak(receipt)
               && ctx.Gate.CurrentVerificationEvidence.Exists(TheTreeHeldTheChangeToItself);
    }

    private static bool TheTreeHeldTheChangeToItself(VerificationEvidence reading)
        => reading.Kind == VerificationEvidenceKind.FeatureTree
           && BuildControlLoop.IsHierarchyVerificationProbe(reading.Source)
           && reading.CorroboratesIndependently;

    /// <summary>
    /// Only successful, semantic readings from a structural probe count.
    /// </summary>
    private static bool ComparedTheOperationsClaim(VerificationEvidence reading)
        => reading.Kind is VerificationEvidenceKind.Readback or VerificationEvidenceKind.Structural or VerificationEvidenceKind.Dimensional
           && BuildControlLoop.IsStructuralVerificationProbe(reading.Source)
           && reading.Semantic
           && reading.Successful;

    private static string Describe(MutationReceipt? receipt)
    {
        if (receipt is null)
        {
            return "The change that just landed";
        }

        // A blank or whitespace-only feature name falls back to naming the tool.
        return !string.IsNullOrWhiteSpace(receipt.ExpectedFeatureName)
            ? "'" + receipt.ExpectedFeatureName + "'"
            : "The change " + receipt.ToolName + " made";
    }

    private static string Either(IReadOnlyList<string> probes)
        => probes.Count == 1
            ? probes[0]
            : "(" + string.Join(" or ", probes) + ")";
}
