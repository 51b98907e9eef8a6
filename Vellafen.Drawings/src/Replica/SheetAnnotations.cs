using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// What is actually on the sheet at one view, read when the replica comes down, so what was not drawn there is not reported as drawn,
/// and what was left there is left there rather than reported taken.
/// </summary>
internal sealed class SheetAnnotations
{
    private const string Separator = "; ";

    private readonly IReadOnlyDictionary<string, Listed> _views;

    private SheetAnnotations(IReadOnlyDictionary<string, Listed> views)
    {
        _views = views;
    }

    /// <summary>
    /// What is on the sheet at each view that has a name, before a replica reference is drawn into it.
    /// </summary>
    public static SheetAnnotations Read(ReplicaContext context)
    {
        var views = new Dictionary<string, Listed>(StringComparer.Ordinal);
        foreach (var (name, view) in Views(context))
        {
            views.TryAdd(name, List(view));
        }

        return new SheetAnnotations(views);
    }

    /// <summary>
    /// Takes back what a replica reference has drawn into each view since it was read, and describes anything that could not be,
    /// whether a piece of it was left behind or what the sheet holds now could not be read.
    /// </summary>
    public string TakeBack(ReplicaContext context)
    {
        var taken = new Taken();
        foreach (var (name, view) in Views(context))
        {
            if (_views.TryGetValue(name, out var before))
            {
                TakeBack(context, name, view, before, taken);
            }
        }

        return taken.Describe();
    }

    private static void TakeBack(ReplicaContext context, string name, IView view, Listed before, Taken taken)
    {
        // A view whose first reading was incomplete is left alone, since anything absent from that
        // reading could have been there before and would be wrongly deleted.
        if (before.Unread is { } unread)
        {
            taken.Unread.Add($"'{name}' ({unread})");
            return;
        }

        var after = List(view);
        if (after.Unread is { } now)
        {
            taken.Unread.Add($"'{name}' ({now})");
        }

        // Annotations with no readable name cannot be matched against the first reading, so any
        // increase in their count is reported rather than removed.
        if (after.Unnamed > before.Unnamed)
        {
            taken.Unread.Add($"'{name}' ({after.Unnamed - before.Unnamed} annotation(s) whose name could not be read)");
        }

        // Only names absent from the first reading count as drawn, so whatever was on the view
        // beforehand is never removed here.
        var drawn = after.Named.Where(listed => !before.Named.ContainsKey(listed.Key))
            .Select(drawn => (drawn.Key, Reason: DrawingViewAnnotations.Remove(context.Doc, view, drawn.Value))).ToList();
        // Listed again after deleting, so a deletion SolidWorks reports as done but does not carry
        // out still counts as left.
        var listedAfter = List(view);
        foreach (var (drawnName, reason) in drawn)
        {
            // When the second listing is readable it decides; otherwise the removal's own reason
            // is the only evidence, and null counts as removed.
            var stays = listedAfter.Unread is null ? listedAfter.Named.ContainsKey(drawnName) : reason is not null;
            if (stays)
            {
                taken.Left.Add($"'{drawnName}' ({reason ?? "SolidWorks still lists it after deleting it"})");
            }
            else
            {
                taken.Removed.Add("'" + drawnName + "'");
            }
        }
    }

    /// <summary>
    /// Each view on the current sheet whose name can be read, with the view itself.
    /// </summary>
    private static IEnumerable<(string Name, IView View)> Views(ReplicaContext context)
    {
        return DrawingViewWalk.ViewsOnCurrentSheet(context.Drawing, null).SelectMany(view =>
        {
            // Views with no readable name are skipped, since the two readings are matched only by
            // name.
            var name = Supplied.Text(ComRead.Attempt("IView.GetName2", () => view.GetName2()).Value);
            return name is null ? Array.Empty<(string, IView)>() : new[] { (name, view) };
        });
    }

    private static Listed List(IView view)
    {
        var walk = AnnotationFamilyWalk.Collect<IAnnotation>(() => (object?)view.GetAnnotations(), () => view.GetFirstAnnotation3(), annotation => annotation.GetNext3());
        var tables = ComRead.Attempt("IView.GetTableAnnotations", () => view.GetTableAnnotations() as object[] ?? Array.Empty<object>());
        var named = new Dictionary<string, IAnnotation>(StringComparer.Ordinal);
        var unnamed = 0;
        // Tables are listed through their own annotation, because the annotation walk does not
        // necessarily include them; a table whose annotation cannot be read counts as unnamed.
        foreach (var annotation in walk.Items.Concat((tables.Value ?? []).OfType<ITableAnnotation>().Select(Of)))
        {
            if (annotation is not null && NameOf(annotation) is { } id)
            {
                // On a duplicate name the first annotation is kept and later ones are dropped.
                named.TryAdd(id, annotation);
            }
            else
            {
                unnamed++;
            }
        }

        // A table read that failed is added to the walk's incomplete list, so the whole view reads
        // as incomplete.
        var incomplete = tables.IsMeasured ? walk.Incomplete : walk.Incomplete.Append(tables.Describe()).ToList();
        return new Listed(named, unnamed, incomplete.Count == 0 ? null : string.Join(Separator, incomplete));
    }

    private static IAnnotation? Of(ITableAnnotation table) => ComRead.Attempt("ITableAnnotation.GetAnnotation", () => table.GetAnnotation()).Value;

    private static string? NameOf(IAnnotation annotation) => Supplied.Text(ComRead.Attempt("IAnnotation.GetName", () => annotation.GetName()).Value);

    private sealed class Taken
    {
        public List<string> Removed { get; } = new();
        public List<string> Left { get; } = new();
        public List<string> Unread { get; } = new();

        public string Describe()
        {
            var phrases = new List<string>();
            if (Removed.Count > 0)
            {
                // "none of it stays" is claimed only when nothing was left and nothing went
                // unread.
                phrases.Add("what it had drawn (" + string.Join(", ", Removed) + ") was removed" + (Left.Count + Unread.Count == 0 ? ", so none of it stays on the sheet" : ""));
            }

            if (Left.Count > 0)
            {
                phrases.Add(string.Join(", ", Left) + " it drew could not be removed and " + (Left.Count == 1 ? "stays" : "stay") + " on the sheet");
            }

            if (Unread.Count > 0)
            {
                phrases.Add(string.Join(", ", Unread) + " could not be read in full, so something it drew there may stay on the sheet");
            }

            // Each phrase starts with the separator so the result can be appended to an existing
            // message; it is empty when there is nothing to report.
            return phrases.Count == 0 ? "" : Separator + string.Join(Separator, phrases);
        }
    }

    /// <summary>What was on a view before a replica reference was drawn into it, matched by name, with whatever could not be read in full.</summary>
    private sealed record Listed(IReadOnlyDictionary<string, IAnnotation> Named, int Unnamed, string? Unread);
}
