using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Annak eldöntése, melyik útvonalon készült a rajzterv lapelrendezése.
/// </summary>
public static class SheetLayoutRoutes
{
    /// <summary>
    /// A lapelrendezés útvonala: pontos visszajátszás, referencia követése, robbantott
    /// lapkitöltés, vagy megoldott elrendezés.
    /// </summary>
    public static SheetLayoutRoute Of(
        DrawingPlan plan,
        IReadOnlyList<ViewExecutionPlanner.Step> executedSteps)
    {
        // A pontos visszajátszás mindent megelőz.
        if (plan.Program?.Replay is { Exact: true })
        {
            // Exact replay is checked before the reference, so a plan having both takes the replay
            // route.
            return SheetLayoutRoute.ExactReplay;
        }

        // Following a reference outranks the exploded fill even when its steps apply.
        if (plan.Meta.FollowsReference != null)
        {
            return SheetLayoutRoute.FollowsReference;
        }

        return ExplodedSheetFill.Applies(executedSteps)
            ? SheetLayoutRoute.ExplodedFill
            : SheetLayoutRoute.Solved;
    }

    /// <summary>
    /// A tervezett méretarány érvényes-e: referencia követésekor, vagy a
    /// <see cref="SheetLayoutRoute.Solved"/> útvonalon.
    /// </summary>
    public static bool HoldsThePlannedScale(DrawingPlan plan, SheetLayoutRoute route)
        => plan.Meta.FollowsReference != null || route == SheetLayoutRoute.Solved;
}
