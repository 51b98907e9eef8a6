using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

// The sequence the executor builds a sheet's views in, and whether each one builds at all.
//
// Views are walked in an order where a view's parent is always walked first. A view whose
// parent is missing from the plan, or whose parent depends on it in turn, is skipped with the
// reason.
public static class ViewExecutionPlanner
{
    // The intents the executor implements, compared without regard to case.
    private static readonly HashSet<string> ImplementedIntents = new(StringComparer.OrdinalIgnoreCase)
    {
        "named_model_view",
        "projected_from_parent",
        "section_from_parent",
        "flat_pattern_from_configuration",
        "detail_from_parent",
        "auxiliary_from_parent",
    };

    // The intents that cut and take an arrowed two-point selection. A sheet carries one of them
    // per drawing: a second arrowed cut lands its arrows away from the geometry, so a second one
    // is skipped rather than written where it reads wrong.
    private static readonly string[] ArrowedCutIntents =
    [
        "section_from_parent",
        "auxiliary_from_parent",
    ];

    public static bool Implements(string intent) =>
        !string.IsNullOrWhiteSpace(intent) && ImplementedIntents.Contains(intent);

    public static IReadOnlyList<Step> Plan(DrawingPlan plan, IReadOnlyList<DrawingViewSpec> sheetViews, WrapperResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(resolver);

        var ordering = ViewExecutionOrder.Order(sheetViews);
        var steps = new List<Step>(sheetViews.Count);
        // Ids compare without regard to case, matching the intent lookup, so a child naming its
        // parent in other casing still inherits the parent's skip.
        var skippedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The one arrowed cut allowed onto this sheet, once one has been granted.
        string? cutGranted = null;

        foreach (var view in ordering.Ordered)
        {
            // Each view is decided before the one-cut rule applies, so a view already skipped for
            // its own reason never takes the sheet's single arrowed cut.
            var step = Decide(plan, view, resolver, skippedIds);
            // The first arrowed cut is written; any later one is skipped with the reason.
            if (step.Create && IsArrowedCutFromParent(view))
            {
                if (cutGranted != null)
                {
                    // The refused cut is tracked as skipped, so any view parented on it is skipped
                    // in turn rather than built against a cut that was never written.
                    steps.Add(Track(skippedIds, Skip(plan, view, SecondCutRefusal(cutGranted!), unsupportedKind: false)));
                    continue;
                }
                // Only a view that would be created claims the cut; an arrowed cut skipped for
                // another reason leaves the slot open for a later one.
                cutGranted = view.Id;
            }
            steps.Add(step);
        }
        foreach (var orphan in ordering.Orphans)
        {
            // Orphans and cycles are appended after every ordered view and are not tracked, so no
            // ordered view can depend on them.
            steps.Add(Skip(plan, orphan,
                $"parent view '{orphan.ParentViewId}' does not exist in the plan"));
        }
        foreach (var problem in ordering.Cycles)
        {
            steps.Add(Skip(plan, problem, $"this view and its parent '{problem.ParentViewId}' depend on each other, so neither can be drawn first — re-parent one of them onto a view that stands alone"));
        }
        return steps;
    }

