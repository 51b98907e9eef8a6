using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>Puts back the annotations that the sketch hides had hidden with their view.</summary>
internal static class ReplicaConcealedAnnotations
{
    public const string ConcealedElement = "annotations the sketch hides concealed";

    const string Phase = "sheet";
    const bool EveryView = false;
    const string Separator = ", ";
    const string FaultSeparator = "; ";

    public static ReplicaElement Element { get; } = new(Phase, ConcealedElement, Build, 1);

    /// <summary>Remembers the annotations a view shows right now.</summary>
    public static void Remember(ReplicaContext context, string name, IView view)
    {
        (var visible, int unnamed) = Named(view);
        // Visibility is kept as the int the annotation reports, so the value read here can be
        // written back unchanged and compared with what the view shows later.
        var visibleNow = visible.ToDictionary(pair => pair.Key, pair => (int)pair.Value.Visible, StringComparer.Ordinal);

        // A view hidden more than once keeps the state from its first hide: older entries
        // overwrite the fresh read, so a second hide cannot record the already-hidden state as the
        // one to restore.
        if (context.ConcealedAnnotations.TryGetValue(name, out var remembered))
        {
            foreach (var (key, value) in remembered.Visible)
                visibleNow[key] = value;
            // Unnamed takes the larger count, so a later read that saw fewer cannot hide that some
            // annotations were never checked.
            context.ConcealedAnnotations[name] = remembered with
            {
                Visible = visibleNow,
                Unnamed = Math.Max(remembered.Unnamed, unnamed)
            };
        }
        else
            context.ConcealedAnnotations[name] = new ConcealedViewAnnotations(
                context.Sheet, visibleNow, unnamed);
    }

    static void Build(ReplicaContext context)
    {
        // Again now: a later element may have shown one.
        ReplicaModelSketches.HideAgain(context);
        // With nothing remembered there is nothing to give back, and neither a rebuild nor a log
        // line is produced.
        if (context.ConcealedAnnotations.Count == 0)
            return;

        // A hide does not rebuild the sheet, so the views are rebuilt first; otherwise the
        // visibility read below could still be the one from before the hide.
        context.Doc.ForceRebuild3(EveryView);

        var shownAgain = new List<string>();
        var faults = new List<string>();
        foreach ((string name, var remembered) in context.ConcealedAnnotations)
        {
            // Each remembered view lies on the sheet it was read on, which must be entered before
            // its view can be looked up.
            ReplicaSheet.Enter(context, remembered.Sheet);
            var view = context.ViewFor(name);
            if (view is null)
            {
                faults.Add($"'{name}' could not be found to read its annotations again");
                continue;
            }

            GiveBack(name, view, remembered, shownAgain, faults);
            SolidWorksThreadProgress.Report();
        }

        var printed = shownAgain.Count == 0
            ? "no annotation changed when its view's sketches were hidden"
            : $"shows {string.Join(Separator, shownAgain)} as before its view's sketches were hidden";
        // Any fault, even a single missing annotation, turns the whole element from done into
        // approximate.
        if (faults.Count == 0)
            context.Log.Done(Phase, ConcealedElement, printed);
        else
            context.Log.Approximate(Phase, ConcealedElement,
                printed + FaultSeparator + string.Join(FaultSeparator, faults));
    }

    /// <summary>
    /// Shows each annotation again wherever the sketch's hide took it, and leaves alone
    /// the ones the author hid on purpose. A hide does not rebuild the sheet,
    /// so the state read at the hide would have missed what a showing after it moved.
    /// </summary>
    static void GiveBack(string name, IView view, ConcealedViewAnnotations remembered,
        List<string> shownAgain, List<string> faults)
    {
        var now = Named(view).Annotations;
        foreach ((string annotation, int wasVisible) in remembered.Visible)
        {
            string printed = $"{annotation}@{name}";
            if (!now.TryGetValue(annotation, out var current))
            {
                faults.Add($"{printed} is no longer in the view");
                continue;
            }

            // An annotation that already shows as before is neither written nor reported.
            if (current.Visible == wasVisible)
                continue;
            current.Visible = wasVisible;
            // The value is read back after setting it, because the set can fail to take; only a
            // confirmed change counts as shown again.
            if (current.Visible == wasVisible)
                shownAgain.Add(printed);
            else
                faults.Add($"{printed} did not take back the visibility it had before the hide");
        }

        // Annotations without a name of their own cannot be matched between the hide and now, so
        // they are reported as a fault rather than restored.
        if (remembered.Unnamed > 0)
            faults.Add(
                $"{remembered.Unnamed} annotation(s) of '{name}' have no name of their own, so whether the hide concealed them was not checked");
    }

    /// <summary>Looks for an annotation with its name, and how many it could not be told apart by.</summary>
    static (Dictionary<string, IAnnotation> Annotations, int Unnamed) Named(IView view)
    {
        var annotations = new Dictionary<string, IAnnotation>(StringComparer.Ordinal);
        int unnamed = 0;
        foreach (IAnnotation annotation in DrawingViewAnnotations.All(view))
        {
            string? name = annotation.GetName();
            // An empty name and every repeat of a name already seen both count as unnamed; only
            // the first annotation with a given name is kept and matched.
            if (name is not { Length: > 0 } || !annotations.TryAdd(name, annotation))
                unnamed++;
        }

        return (annotations, unnamed);
    }
}
