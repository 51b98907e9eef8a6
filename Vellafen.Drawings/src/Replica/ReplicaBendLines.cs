/*
 * Hides folded sheet-metal bend line sketches in each replica view, passing DrawnBy so that each
 * sketch is judged against whether the matching reference view shows it, and logs how each view
 * turned out. The result for each view is also kept in BendLinesHiddenIn under the view's name.
 */
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Replica;

internal static class ReplicaBendLines
{
    public const string ElementName = "folded sheet-metal bend lines";

    public static ReplicaElement Element { get; } = new(
        Phase: "sheet",
        Name: ElementName,
        Build: Hide,
        Budgets: 1);

    private static void Hide(ReplicaContext context)
    {
        foreach (var drawn in context.ReferenceViews)
        {
            var view = context.ViewFor(drawn.Name);
            // Reference views with no replica counterpart are skipped and get no entry in
            // BendLinesHiddenIn.
            if (view is null) continue;
            Report(context, drawn,
                context.BendLinesHiddenIn[drawn.Name] = context.BendLines.HideIn(view, sketch => DrawnBy(drawn, sketch)));
        }
    }

    /// <summary>Whether the reference view shows this sketch.</summary>
    private static bool DrawnBy(DdmView drawn, FoldedBendLineSketch sketch) =>
        drawn.Sketches?.Any(recorded => recorded.Shown is true && sketch.Is(recorded.Name, recorded.Component)) is true;

    private static void Report(ReplicaContext context, DdmView drawn, BendLinesInView inView)
    {
        var phase = ReplicaViews.PhaseOf(drawn);
        switch (inView.Fault)
        {
            case not null when inView.Hid is { } hid:
                context.Log.Approximate(phase, drawn.Name, $"{hid}; {inView.Fault}");
                break;
            case not null:
                context.Log.Approximate(phase, drawn.Name, inView.Fault);
                break;
            // A view with neither a fault nor anything hidden falls through this switch and is not
            // logged.
            case null when inView.Hid is { } hid:
                context.Log.Done(phase, drawn.Name, hid);
                break;
        }
    }
}
