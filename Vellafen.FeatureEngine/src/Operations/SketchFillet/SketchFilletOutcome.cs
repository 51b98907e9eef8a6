/*
 * Decides whether a CreateFillet call counts as a silent failure, judging from its returned arc
 * and the segment counts.
 */
namespace Vellafen.FeatureEngine.Operations.SketchFillet;

public static class SketchFilletOutcome
{
    public static bool IsSilentFailure(bool arcReturned, int countBefore, int countAfter) =>
        !arcReturned && countBefore >= 0 && countAfter >= 0 && countAfter <= countBefore;
}