    private static Step Decide(DrawingPlan plan, DrawingViewSpec view, WrapperResolver resolver, HashSet<string> skippedIds)
    {
        var parent = view.ParentViewId;
        // This test works only because the ordering walks a parent before its children, so the
        // parent's decision is already recorded here.
        if (!string.IsNullOrWhiteSpace(parent) && skippedIds.Contains(parent))
        {
            return Track(skippedIds, Skip(plan, view, $"parent view '{parent}' was skipped"));
        }

        var intent = view.CreationIntent;
        if (string.IsNullOrWhiteSpace(intent))
        {
            return Track(skippedIds, Skip(plan, view, $"no creation intent for a '{view.Kind}' view — add this view in SolidWorks before release", unsupportedKind: true));
        }
        if (!ImplementedIntents.Contains(intent))
        {
            // The plan names an intent the executor has no branch for.
            return Track(skippedIds, Skip(plan, view, $"creation intent '{intent}' is not implemented by the executor — add this view in SolidWorks before release", unsupportedKind: true));
        }

        // The intent is checked against the implemented set before the resolver is asked, so the
        // resolver only ever sees intents the executor has a branch for.
        var resolution = resolver.ResolveIntent(intent);
        if (!resolution.Supported)
        {
            // Where the resolver gives no reason, a fixed one is used so every skip carries a
            // reason.
            return Track(skippedIds, Skip(plan, view, resolution.SkipReason ?? "wrapper not available"));
        }

        // Named-model creation intents also require the framework coordinates the wrapper reads.
        if (ViewCreationIntents.IsNamedModelView(intent) && string.IsNullOrWhiteSpace(view.ModelViewName))
        {
            return Track(skippedIds, Skip(plan, view, "named model view has no modelViewName"));
        }

        // A section needs a parent to cut.
        if (string.Equals(intent, "section_from_parent", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(view.ParentViewId))
        {
            return Track(skippedIds, Skip(plan, view, "section view has no parentViewId for the cut line"));
        }

        return new Step
        {
            Spec = view,
            Create = true,
            Wrapper = resolution.Wrapper,
            Caveat = resolution.Caveat,
            SkipIsRequired = IsRequired(plan, view),
        };
    }

    // Whether a view cuts its parent with an arrowed two-point selection — and so is granted a
    // plane of its own or refused.
    internal static bool IsArrowedCutFromParent(DrawingViewSpec view) =>
        ArrowedCutIntents.Contains(view.CreationIntent, StringComparer.OrdinalIgnoreCase);

    // The reason a second arrowed cut is written no further. A drawing takes one: its second
    // cutting plane lands its arrows away from the geometry, so the cut is skipped rather than
    // written where it reads wrong.
    internal static string SecondCutRefusal(string cutGranted) =>
        $"the sheet already carries '{cutGranted}'; a drawing takes one arrowed cut view, so this second one was left out — a second cut lands its arrows away from the geometry";

    private static Step Track(HashSet<string> skippedIds, Step step)
    {
        // A view with a blank id is never recorded, so no child can be skipped on its account.
        if (!step.Create && !string.IsNullOrWhiteSpace(step.Spec.Id))
        {
            skippedIds.Add(step.Spec.Id);
        }
        return step;
    }

    private static Step Skip(DrawingPlan plan, DrawingViewSpec view, string reason, bool unsupportedKind = false) => new()
    {
        Spec = view,
        Create = false,
        SkipReason = reason,
        SkipIsRequired = IsRequired(plan, view),
        SkipIsUnsupportedKind = unsupportedKind,
    };

    /// <summary>
    /// A view counts as required by its own flag or because the plan's meta demands a section or
    /// flat pattern view of its kind; both built and skipped steps carry this.
    /// </summary>
    internal static bool IsRequired(DrawingPlan plan, DrawingViewSpec view)
    {
        if (view.Required)
        {
            return true;
        }
        if (plan.Meta.RequiresSectionView && DrawingViewKinds.Is(view.Kind, "section"))
        {
            return true;
        }
        return plan.Meta.RequiresFlatPattern && DrawingViewKinds.Is(view.Kind, "flat_pattern");
    }

    public sealed class Step
    {
        public DrawingViewSpec Spec { get; init; } = new();
        public bool Create { get; init; }
        public WrapperEntry? Wrapper { get; init; }
        public string? Caveat { get; init; }
        public string? SkipReason { get; init; }
        public bool SkipIsRequired { get; init; }
        /// <summary>True for skips where the view has no creation intent or one the executor does not implement.</summary>
        public bool SkipIsUnsupportedKind { get; init; }
    }
}
