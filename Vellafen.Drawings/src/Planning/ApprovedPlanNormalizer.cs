/*
 * Rebuilds a drawing plan's QA check list from its views, across all sheets. Existing checks are
 * filtered by whether a section view, flat pattern or assembly is required or present.
 * HasFeatureCallouts is added once when any view has callouts. A null plan is left alone.
 */
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

public static class ApprovedPlanNormalizer
{
    public static void ReconcileQaChecks(DrawingPlan? plan)
    {
        if (plan is null)
        {
            return;
        }

        var views = plan.Sheets.SelectMany(s => s.Views).ToList();
        var hasSection = views.Any(v => DrawingViewKinds.Is(v.Kind, "section"));
        var hasFlat = views.Any(v => DrawingViewKinds.Is(v.Kind, "flat_pattern"));
        // A section or flat-pattern check stays relevant when the meta requires that view or a
        // view of that kind already exists.
        var qaChecks = PlanMetaBuilder.FilterQaChecks(plan.QaChecks, plan.Meta.RequiresSectionView || hasSection,
            plan.Meta.RequiresFlatPattern || hasFlat,
            string.Equals(plan.Meta.DrawingType, "assembly", StringComparison.OrdinalIgnoreCase));
        if (views.Any(v => v.FeatureCallouts is { Count: > 0 }) &&
            !qaChecks.Contains("HasFeatureCallouts", StringComparer.OrdinalIgnoreCase))
        {
            qaChecks.Add("HasFeatureCallouts");
        }
        plan.QaChecks.Clear();
        plan.QaChecks.AddRange(qaChecks);
    }
}
