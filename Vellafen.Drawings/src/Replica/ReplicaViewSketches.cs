using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Hides in each replica view the sketches that its reference hides. Where the reference did not
/// record which sketches it hides, the view is left as it was drawn.
/// </summary>
internal static class ReplicaViewSketches
{
    /// <summary>The word a diagnostic about which sketches is filed under.</summary>
    private const string Subject = "sketches: ";

    /// <summary>Between the names in a list of sketches.</summary>
    private const string Separator = ", ";

    /// <summary>Between sketches not left as must be, each named with what kept it that way.</summary>
    private const string FaultSeparator = "; ";

    /// <summary>The view was not drawn in the replica.</summary>
    private const string NotDrawn =
        Subject + "its view was not drawn, so no sketch was hidden in it";

    /// <summary>The model a replica drew from the file alone is not open.</summary>
    private const string NoModel =
        Subject + "the model is not open, so its sketches could not be listed";

    /// <summary>Sketch visibility is off in the replica, so no sketch point can be picked.</summary>
    private const string SketchesOff =
        Subject + "Hide/Show sketches is off in the replica, so no sketch point can be picked to hide one";

    /// <summary>The view could not be made the active one for the broadcasts that pick its sketches.</summary>
    private const string NotActivated =
        Subject + "the view could not be activated to hide its sketches";

    /// <summary>Nothing was left to hide and nothing went untold.</summary>
    private const string NothingToHide =
        Subject + "its model shows none of the sketches its reference hides";

    /// <summary>Some sketches were to be hidden, but none of them was.</summary>
    private const string NoneHidden =
        Subject + "hides none of the sketches its reference hides";

    /// <summary>No sketch was to be hidden, but for some it was not told whether they show.</summary>
    private const string NoneTold =
        Subject + "its reference was not seen to hide any sketch";

