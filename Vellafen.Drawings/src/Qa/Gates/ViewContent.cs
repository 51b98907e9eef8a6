using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>G9's judgement: whether a view made of a part shows anything, from the lines it drew with.</summary>
public static class ViewContent
{
    /// <summary>The findings for the views made of a part, judged from their lines.</summary>
    public static IEnumerable<GateFinding> OfPartViews(DrawingDocumentModel ddm)
        => ddm.Views.Where(view => view.RefModelIsAssembly == false).Select(OfPartView).OfType<GateFinding>();

    /// <summary>The finding a view that drew nothing is reported to be.</summary>
    public static GateFinding ShowsNothing(DdmView view, string because)
        => new("G9", "sheet.view_shows_nothing", GateStatus.Fail,
            $"view {view.Name} shows nothing: {because}", view.Sheet, view.Name, [view.Id]);

    /// <summary>The finding a view whose content could not be checked is reported to be.</summary>
    public static GateFinding Unchecked(DdmView view, string because)
        => new("G9", "sheet.view_content_unread", GateStatus.Unmeasured,
            $"view {view.Name}: whether it shows anything could not be checked, because {because}", view.Sheet, view.Name, [view.Id]);

    private static GateFinding OfPartView(DdmView view)
    {
        // A view without line data is not judged.
        if (view.Polylines is not { } polylines)
            return null;

        // Lines that were present but not read back are reported as unchecked, rather than treated
        // as an empty view.
        if (!polylines.Decoded)
            return Unchecked(view, "its lines were not read back");

        // Any drawn entity at all is enough for the view to pass with no finding.
        if (polylines.Entities is { Count: > 0 })
            return null;

        // An empty view whose model is unloaded cannot be blamed on the model, so it is unchecked
        // rather than failed.
        return view.ModelUnloaded == true
            ? Unchecked(view, "its model is not loaded")
            : ShowsNothing(view, $"{view.RefModelFile ?? "its model"} has no edge to draw in it");
    }
}
