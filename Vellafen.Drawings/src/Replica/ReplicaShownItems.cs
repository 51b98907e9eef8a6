using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Replica;

/// <summary>The reference's Hide/Show items, written over what the template left. Sketches are shown for as long as
/// an annotation is picked from them, and then the reference's own choice applies.</summary>
internal static class ReplicaShownItems
{
    private const string Phase = "sheet";

    /// <summary>Names the element for the log and the mirror.</summary>
    public const string ShownElement = "hide/show items";

    /// <summary>Names the element for a picked item's own sketch.</summary>
    public const string PickedElement = "sketches while picking";

    private const string Nothing = "nothing";

    private const string Unread =
        "the reference's Hide/Show items were not read when it was learned, so the template's stand";

    private const string ShownWhilePicking =
        "the template hides them, so they are shown until every dimension is drawn, then the reference's "
        + "Hide/Show items apply";

    private const string HiddenWhilePicking =
        "the template hides them and SOLIDWORKS kept them hidden, so nothing an annotation attaches to in a sketch "
        + "can be picked";

    private static readonly DisplayToggle Picked = ReferenceGeometryVisibility.Sketches;

    /// <summary>Brings sketches back for as long as an annotation is being picked from them.</summary>
    private static void ShowWhatPicksNeed(ReplicaContext context)
    {
        // When the document already shows sketches nothing is recorded, so the later build has no
        // template value to put back.
        if (context.Doc.GetUserPreferenceToggle(Picked.Value))
        {
            return;
        }

        // The template's hidden state is saved before showing, so the build step can restore it
        // when the reference recorded no choice for sketches.
        context.TemplateShownItems = new Dictionary<DisplayToggle, bool> { [Picked] = false };
        // An empty result means the show held; anything returned was refused.
        if (Set(context, new Dictionary<DisplayToggle, bool> { [Picked] = true }).Count is 0)
        {
            context.Log.Note(Phase, PickedElement, ShownWhilePicking);
            return;
        }

        context.Log.Approximate(Phase, PickedElement, HiddenWhilePicking);
    }

    /// <summary>The reference's own choice, written back where the template left it otherwise.</summary>
    private static void Build(ReplicaContext context)
    {
        // An empty record means the reference's choices were never read, and only the saved
        // template state is written back.
        var recorded = DrawingReferenceGeometryVisibility.Recorded(context.Reference.Document.Preferences);
        var withheld = Set(
            context,
            // what was brought back for the picks is the picks' business once they are done, not this element's
            context.TemplateShownItems.Where(item => !recorded.ContainsKey(item.Key))
                .Concat(recorded).ToDictionary(item => item.Key, item => item.Value));
        // With nothing recorded the log says the template stands rather than listing empty shows
        // and hides.
        var standing = recorded.Count is 0
            ? Unread
            : $"shows {Labels(recorded, true)}; hides {Labels(recorded, false)}";

        if (withheld.Count > 0)
        {
            context.Log.Approximate(Phase, ShownElement,
                $"{standing}; {DrawingReferenceGeometryVisibility.Labels(withheld)} did not hold");
            return;
        }

        if (recorded.Count is 0)
        {
            context.Log.Note(Phase, ShownElement, standing);
            return;
        }

        context.Log.Done(Phase, ShownElement, standing);
    }

    private static IReadOnlyList<DisplayToggle> Set(
        ReplicaContext context,
        IReadOnlyDictionary<DisplayToggle, bool> wanted)
    {
        // No write and no redraw happen for an empty set.
        if (wanted.Count is 0)
        {
            return [];
        }

        var withheld = ReferenceGeometryVisibility.Set(context.Doc, wanted);
        // SOLIDWORKS leaves a written choice off the screen until it is asked to draw again.
        context.Doc.GraphicsRedraw2();
        return withheld;
    }

    /// <summary>What a set of choices turns on or off, for the log and the mirror.</summary>
    private static string Labels(IReadOnlyDictionary<DisplayToggle, bool> wanted, bool shown)
    {
        var labelled = wanted.Where(pair => pair.Value == shown).Select(pair => pair.Key).ToList();
        // An empty side is logged as "nothing" rather than an empty list.
        return labelled.Count is 0 ? Nothing : DrawingReferenceGeometryVisibility.Labels(labelled);
    }

    /// <summary>The reference's own standing, on a sheet that asks for it.</summary>
    public static ReplicaElement Element { get; } =
        new(Phase, ShownElement, Build, 1);

    /// <summary>Sketches back for as long as a dimension is picked from them.</summary>
    public static ReplicaElement PickingElement { get; } =
        new(Phase, PickedElement, ShowWhatPicksNeed, 1);
}