    /// <summary>Every element that hides the sketches its reference tells it to.</summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        return ReplicaContext.ViewsOn(reference, sheet).Select(view => ElementFor(reference, view)).OfType<ReplicaElement>();
    }

    /// <summary>Which sketches the view must not show, or null when there is nothing to do for it.</summary>
    private static ReplicaElement? ElementFor(DrawingDocumentModel reference, DdmView view)
    {
        // Every listed sketch that is not known to be shown is to be hidden.
        if (view.Sketches is { } known)
        {
            // A sketch whose shown state is false or unknown is hidden; only one recorded as shown
            // is kept.
            var wanted = known.Where(sketch => sketch.Shown is not true).ToList();
            // An empty list means nothing to do, so no element is made for the view.
            return wanted is not [] ? ReplicaViews.For(view, (context, drawn) => Conceal(context, drawn, wanted)) : null;
        }

        // A view whose sketches were not read is left as drawn, and that is noted.
        if (Unread(reference, view.Name) is not { } why)
        {
            // No element is made, so the view is neither changed nor noted.
            return null;
        }

        return ReplicaViews.For(view, (context, drawn) => LeftAsDrawn(context, drawn, why));
    }

    /// <summary>
    /// The reason the view's sketches went unread, or null when they were read or when the
    /// reference hides every sketch anyway.
    /// </summary>
    private static string? Unread(DrawingDocumentModel reference, string view)
    {
        // When the reference hides every sketch anyway, an unread list of sketches is not
        // reported, since there is nothing view-specific to miss.
        return HidesEverySketch(reference) is false && reference.UnreadBecause(DdmReadSubjects.SketchesOf(view)) is { } why
            ? $"{Subject}which sketches its reference hides was not read ({why}), so none is hidden in it"
            : null;
    }

    /// <summary>Whether the reference showed them off, which is to hide every one in every view.</summary>
    internal static bool HidesEverySketch(DrawingDocumentModel reference)
    {
        // Only an explicit false counts; a preference that was not recorded, or is true, does not
        // hide every sketch.
        return DrawingReferenceGeometryVisibility.Recorded(reference.Document.Preferences).TryGetValue(ReferenceGeometryVisibility.Sketches, out var shown) && shown is false;
    }

    /// <summary>Kept as drawn, and the sketches left as they are noted on the drawing being saved.</summary>
    private static void LeftAsDrawn(ReplicaContext context, DdmView drawn, string why)
    {
        string phase = ReplicaViews.PhaseOf(drawn), name = drawn.Name;
        // A view that was not drawn is only noted; a drawn view whose sketches went unread is
        // logged as missed.
        if (context.ViewFor(name) is null) context.Log.Note(phase, name, NotDrawn);
        else context.Log.Missed(phase, name, why);
    }

    /// <summary>
    /// Hides in the view every sketch its reference hides, and reports how each of them stands.
    /// </summary>
    private static void Conceal(ReplicaContext context, DdmView drawn, IReadOnlyList<DdmViewSketch> concealed)
    {
        string phase = ReplicaViews.PhaseOf(drawn), name = drawn.Name;
        if (context.ViewFor(name) is not { } view) { context.Log.Note(phase, name, NotDrawn); return; }
        var bendLines = context.BendLinesHiddenIn.GetValueOrDefault(name);

        // A sketch of unknown visibility that the view's bend lines already hide is left alone.
        var wanted = concealed.Where(sketch => sketch.Shown is not null || bendLines?.Hides(sketch.Name, sketch.Component) is not true).ToList();
        // Nothing is logged here, because the bend lines already hide everything left.
        if (wanted.Count is 0) return;

        if (context.ModelOf(drawn) is not ReplicaViewModel.Drawn target || target.Doc is not { } model)
        {
            context.Log.Missed(phase, name, NoModel);
            return;
        }

        // Sketch points can only be picked while sketches are displayed in the drawing, so nothing
        // further is tried when that preference is off.
        if (context.Doc.GetUserPreferenceToggle(ReferenceGeometryVisibility.Sketches.Value) is false)
        {
            context.Log.Missed(phase, name, SketchesOff);
            return;
        }

        // The sketches a model shows are read once per model path and cached on the context, so
        // views of the same model share one reading.
        var shown = context.ModelSketches.TryGetValue(target.Path, out var known)
            ? known
            : context.ModelSketches[target.Path] = DrawingViewSketchVisibility.ShownIn(model);

        // The view stays active only for the life of this scope; the picks and hides below run
        // while it is active.
        using var _ = ActiveViewScope.Activate(context.Drawing, view.GetName2());
        if (!_.Activated) { context.Log.Missed(phase, name, NotActivated); return; }

        if (!DrawingViewSketchVisibility.Pickable(context.Doc, view, shown, fault => context.Log.Note("diagnostics", name, fault), out var picks, out var gap))
        {
            context.Log.Missed(phase, name, Subject + gap);
            return;
        }

        // Only sketches the reference recorded as not shown are clicked; those of unknown
        // visibility are reported as untold and left alone.
        var wantedShown = wanted.Where(sketch => sketch.Shown == false).Select(shown.Of).OfType<ModelSketch>().ToList();
        var shownWithheld = wanted.Where(sketch => sketch.Shown is null).Select(DdmViewSketches.Label).ToList();
        var (outcomes, passes) = Hide(picks, wantedShown, sketch => bendLines?.Hides(sketch.Name, sketch.Component) ?? false,
            beforeTheFirstHide: () => ReplicaConcealedAnnotations.Remember(context, name, view));
        // The effort text names the passes in the singular for exactly one pass, and otherwise in
        // the plural, including zero.
        Report(context, phase, name, outcomes, $"{passes} pass{(passes is 1 ? "" : "es")}, {picks.ZoomedPicks} pick(s) zoomed in", shownWithheld);
    }

    /// <summary>
    /// Clicks every model sketch in the list that is due, then reads again every one not yet
    /// hidden, until none is due; each sketch is clicked at most once.
    /// </summary>
    /// <param name="beforeTheFirstHide">Runs once, immediately before the first hide, and not when nothing needs one.</param>
    private static (IReadOnlyList<Outcome> Outcomes, int Passes) Hide(ViewSketchPicks picks, IReadOnlyList<ModelSketch> hidden, Func<ModelSketch, bool> hiddenByNameBefore, Action beforeTheFirstHide)
    {
        // Sketches are keyed by reference, so two equal model sketches stay separate entries, each
        // with its own readings and its own single click.
        var first = new Dictionary<ModelSketch, SketchReading?>(ReferenceEqualityComparer.Instance);
        foreach (var sketch in hidden) first[sketch] = picks.Read(sketch);
        // The first readings are kept apart from the latest ones, because the final fate compares
        // the two.
        var last = new Dictionary<ModelSketch, SketchReading?>(first, ReferenceEqualityComparer.Instance);
        var attempted = new HashSet<ModelSketch>(ReferenceEqualityComparer.Instance);
        var passes = 0;

        // Each pass clicks only sketches not yet attempted, so the loop ends after at most as many
        // passes as there are sketches. For example, three sketches shown at first, with one
        // coming into view after the others are hidden, take two passes.
        for (var due = Due(hidden, last, attempted.ToReadOnlySet()); due.Count > 0; due = Due(hidden, last, attempted.ToReadOnlySet()))
        {
            // The callback runs once before the first click, and never when no sketch is due, so
            // the remembered annotations reflect the view before any hide.
            if (passes++ is 0) beforeTheFirstHide();

            foreach (var sketch in due) { attempted.Add(sketch); picks.Hide(sketch); }

            // Only sketches not yet read as hidden are read again; one read as hidden stays as it
            // was read.
            foreach (var sketch in hidden.Where(sketch => last[sketch]?.Sight is not SketchSight.Hidden))
            {
                last[sketch] = picks.Read(sketch);
            }
        }

        return (hidden.Select(sketch => Settled(sketch, first[sketch], last[sketch], attempted.Contains(sketch), hiddenByNameBefore(sketch))).ToList(), passes);
    }

    /// <summary>The sketches not yet clicked that are addressed by name or still shown.</summary>
    private static List<ModelSketch> Due(IReadOnlyList<ModelSketch> hidden, IReadOnlyDictionary<ModelSketch, SketchReading?> last, IReadOnlySet<ModelSketch> attempted)
    {
        // A sketch addressed by name is clicked even if its reading is not shown, since hiding it
        // by name does not depend on a point being visible.
        return hidden.Where(sketch => !attempted.Contains(sketch) && (ByName(sketch) || last[sketch]?.Sight is SketchSight.Shown)).ToList();
    }

    /// <summary>A sketch addressed by the name it gave its entities, alone rather than under a component.</summary>
    private static bool ByName(ModelSketch sketch) => sketch.Component is null;

    private static Outcome Settled(ModelSketch sketch, SketchReading? first, SketchReading? last, bool attempted, bool hiddenByNameBefore)
    {
        // A sketch counts as hidden by name when it was clicked while addressed by name, or when
        // the view's bend lines already hid it by name; either way the report may say the hide was
        // by name.
        var nameKnown = (attempted && ByName(sketch)) || hiddenByNameBefore;
        var fate = last?.Sight switch
        {
            null => Fate.OutOfView,
            SketchSight.Shown => Fate.StillDrawn,
            SketchSight.Covered => Fate.Covered,
            _ => first?.Sight is SketchSight.Hidden && !hiddenByNameBefore ? Fate.NotFound : Fate.Hidden,
        };
        return new(sketch, fate, nameKnown, last?.Under ?? []);
    }

    /// <summary>States at Done when every sketch it must hide is hidden, at Approximate otherwise, always with the count of passes that took it there and what of the rest is known.</summary>
    private static void Report(ReplicaContext context, string phase, string name, IReadOnlyList<Outcome> outcomes, string effort, IReadOnlyList<string> untold)
    {
        var hidden = outcomes.Where(outcome => outcome.Fate is Fate.Hidden).Select(outcome => outcome.Sketch.Label).ToList();
        // With nothing hidden, the message distinguishes sketches that were tried, sketches that
        // were never told, and an empty list, in that order.
        var what = hidden.Count is > 0
            ? $"{Subject}hides {string.Join(Separator, hidden)} as its reference does ({effort})"
            : outcomes.Count > 0 ? NoneHidden : untold.Count > 0 ? NoneTold : NothingToHide;
        var details = outcomes.Select(Fault).OfType<string>().Concat(untold.Select(label => $"whether its reference shows {label} was not told when the reference was read, so it is left as the view draws it")).ToList();
        // The view is done only when no sketch has a fault and no sketch went untold; otherwise
        // every detail is appended to the summary.
        if (details.Count is 0) context.Log.Done(phase, name, what);
        else context.Log.Approximate(phase, name, what + FaultSeparator + string.Join(FaultSeparator, details));
    }

    /// <summary>What keeps a sketch from standing as its reference has it: null when it was hidden.</summary>
    private static string? Fault(Outcome outcome)
    {
        var label = outcome.Sketch.Label;
        var under = string.Join(Separator, outcome.Under);
        return outcome.Fate switch
        {
            Fate.Hidden => null,
            Fate.StillDrawn => $"{label} is still drawn",
            Fate.Covered when outcome.ByName => $"{label} was hidden by name, but every point of it probed lies under {under}, so the hide could not be confirmed",
            Fate.Covered => $"whether {label} is drawn could not be told: every point of it probed lies under {under}",
            Fate.NotFound => $"none of the points of {label} could be picked where the view should draw it, so whether it is drawn could not be told" + (outcome.ByName ? " (it was hidden by name)" : ""),
            _ => $"no point of {label} lies inside the view, so whether it is drawn could not be told" + (outcome.ByName ? " (it was hidden by name)" : ""),
        };
    }

    /// <summary>A sketch the reference hides, and how it stands once every hide left has been tried.</summary>
    private sealed record Outcome(ModelSketch Sketch, Fate Fate, bool ByName, IReadOnlyList<string> Under);

    /// <summary>Where a sketch the reference hides stands after every hide left has been tried.</summary>
    private enum Fate
    {
        /// <summary>The view hides it, as its reference does.</summary>
        Hidden,

        /// <summary>The view still draws it.</summary>
        StillDrawn,

        /// <summary>Every point of it probed lies under other geometry.</summary>
        Covered,

        /// <summary>None of its points could be picked, so whether it is drawn could not be told.</summary>
        NotFound,

        /// <summary>No point of it lies inside the view, so whether it is drawn could not be told.</summary>
        OutOfView,
    }
}
