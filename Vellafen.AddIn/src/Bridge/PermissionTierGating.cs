using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Resolves whether a turn's plan hop runs the read-only planning pass (and the false when an approval is already standing).
/// Extracted pure so the cap/approval coupling is testable without the desktop host's composition root.
/// </summary>
internal static class PermissionTierGating
{
    public static bool ShouldRunApprovalPlanPass(
        string? permissionTier,
        bool isReadOnlyMode,
        bool reviewApproved,
        bool isReviewPlanPass,
        bool orgProtectedPathHold,
        string? mode)
    {
        // Read-only mode or an approval already given always skips the pass, even when a review
        // pass or protected-path hold asks for it.
        if (isReadOnlyMode || reviewApproved)
            return false;
        // A review plan pass or an organization protected-path hold forces the pass whatever the
        // tier.
        if (isReviewPlanPass || orgProtectedPathHold)
            return true;
        return TurnExecutionPolicy.Resolve(mode).RequiresApproval(permissionTier);
    }
}
