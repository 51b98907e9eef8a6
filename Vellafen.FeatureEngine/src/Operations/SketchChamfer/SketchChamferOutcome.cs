/*
 * Flags a chamfer call that returned no segment and left the segment count unchanged or lower.
 */
namespace Vellafen.FeatureEngine.Operations.SketchChamfer;

public static class SketchChamferOutcome
{
    public static bool IsSilentFailure(bool segmentReturned, int countBefore, int countAfter)
        => !segmentReturned && countBefore >= 0 && countAfter >= 0 && countAfter <= countBefore;
}
