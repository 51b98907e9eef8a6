using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.DeleteMate;

/// <summary>
/// Turns a <see cref="MateRemovalOutcome"/> into the tool's contracted verdict for <c>delete_mate</c>.
/// </summary>
internal static class MateDeletionVerdict
{
    /// <summary>
    /// Returns the failure result for a removal that did NOT verify, or null when it did.
    /// </summary>
    public static OperationResult? Failure(MateRemovalOutcome outcome, string mateName, long durationMs)
    {
        switch (outcome)
        {
            case MateRemovalOutcome.Removed:
                return null;

            // Selection failed before DeleteSelection2 was called, so the assembly is unchanged
            // and a retry is safe.
            case MateRemovalOutcome.NotSelectable:
                // Nothing was issued, so the assembly cannot have changed: this is a plain error, not a
                // silent failure, and the message has to say the call was genuinely safe to repeat.
                return OperationResult.Error(
                    $"delete_mate: '{mateName}' could not be selected, so the delete was never issued and nothing was removed.",
                    durationMs);

            // The delete call itself returned false, so nothing changed; the message names an open
            // PropertyManager page as something that blocks a delete.
            case MateRemovalOutcome.Refused:
                return OperationResult.Error(
                    $"delete_mate: SolidWorks refused the delete — DeleteSelection2 returned false "
                    + $"for '{mateName}', so nothing was removed. An open PropertyManager page blocks a delete: close "
                    + "it, then retry.",
                    durationMs);

            // Whether the mate is gone cannot be known here, so the result must not read as either
            // success or silent failure.
            case MateRemovalOutcome.RebuildFailed:
                return OperationResult.Error(
                    $"delete_mate: the rebuild after deleting '{mateName}' did not complete, so whether the mate is gone is "
                    + "UNKNOWN. Call validate_mates before continuing.",
                    durationMs);

            // Every other outcome lands here, meaning the delete reported success yet the mate is
            // still listed; this is the only SilentFailure verdict.
            default:
                return OperationResult.SilentFailure(
                    $"delete_mate: DeleteSelection2 reported success but '{mateName}' is still in the tree after the rebuild. "
                    + "It was NOT removed — do not treat the components it constrains as free.",
                    durationMs);
        }
    }
}
