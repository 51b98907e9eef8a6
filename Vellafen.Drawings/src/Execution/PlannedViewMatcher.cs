using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Match a captured SolidWorks view to one slot of the agent-authored <see cref="DrawingPlan"/>.
/// Matching is by <b>identity</b> first — the SolidWorks view name recorded against the plan's
/// view id when the view was created. Anything not recorded falls back to its oriented standard
/// view or its view kind.
/// </summary>
public static class PlannedViewMatcher
{
    /// <summary>
    /// Parse <c>BuiltSheet.CreatedViews</c> — entries of the form <c>planViewId → swViewName</c>,
    /// written by the plan interpreter at creation — into a <c>swViewName → planViewId</c> lookup.
    /// </summary>
    public static Dictionary<string, string> ParseCreatedViews(IEnumerable<string>? createdViews)
    {
        // Lookups by SolidWorks view name ignore case, matching how captured names are compared.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (createdViews is null) return map;
        foreach (var entry in createdViews)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            // The separator includes its spaces, so an arrow with no spaces around it is not
            // recognised and the entry is skipped.
            var arrow = entry.IndexOf(" → ", StringComparison.Ordinal);
            // Zero means the entry opens with the arrow and has no plan id, so it is skipped like
            // a missing arrow.
            if (arrow <= 0) continue;
            var planId = entry[..arrow].Trim();
            var swName = entry[(arrow + " → ".Length)..].Trim();
            // When two entries name the same SolidWorks view, the later plan id wins.
            if (planId.Length > 0 && swName.Length > 0) map[swName] = planId;
        }
        return map;
    }

    /// <summary>
    /// Pick the planned view for a captured view: identity first (the sheet that created it
    /// recorded the name), then its oriented standard view, then its view kind. A plan slot is
    /// matched at most once across the drawing (<paramref name="takenPlannedIds"/>), so one plan
    /// entry never becomes two SolidWorks views.
    /// </summary>
    public static (string? PlannedId, string? ParentId) Match(
        string swViewName,
        string? orientation,
        string? typeToken,
        DrawingPlan? plan,
        IReadOnlyDictionary<string, string> createdViewMap,
        ISet<string> takenPlannedIds)
    {
        // Views are pooled across every planned sheet, so a slot taken on one sheet stays taken
        // for the rest of the drawing.
        var allSpecs = plan?.Sheets.SelectMany(s => s.Views).ToList() ?? [];
        if (createdViewMap.TryGetValue(swViewName, out var createdPlannedId))
        {
            // An identity match is marked taken even if a fallback already claimed it, so later
            // fallbacks cannot hand it out again.
            takenPlannedIds.Add(createdPlannedId);
            return (createdPlannedId, ParentOf(allSpecs, createdPlannedId));
        }

        if (!string.IsNullOrWhiteSpace(orientation))
        {
            // The first untaken slot in plan order wins; specs without an id can never be matched
            // or marked.
            var byOrientation = allSpecs.FirstOrDefault(s =>
                s.Id is not null && !takenPlannedIds.Contains(s.Id) && StandardViewNames.SameView(s.ModelViewName, orientation));
            if (byOrientation?.Id is not null)
            {
                takenPlannedIds.Add(byOrientation.Id);
                return (byOrientation.Id, byOrientation.ParentViewId);
            }
        }

        if (!string.IsNullOrWhiteSpace(typeToken))
        {
            var byType = allSpecs.FirstOrDefault(s =>
                s.Id is not null && !takenPlannedIds.Contains(s.Id) && string.Equals(s.Kind, typeToken, StringComparison.OrdinalIgnoreCase));
            if (byType?.Id is not null)
            {
                takenPlannedIds.Add(byType.Id);
                return (byType.Id, byType.ParentViewId);
            }
        }

        // No identity, orientation or kind match: the view belongs to no plan slot.
        return (null, null);
    }

    private static string? ParentOf(List<DrawingViewSpec> specs, string plannedId) =>
        specs.FirstOrDefault(s => string.Equals(s.Id, plannedId, StringComparison.OrdinalIgnoreCase))?.ParentViewId;
}
