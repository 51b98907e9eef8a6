/*
 * Turns a structured plan's step texts into the set of feature kinds they promise, then checks
 * each kind against the tools that succeeded in the loop. GetAggregateFeatureExpectations matches
 * keywords in each lowercased step. IsExpectationSatisfiedBySucceededTools maps each kind to the
 * tool names whose success counts for it; Revolve and Pattern accept any of several tools, and an
 * undefined kind is never satisfied.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

public static partial class PlanStepCompletionEvaluator
{
    /// <summary>A feature kind a plan's steps say they will build.</summary>
    public enum PlanFeatureExpectation
    {
        BossExtrude,
        CutExtrude,
        Revolve,
        Fillet,
        Chamfer,
        Shell,
        Hole,
        Pattern,
    }

    /// <summary>
    /// Every feature kind the structured plan's steps name, once each, in the enum's order; a turn
    /// without a structured plan expects none.
    /// </summary>
    public static IReadOnlyList<PlanFeatureExpectation> GetAggregateFeatureExpectations(LoopExecutionContext ctx)
    {
        // A step with null text is read as empty and matches nothing. A turn with no plan or no
        // steps yields an empty list.
        var texts = ctx.StructuredPlan?.Steps.Select(step => step.Text ?? string.Empty).ToList();
        if (texts is null || texts.Count == 0) return Array.Empty<PlanFeatureExpectation>();

        var expected = new HashSet<PlanFeatureExpectation>();
        foreach (var text in texts)
        {
            var lower = text.ToLowerInvariant();
            // "pocket" marks a step both as a cut and as an extrude. So "Cut a pocket and fillet
            // the edges" yields CutExtrude and Fillet.
            bool cut = lower.Contains("cut") || lower.Contains("pocket");
            // Revolve is tested first, so "revolve cut" adds Revolve and never CutExtrude. A step
            // naming "cut" with no extrude, boss or pocket adds no extrude kind at all.
            if (lower.Contains("revolve")) expected.Add(PlanFeatureExpectation.Revolve);
            else if (lower.Contains("extrude") || lower.Contains("boss") || lower.Contains("pocket"))
                expected.Add(cut ? PlanFeatureExpectation.CutExtrude : PlanFeatureExpectation.BossExtrude);
            if (lower.Contains("fillet")) expected.Add(PlanFeatureExpectation.Fillet);
            if (lower.Contains("chamfer")) expected.Add(PlanFeatureExpectation.Chamfer);
            if (lower.Contains("shell")) expected.Add(PlanFeatureExpectation.Shell);
            if (lower.Contains("hole")) expected.Add(PlanFeatureExpectation.Hole);
            if (lower.Contains("pattern")) expected.Add(PlanFeatureExpectation.Pattern);
        }

        // The set drops repeats across steps. Sorting by enum value gives a stable order, with
        // BossExtrude before Pattern.
        return expected.OrderBy(expectation => expectation).ToList();
    }

    /// <summary>Whether a tool that builds this kind of feature succeeded in the loop.</summary>
    public static bool IsExpectationSatisfiedBySucceededTools(LoopExecutionContext ctx, PlanFeatureExpectation expectation)
        => expectation switch
        {
            PlanFeatureExpectation.BossExtrude => SuccessCount(ctx, "create_boss_extrude") > 0,
            PlanFeatureExpectation.CutExtrude => SuccessCount(ctx, "create_cut_extrude") > 0,
            PlanFeatureExpectation.Revolve => SuccessCount(ctx, "create_revolve_boss") + SuccessCount(ctx, "create_revolve_cut") > 0,
            PlanFeatureExpectation.Fillet => SuccessCount(ctx, "create_fillet") > 0,
            PlanFeatureExpectation.Chamfer => SuccessCount(ctx, "create_chamfer") > 0,
            PlanFeatureExpectation.Shell => SuccessCount(ctx, "create_shell") > 0,
            PlanFeatureExpectation.Hole => HoleCredits(ctx) > 0,
            PlanFeatureExpectation.Pattern => SuccessCount(ctx, "create_linear_pattern") + SuccessCount(ctx, "create_circular_pattern")
                                              + SuccessCount(ctx, "create_component_pattern") > 0,
            _ => false,
        };
}
