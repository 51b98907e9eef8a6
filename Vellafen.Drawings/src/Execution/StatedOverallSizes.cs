namespace Vellafen.Drawings.Execution;

using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;

/// <summary>
/// Files the overall size the plan stated as drawn dimensions: one
/// measures each overall extent of the part along a drawing axis, placing
/// each the same way model dimensions are mounted and kept clear of the
/// views. Returned per seated view id so the package can tell each chart
/// which dimensions are already on the sheet.
/// </summary>
internal static class StatedOverallSizes
{
    /// <summary>
    /// The overall dimensions mounted in one seated view – the view's
    /// statement resolves only among the ones this view files itself.
    /// </summary>
    public sealed record Stated(string ViewId, IReadOnlyList<SolidWorks.Interop.sldworks.IAnnotation> Created);

    /// <summary>
    /// Views without a planned id, without a stated size, or missing from the map are skipped, so
    /// the result can hold fewer entries than the plan has views.
    /// </summary>
    public static IReadOnlyList<Stated> Write(
        SolidWorks.Interop.sldworks.IModelDoc2 drawingModelDoc,
        SolidWorks.Interop.sldworks.IDrawingDoc drawing,
        IReadOnlyList<DrawingViewSpec> planned,
        IReadOnlyDictionary<string, SolidWorks.Interop.sldworks.IView> viewsByPlannedId,
        RoundFaceAxes roundFaces,
        double sheetW,
        double sheetH,
        double? borderMarginMetres,
        IReadOnlyList<double[]> keepOuts,
        List<string> warnings,
        OverallSizeTolerancing? tolerancing = null)
    {
        var stated = new List<Stated>();
        // Left null until a view first needs seating, so a plan with no stated sizes never probes
        // the sheet.
        List<double[]>? placed = null;
        foreach (var spec in planned)
        {
            if (spec?.Id is not string id) continue;
            if (spec.StatesOverallSize is not { } size
                || !viewsByPlannedId.TryGetValue(id, out var view))
                continue;
            // Only once a size actually needs seating: unseated boxes
            // must not be gathered before they are placed.
            placed ??= DrawingDocumentProbe.AnnotationBoxes(viewsByPlannedId.Values, warnings);
            var result = EnvelopeDimensionWriter.ApplyAcross(
                drawingModelDoc, drawing, view, id, size, roundFaces, warnings);
            // A view whose writer created nothing is left out of the result, not listed with an
            // empty set.
            if (result.Created.Count == 0) continue;
            // Tolerancing comes before seating, so each box is measured with the text it will
            // carry.
            tolerancing?.Apply(drawingModelDoc, id, spec.Kind, result.Created, warnings);
            var created = result.Created.ToList();
            // The plan's keep‑outs join the seating: a stated size must
            // not sit on the part or its own rows either.
            DimensionWriter.Seat(drawingModelDoc, viewsByPlannedId, id, view,
                created, placed.Concat(keepOuts ?? System.Array.Empty<double[]>()),
                sheetW, sheetH, borderMarginMetres, warnings);
            // Once placed, each size stays somewhere later dimensions
            // must not touch.
            placed.AddRange(DimensionWriter.TextBoxesOf(created));
            // The list the writer returned is stored, not the copy handed to seating.
            stated.Add(new Stated(id, result.Created));
        }
        // Entries follow the plan's order, one per view that created at least one dimension.
        return stated;
    }
}
