using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Keeps the bend notes of a flat pattern from printing over its holes. The check, and the seat the
/// note falls back on, belong to <see cref="BendNoteSeat"/>; what is left here is to fetch the flat
/// pattern's holes and its notes, move a bend-line note along its own bend line when it prints over
/// one of those holes, and write it back.
/// </summary>
internal static class BendNotesOverHoles
{
    /// <summary>
    /// Seats every bend-line note on the flat pattern clear of a hole. Each note is moved along the
    /// bend line it stands nearest to, and a seat is taken only if nothing else on the sheet stands
    /// there — another view, another note, a dimension of the flat, or a keep-out zone.
    /// </summary>
    public static void Seat(
        ToolContext context, IView flat, string viewName, List<string> warnings)
    {
        // Without the model-to-sheet transform neither the holes nor the bend lines can be placed
        // on the sheet, so the notes are left where they are.
        double[]? modelToSheet = ViewRegions.ModelToSheet(flat).Value;
        if (modelToSheet is null) return;

        double[]? outline = ViewRegions.Outline(flat).Value;
        // An outline is read as a rectangle of at least four numbers; anything shorter gives no
        // bound for a new seat.
        if (outline is null || outline.Length < 4) return;

        List<double[]> holes = HolesOf(flat, modelToSheet);
        IReadOnlyList<PlaneSegment> bendLines = SheetMetalDimensionStage.BendLinesOnSheet(flat, modelToSheet);
        // With no hole there is nothing to clear, and with no bend line there is no line to slide
        // a note along.
        if (holes.Count == 0 || bendLines.Count == 0) return;

        List<INote> notes = ComRead.Attempt(
            "IView.GetNotes", () => flat.GetNotes() as object[]).Value?.OfType<INote>().ToList()
            ?? new List<INote>();
        // Built once before the loop; each note seated afterwards is added to it, so later notes
        // avoid earlier ones.
        List<double[]> taken = WhatElseIsOnTheSheet(context, flat, notes);
        double[] paper = RectGeometry.Paper(context.SheetWidthM, context.SheetHeightM);

        // Only bend-line notes move; every other note of the flat stays in the taken list as an
        // obstacle.
        foreach (INote note in notes.Where(DrawingDocumentProbe.IsBendLineNote))
        {
            IAnnotation? annotation = ComRead.Attempt(
                "INote.GetAnnotation", () => note.GetAnnotation() as IAnnotation).Value;
            if (annotation is null) continue;

            double[]? box = AnnotationTextBoxReader.BoxOf(annotation);
            if (box is null || box.Length < 4) continue;

            if (BendNoteSeat.PrintsOverAHole(box, holes))
            {
                PlaneSegment bendLine = NearestTo(box, bendLines);
                if (!Moved(annotation, box, bendLine, holes, taken, outline, paper))
                    warnings.Add(viewName + ": a bend note prints over a hole and no free seat " +
                                 "along its bend line was found");
            }

            // The box is read back after a possible move so the note's final place is blocked; if
            // the read fails, its old box stands in.
            taken.Add(AnnotationTextBoxReader.BoxOf(annotation) ?? box);
        }
    }

    /// <summary>
    /// Moves the note by the distance its box has to travel to reach a free seat clear of the holes;
    /// false when no such seat was found or the note could not be moved there.
    /// </summary>
    private static bool Moved(
        IAnnotation annotation, double[] box, PlaneSegment bendLine,
        IReadOnlyList<double[]> holes, List<double[]> taken, double[] outline, double[] paper)
    {
        // The result is read as an x and y offset on the sheet, added to the note's current
        // position.
        double[]? deltas = BendNoteSeat.ClearOfTheHoles(box, bendLine, holes, taken, outline, paper);
        if (deltas is null) return false;

        double[]? position = ComRead.Attempt(
            "IAnnotation.GetPosition", () => annotation.GetPosition() as double[]).Value;
        if (position is null || position.Length < 2) return false;

        // Success is what the writer reports as landed, not merely that a seat was found.
        return AnnotationPositionWriter.To(
            annotation, position[0] + deltas[0], position[1] + deltas[1]).Landed;
    }

