using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// What to say about the bodies a view shows.
/// </summary>
internal sealed record ReplicaBodies(string Detail, string? Fault, string? Unverified)
{
    /// <summary>The stated answer for a view that shows the bodies the reference showed.</summary>
    public static ReplicaBodies AsDrawn { get; } = new(string.Empty, null, null);
}

/// <summary>
/// Shows the bodies the reference drawing shows in a drawn view.
/// </summary>
internal static class ReplicaViewBodies
{
    private const string FaultSeparator = "; ";

    /// <summary>
    /// Shows the bodies <paramref name="reference"/> shows in <paramref name="view"/>,
    /// or reports why they could not be shown or read.
    /// </summary>
    /// <remarks>
    /// A reference that recorded no bodies leaves the view as drawn, and says the bodies
    /// were not verified when they were not read while the reference was learned.
    /// </remarks>
    public static ReplicaBodies Show(ReplicaContext context, IView view, DdmView reference)
    {
        var wanted = reference.Bodies;
        if (wanted == null || wanted.Count == 0) return Unrecorded(context.Reference, reference);
        // Reads the view once before changing anything, so a view that already shows the wanted
        // bodies is left untouched and reports nothing.
        return Shows(view, wanted) ? ReplicaBodies.AsDrawn : Shown(view, wanted);
    }

    private static bool Shows(IView view, IReadOnlyList<DdmViewBody> wanted)
    {
        var drawn = DrawingViewBodies.Shown(view);
        // A view whose bodies cannot be read counts as not showing them, which sends it on to be
        // changed.
        return drawn.Value != null && Shows(drawn.Value, wanted);
    }

    private static bool Shows(IEnumerable<NamedBody> drawn, IReadOnlyList<DdmViewBody> wanted)
    {
        return DdmViewBodies.Same(wanted, DrawingViewBodies.Names(drawn));
    }

    private static ReplicaBodies Unrecorded(DrawingDocumentModel reference, DdmView view)
    {
        // With no bodies recorded there is nothing to compare, so the view only earns a note when
        // the reference says it failed to read them.
        var because = reference.UnreadBecause(DdmReadSubjects.BodiesOf(view.Name));
        return because == null
            ? ReplicaBodies.AsDrawn
            : new ReplicaBodies(string.Empty, null,
                "bodies not verified: which bodies it shows was not read when the "
                    + "reference was learned (" + because + ")");
    }

    private static ReplicaBodies Shown(IView view, IReadOnlyList<DdmViewBody> wanted)
    {
        var chose = Chosen(view, wanted);
        // A choice that failed ends the attempt here; the view is not read back, because its
        // bodies were never set.
        if (chose != null) return Faulted(Wanted(wanted) + ", but " + chose);
        // Reads the view again after choosing, so the answer rests on what SolidWorks now shows
        // rather than on what was asked of it.
        var read = DrawingViewBodies.Shown(view);
        var shown = read.Value;
        if (shown == null)
            return Faulted(Wanted(wanted) + ", but which bodies it shows could not be read "
                +"back (" + read.Describe() + ")");
        if (!Shows(shown, wanted))
            return Faulted("it shows " + DdmViewBodies.Listed(DrawingViewBodies.Names(shown))
                + " where the reference shows only " + DdmViewBodies.Listed(wanted));
        // A successful change returns a detail that is appended to the view's own report, which is
        // why it opens with a comma.
        return new ReplicaBodies(", showing only " + DdmViewBodies.Listed(wanted), null, null);
    }

    /// <summary>Why the wanted bodies could not be chosen, or <see langword="null"/>.</summary>
    private static string? Chosen(IView view, IReadOnlyList<DdmViewBody> wanted)
    {
        var context = DrawingViewBodies.OfItsPart(view);
        var part = context.Value;
        if (part == null) return "its part's bodies could not be listed (" + context.Describe() + ")";
        var active = DrawingViewBodies.Configuration(view);
        var shown = active.Value;
        // The part's bodies are listed for its active configuration, so a view in another
        // configuration would be matched against the wrong bodies.
        if (!ConfigurationNames.Same(shown, part.Configuration))
            return "its part has configuration '" + part.Configuration + "' active, not the view's "
                + "'" + shown + "', so none of its bodies was chosen";
        var matched = DdmViewBodies.Match(wanted,
            part.Bodies.Select(b => (b.Name, b.Body)).ToList(),
            b => DrawingViewBodies.Faces(b).OrNull());
        // Any wanted body left unmatched stops the choice, so the view is never left showing only
        // part of what the reference showed.
        if (matched.Unmatched.Count > 0) return string.Join(FaultSeparator, matched.Unmatched);
        try
        {
            DrawingViewBodies.Show(view, matched.Bodies);
            return null;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or ArgumentException or InvalidCastException or InvalidOperationException)
        {
            return "SolidWorks did not take them (" + e.GetType().Name + ": " + e.Message + ")";
        }
    }

    private static ReplicaBodies Faulted(string fault)
    {
        return new ReplicaBodies(string.Empty, fault, null);
    }

    /// <summary>The opening of a fault: which bodies the view should show.</summary>
    private static string Wanted(IReadOnlyList<DdmViewBody> wanted)
    {
        return "it should show only " + DdmViewBodies.Listed(wanted);
    }
}
