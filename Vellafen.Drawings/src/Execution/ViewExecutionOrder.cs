using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Orders a drawing spec's views so that every parented (auxiliary) view is created only AFTER its
/// reference view has been created.
/// </summary>
/// <remarks>
/// The JSON walk and the C# spec both wrote auxiliary above the top view
/// in the views section (projected views last), and
/// the execution loop went straight down that list — so
/// a parented view whose reference had not been created yet hit <c>CanCreateAuxiliaryView == False</c>,
/// got
/// <c>no reference view selected</c>, and the rescue anchored it off the named sibling — the declared
/// <c>parentViewId</c> was dead data. The dependency is now the pass's own invariant: the loop asks this type
/// for the order it runs in, and a declaration order that disagrees is corrected, not assumed to be
/// the writer's problem.
/// </remarks>
public static class ViewExecutionOrder
{
    /// <summary>
    /// The runnable order of <paramref name="views"/>, plus the declared views that could never
    /// have a reference view selectable.
    /// </summary>
    /// <remarks>
    /// A view whose <c>parentViewId</c> names no view in the spec is returned in <see cref="Result.Orphans"/>,
    /// NOT folded into <see cref="Result.Ordered"/>: it cannot satisfy <c>CanCreateAuxiliaryView == True</c>,
    /// so the loop falls through to the named-sibling
    /// rescue exactly as before — the ordering pass must not hand it a placeholder parent and turn a
    /// very visible dependency scar into a silent one.
    /// </remarks>
    public static Result Order(IReadOnlyList<DrawingViewSpec> views)
    {
        // Ids compare case-insensitively everywhere here, so "Top" and "top" are the same view
        // both for duplicates and for parent lookups.
        if (views == null) throw new ArgumentNullException(nameof(views));

        // Two views that claim one Id is a malformed declaration: a single-marked dependency graph
        // cannot say which of them a sibling's parentViewId means (Id is
        // the view's identity). The first declaration wins.
        var known = views
            .Where(v => !string.IsNullOrWhiteSpace(v.Id))
            .GroupBy(v => v.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var ordered = new List<DrawingViewSpec>(views.Count);
        var orphans = new List<DrawingViewSpec>();
        var cycles = new List<DrawingViewSpec>();
        var marked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var remaining = new List<DrawingViewSpec>(views);

        // Peel views off each pass: anything whose reference (if any) is already marked comes next, in
        // declaration order. Whatever survives a pass is either mutually entangled (a cycle — stable
        // fallback so malformed input still fails LOUDLY per view instead of vanishing) or declares an
        // id no view carries (an orphan, for the loop's named-sibling rescue).
        while (remaining.Count > 0)
        {
            bool progressed = false;
            for (int i = 0; i < remaining.Count;)
            {
                DrawingViewSpec view = remaining[i];
                string? reference = view.ParentViewId;
                // A view with no parent is ready at once; a view whose Id is blank is still
                // ordered, but no other view can ever name it as a parent.
                if (string.IsNullOrWhiteSpace(reference) || marked.Contains(reference!))
                {
                    ordered.Add(view);
                    if (!string.IsNullOrWhiteSpace(view.Id)) marked.Add(view.Id!);
                    remaining.RemoveAt(i);
                    progressed = true;
                }
                else if (!known.ContainsKey(reference!))
                {
                    orphans.Add(view);
                    remaining.RemoveAt(i);
                    progressed = true;
                }
                else i++;
            }
            // A pass that removes nothing means every remaining view waits on another remaining
            // view, so they all go to Cycles in declaration order; this also guarantees the loop
            // ends.
            if (!progressed)
            {
                cycles.AddRange(remaining);
                remaining.Clear();
            }
        }

        return new Result { Ordered = ordered, Orphans = orphans, Cycles = cycles };
    }

    public sealed class Result
    {
        public IReadOnlyList<DrawingViewSpec> Ordered { get; init; } = Array.Empty<DrawingViewSpec>();
        public IReadOnlyList<DrawingViewSpec> Orphans { get; init; } = Array.Empty<DrawingViewSpec>();
        public IReadOnlyList<DrawingViewSpec> Cycles { get; init; } = Array.Empty<DrawingViewSpec>();
    }
}