    /// <summary>
    /// The flat pattern's holes — its closed circles — as the sheet rectangles they print in.
    /// </summary>
    private static List<double[]> HolesOf(IView flat, double[] modelToSheet)
    {
        // Circle radii are in model units; multiplying by the view scale gives their size on the
        // sheet, while the centre goes through the full transform.
        double scale = ViewRegions.Scale(flat);
        return VisibleViewGeometry.Read(flat, VisibleViewGeometry.WholeView)
            .SelectMany(scope => scope.Edges)
            .Select(edge => edge.Circle)
            .OfType<EdgeCircle>()
            .Where(circle => circle.Closed)
            .Select(circle =>
            {
                SheetPoint centre = ViewRegions.OnSheet(
                    modelToSheet,
                    new[] { circle.Centre.X, circle.Centre.Y, circle.Centre.Z });
                double radius = circle.Radius * scale;
                // Each hole becomes its bounding square on the sheet, left, bottom, right, top; a
                // centre at (0.10, 0.05) with sheet radius 0.004 gives [0.096, 0.046, 0.104,
                // 0.054].
                return new[] { centre.X - radius, centre.Y - radius, centre.X + radius, centre.Y + radius };
            })
            .ToList();
    }

    /// <summary>
    /// Every box on the sheet a bend note must not land on: the other model views on the current
    /// sheet (told apart from the flat by name), the flat's dimensions, every note that is not a
    /// bend-line note, and the keep-out zones.
    /// </summary>
    private static List<double[]> WhatElseIsOnTheSheet(
        ToolContext context, IView flat, IReadOnlyList<INote> notes)
    {
        string flatName = DrawingViewNames.OrEmpty(flat);

        // Views are compared by name, case-insensitively, so the flat never blocks its own notes.
        IEnumerable<double[]?> views = DrawingViewWalk.ModelViewsOnCurrentSheet(context.Drawing)
            .Where(view => !string.Equals(DrawingViewNames.OrEmpty(view), flatName, StringComparison.OrdinalIgnoreCase))
            .Select(view => ViewRegions.Outline(view).Value)
            .Where(outline => outline is not null && outline.Length >= 4);

        IEnumerable<double[]?> dimensions = ViewDimensionReadBack.Of(flat)
            .Select(dimension => AnnotationTextBoxReader.BoxOf(dimension.Annotation));

        // Bend-line notes are left out here because they are the ones being moved and are added to
        // the list one by one as they are seated.
        IEnumerable<double[]?> taken = notes
            .Where(note => !DrawingDocumentProbe.IsBendLineNote(note))
            .Select(note => AnnotationTextBoxReader.BoxOf(note.GetAnnotation() as IAnnotation));

        // Keep-out boxes are stored as fractions of the sheet; on a 0.42 by 0.297 sheet, 0.5
        // across is 0.21.
        IEnumerable<double[]?> keepOuts = (context.KeepOuts ?? [])
            .Where(zone => zone.NormalizedBbox.Length >= 4)
            .Select(zone => new[]
            {
                zone.NormalizedBbox[0] * context.SheetWidthM, zone.NormalizedBbox[1] * context.SheetHeightM,
                zone.NormalizedBbox[2] * context.SheetWidthM, zone.NormalizedBbox[3] * context.SheetHeightM
            });

        // Boxes that could not be read come through as null and are dropped here.
        return views.Concat(dimensions).Concat(taken).Concat(keepOuts).OfType<double[]>().ToList();
    }

    /// <summary>Whichever bend line the note stands nearest to is the one its leg points at.</summary>
    private static PlaneSegment NearestTo(double[] box, IReadOnlyList<PlaneSegment> bendLines)
    {
        // Distance is measured from the centre of the note's text box.
        double centreX = (box[0] + box[2]) / 2;
        double centreY = (box[1] + box[3]) / 2;
        // Precondition: the caller has already returned on an empty list, so First never throws
        // here.
        return bendLines.OrderBy(line => DistanceTo(line, centreX, centreY)).First();
    }

    private static double DistanceTo(PlaneSegment line, double x, double y)
    {
        Vec3 direction = line.Direction;
        // Projects the point onto the line and clamps the projection to the segment, so a point
        // beyond an end measures to that end; this assumes Direction has unit length.
        double t = Math.Clamp(
            (x - line.X1) * direction.X + (y - line.Y1) * direction.Y, 0.0, line.Length);
        return Math.Sqrt(Math.Pow(x - (line.X1 + direction.X * t), 2) +
                         Math.Pow(y - (line.Y1 + direction.Y * t), 2));
    }
}
