namespace Vellafen.Drawings.Execution;

using System.Linq;

/// <summary>
/// Deterministic runtime replica of the execution-time balloon-host fallback rule.
/// The source-backed representative integration test exercises it directly so a
/// synthetic policy table cannot drift from the installed SolidWorks behavior.
/// </summary>
public static class BalloonHostAssignment
{
    public enum Attachment
    {
        None = 0,
        Edge = 1,
        Face = 2,
    }

    public sealed record ViewVisibility(
        string ViewId,
        bool ReferenceOnly,
        IReadOnlyDictionary<string, Attachment> AttachmentByItem);

    public static IReadOnlyDictionary<string, string> Assign(
        IReadOnlyList<ViewVisibility> views,
        IReadOnlyCollection<string> itemKeys,
        string plannedTargetId)
    {
        // Keys are case-insensitive, so keys differing only in case share one entry, and the later
        // one overwrites.
        var assignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty or null views or keys yield an empty map rather than throwing.
        if (views is not { Count: > 0 } || itemKeys is not { Count: > 0 })
            return assignments;

        // Processing is sorted for determinism; the load state follows the planned
        // item order because every fallback decision mutates the current budget.
        var load = views.ToDictionary(
            view => view.ViewId,
            _ => 0,
            StringComparer.OrdinalIgnoreCase);

        // Keys are visited in case-insensitive order so repeated runs charge loads identically.
        foreach (var key in itemKeys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase))
        {
            var candidates = views
                .Select(view => (View: view, Attachment: AttachmentFor(view, key)))
                .Where(candidate => candidate.Attachment != Attachment.None)
                .ToList();
            // Items that no view can see get no entry in the result.
            if (candidates.Count == 0)
                continue;

            // Reference-only views are used only when no real view sees the item at all.
            var real = candidates.Where(candidate => !candidate.View.ReferenceOnly).ToList();
            if (real.Count > 0)
                candidates = real;

            // Face outranks Edge because the enum values are compared numerically; None candidates
            // were already dropped.
            var best = candidates.Max(candidate => candidate.Attachment);
            // Ties on attachment go to the least-loaded view, then to the planned target, then to
            // the lowest view id, so the result never depends on the input order of views.
            var chosen = candidates
                .Where(candidate => candidate.Attachment == best)
                .OrderBy(candidate => load[candidate.View.ViewId])
                .ThenByDescending(candidate =>
                    string.Equals(
                        candidate.View.ViewId,
                        plannedTargetId,
                        StringComparison.OrdinalIgnoreCase))
                .ThenBy(candidate => candidate.View.ViewId, StringComparer.OrdinalIgnoreCase)
                .First()
                .View.ViewId;

            assignments[key] = chosen;
            // The balloon host counts every prospective naming item in that view,
            // including excluded and unsupported items. Therefore a fallback
            // survivor's colocated decoy remains charged to the view it vacated.
            load[chosen]++;
        }

        return assignments;
    }

    private static Attachment AttachmentFor(ViewVisibility view, string itemKey)
    {
        return view.AttachmentByItem.TryGetValue(itemKey, out var attachment)
            ? attachment
            : Attachment.None;
    }
}
