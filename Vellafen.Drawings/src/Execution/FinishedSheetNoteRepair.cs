using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Moves the notes on the finished sheet that run past the border or over the title block to the nearest clear place
/// beside their view. Bend notes keep their place on their bend line and are only reported.
/// </summary>
internal static class FinishedSheetNoteRepair
{
    public static void Apply(IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        // Only a drawing document has sheets and views to repair; any other document is left as it
        // is, with no warning.
        if (drawingModelDoc is not IDrawingDoc drawing)
            return;

        // Falls back to the default paper where the sheet size cannot be read, so the drawable
        // area below is null only when that paper has no size either.
        var (sheetWidth, sheetHeight) = FinishedSheetTextRepair.SheetExtentMetres(drawing);
        var drawable = FinishedSheetTextRepair.DrawableArea(sheetWidth, sheetHeight);
        var keepOuts = DrawingEditKeepOutGuard.SheetKeepOutsMetres(drawing, sheetWidth, sheetHeight);
        // Read once and shared by the note search, the occupancy seed and the view outlines, so
        // all three see the same set of views.
        var views = DrawingViewWalk.ModelViewsOnCurrentSheet(drawing, null).ToList();

        // Every note off the drawing area, split by whether it is pinned to a bend line.
        var offTheSheet = views.SelectMany(NotesOn).ToList()
            .Where(seated => OffTheDrawingArea(seated.Box, drawable, keepOuts))
            .ToLookup(OnItsBendLine);

        // A bend note is never moved here, because its place is tied to its bend line; the only
        // way out is to move or rescale its view.
        foreach (var pinned in offTheSheet[true])
            warnings.Add($"bend note '{DrawingText.Quote(TextOf(pinned.Note))}' on {pinned.View} runs past the border or over "
                         + "the title block and keeps its place on its bend line, so move or rescale its view before release");

        // Only notes that are not on a bend line are candidates for moving; with none of them, no
        // occupancy needs building.
        var astray = offTheSheet[false].ToList();
        if (astray.Count == 0)
            return;

        // What a moved note may not land on: the keep-outs, every other annotation on the sheet and every view outline.
        var occupancy = SheetOccupancy.Seed(keepOuts, null,
            DrawingDocumentProbe.AnnotationBoxes(views, null)
                .Where(box => astray.All(seated => !SameBox(seated.Box, box)))
                .ToList());
        // Views whose outline cannot be read reserve nothing, which is the same rule NotesOn uses
        // to skip their notes.
        occupancy.ReserveAll(views.Select(OutlineOf).OfType<double[]>());

        var moved = 0;
        foreach (var seated in astray)
        {
            // No distance limit is passed, so a note may travel any distance as long as it stays
            // beside its own view's outline.
            var settled = AnnotationSettler.Settle(seated.Annotation, seated.Outline, drawable, occupancy, double.PositiveInfinity);
            // A place counts only if the settled box is also back inside the border and clear of
            // the keep-outs; a place the settler accepts that is still off the sheet is reported,
            // not counted.
            if (settled.Outcome == AnnotationSettler.Result.Placed && !OffTheDrawingArea(settled.Box, drawable, keepOuts))
                moved++;
            else
                warnings.Add($"note '{DrawingText.Quote(TextOf(seated.Note))}' on {seated.View} still runs past the border or over "
                             + "the title block: no clear place beside its view takes it, so drag it inside the border before release");
        }

        // One summary line for all moved notes, rather than one warning per note.
        if (moved > 0)
            warnings.Add($"{moved} note(s) ran past the border or over the title block and were moved to the nearest clear "
                         + "place beside their view, their leaders still on what they point at");
    }

    /// <summary>Whether a box leaves the drawable area or overlaps any of the sheet's keep-out zones.</summary>
    internal static bool OffTheDrawingArea(double[]? box, double[]? drawable, IReadOnlyList<double[]> keepOuts)
        => box is { Length: >= 4 }
           && (drawable is { Length: >= 4 } && !RectGeometry.Contains(drawable, box)
               || keepOuts.Any(zone => zone is { Length: >= 4 } && RectGeometry.Intersect(box, zone)));

    /// <summary>
    /// A view whose outline cannot be read gives no notes, since each moved note has to be settled
    /// beside that outline.
    /// </summary>
    private static IEnumerable<Seated> NotesOn(IView view)
    {
        var outline = OutlineOf(view);
        if (outline is null)
            yield break;

        var name = DrawingViewNames.OrPlaceholder(view);
        // A failed or empty read of the notes gives an empty list, not an error, so one unreadable
        // view does not stop the others.
        var notes = ComRead.Attempt("IView.GetNotes", () => view.GetNotes() as object[]).Value ?? [];
        foreach (var note in notes.OfType<INote>())
        {
            // Hidden notes are never drawn, so they cannot run past the border.
            if (DrawingViewAnnotations.IsHidden(note))
                continue;
            var annotation = ComRead.Attempt("INote.GetAnnotation", () => note.GetAnnotation() as IAnnotation).Value;
            if (annotation is null)
                continue;
            // A note with no readable text box cannot be tested against the sheet and is left
            // where it is.
            var box = AnnotationTextBoxReader.BoxOf(annotation);
            if (box is not null)
                yield return new Seated(note, annotation, name, outline, box);
        }
    }

    private static bool OnItsBendLine(Seated seated)
        => DrawingDocumentProbe.IsBendLineNote(seated.Note);

    private static double[]? OutlineOf(IView view)
        => RectGeometry.TryReadViewOutline(view, out var outline, out _) ? outline : null;

    private static string TextOf(INote note)
        => ComRead.Attempt("INote.GetText", () => note.GetText()).Value ?? "";

    /// <summary>
    /// Exact equality over the paired coordinates; Zip stops at the shorter array, so a shorter box
    /// that matches a longer one's leading coordinates counts as the same.
    /// </summary>
    private static bool SameBox(double[] a, double[] b)
        => a.Zip(b).All(pair => pair.First == pair.Second);

    private sealed record Seated(INote Note, IAnnotation Annotation, string View, double[] Outline, double[] Box);
}

/// <summary>
/// Repairs the dimension texts of every view once every view has taken its final place on the sheet.
/// </summary>
internal static class FinishedSheetTextRepair
{
    /// <summary>
    /// Places every view's dimension texts for what the sheet shows once every view has taken its final place, and
    /// reports what it could not.
    ///
    /// <para>Stranded texts are pulled back onto their own dimension line, texts cramped inside their own arrowheads
    /// are moved outside them, and texts that collide with the sheet's keep-outs, the views beside them or the
    /// leadered callouts are settled elsewhere. The sheet is rebuilt once if anything was pulled back or moved
    /// outside.</para>
    /// </summary>
    public static void Apply(IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        // A document that is not a drawing leaves nothing to repair and adds no warning.
        if (drawingModelDoc is not IDrawingDoc drawing)
            return;

        var (sheetWidth, sheetHeight) = SheetExtentMetres(drawing);
        var corrected = 0;
        var settledAway = 0;

        // The ground no dimension text may come to rest on: the border and title block as drawn.
        var drawable = DrawableArea(sheetWidth, sheetHeight);
        var sheetKeepOuts = DrawingEditKeepOutGuard.SheetKeepOutsMetres(drawing, sheetWidth, sheetHeight);
        var allViews = DrawingViewWalk.ModelViewsOnCurrentSheet(drawing, null).ToList();

        // One read of every view's dimension texts, taken once the sheet holds its final places.
        foreach (var view in allViews)
        {
            var viewId = DrawingViewNames.OrPlaceholder(view);
            var dims = DisplayDimensionsOf(view, viewId, warnings);
            if (dims.Count == 0)
                continue;

            // What this view's texts may not come to rest on: the outlines of the views beside it.
            var obstacles = DimensionSeatGuard.OutlinesBeside(drawing, view);
            // Texts pulled back and texts moved outside are counted across all views, so the sheet
            // is rebuilt at most once, after the loop.
            corrected += DimensionWriter.PullStrandedTextsOntoTheirDimensionLine(dims);
            settledAway += DimensionWriter.MoveCrampedTextsOutside(dims, sheetWidth, sheetHeight, obstacles);

            // Texts already pulled back or moved outside for this view stay as they are even when
            // the outline cannot be read; only the collision pass is skipped.
            if (!RectGeometry.TryReadViewOutline(view, out var outline, out var outlineFailure))
            {
                warnings.Add($"{viewId}: its outline could not be read once the views had taken their final places"
                             + (string.IsNullOrEmpty(outlineFailure) ? "" : $" ({outlineFailure})")
                             + ", so its dimension texts were left unchecked for collisions");
                continue;
            }

            // Leadered callouts are not settled; their text boxes and display lines serve as
            // obstacles for the other texts.
            var leadered = dims.Where(DimensionWriter.IsLeaderedCallout).ToList();
            var kept = dims.Where(dim => !DimensionWriter.IsLeaderedCallout(dim)).ToList();
            // A view with only leadered callouts has nothing left to settle.
            if (kept.Count == 0)
                continue;

            var seatGuard = DimensionSeatGuard.Of(kept, outline, obstacles, drawable);
            DimensionWriter.SettleCollidingTexts(
                kept,
                outline,
                DimensionWriter.TextBoxesOf(leadered)
                    .Concat(sheetKeepOuts)
                    .Concat(obstacles)
                    .ToList(),
                // The section-line label's text is another silhouette ON the sheet: annotations are not entities
                // of the model doc, so the seating guard would otherwise call a callout seated under the letter
                // the view-labels pass built on this sheet moments earlier.
                SectionLineReadback.OnTheSheet(view).Concat(
                        leadered.SelectMany(AnnotationTextBoxReader.DisplayLines))
                    .ToList(),
                drawable,
                seatGuard,
                viewId,
                warnings);
            var heldReport = seatGuard.HeldReport(viewId);
            if (heldReport is not null)
                warnings.Add(heldReport);
        }

        if (corrected > 0)
            warnings.Add($"{corrected} dimension text(s) were left clear of the span they measure once the views had "
                         + $"taken their final places, and were pulled back onto their own dimension line");

        if (settledAway > 0)
            warnings.Add($"{settledAway} dimension text(s) closed inside their own arrowheads once the views had taken "
                         + $"their final places, and were moved back outside them");

        // The rebuild runs only when a text was pulled back or moved outside; settling texts away
        // from collisions does not call for one here.
        if (corrected > 0 || settledAway > 0)
            DrawingRebuild.After(drawingModelDoc, "its dimension texts were repaired",
                "what the saved drawing shows may not be what was measured", warnings);
    }

    /// <summary>The annotations of a view's display dimensions; none, with a warning, where they cannot be listed.</summary>
    private static List<IAnnotation> DisplayDimensionsOf(IView view, string viewId, List<string> warnings)
    {
        var annotations = new List<IAnnotation>();
        object[]? dimensions;
        try
        {
            // A thrown read is caught and reported, and the view is then skipped; a null result
            // skips it with no warning.
            dimensions = view.GetDisplayDimensions() as object[];
        }
        catch (Exception ex)
        {
            warnings.Add($"{viewId}: its dimensions could not be listed once the views had taken their final places "
                         + $"({ex.GetType().Name}: {ex.Message}), so none of them were checked or repaired");
            return annotations;
        }

        if (dimensions is null)
            return annotations;

        foreach (var dimension in dimensions.OfType<IDisplayDimension>())
        {
            if (dimension.GetAnnotation() is IAnnotation annotation)
                annotations.Add(annotation);
        }

        return annotations;
    }

    /// <summary>The sheet's paper inset by the edge margin, or null where the sheet has no size.</summary>
    public static double[]? DrawableArea(IDrawingDoc drawing)
    {
        var (sheetWidth, sheetHeight) = SheetExtentMetres(drawing);
        return DrawableArea(sheetWidth, sheetHeight);
    }

    /// <inheritdoc cref="DrawableArea(IDrawingDoc)"/>
    public static double[]? DrawableArea(double sheetW, double sheetH)
    {
        // Written as !(x > 0) so that NaN is caught along with zero and negative sizes.
        if (!(sheetW > 0) || !(sheetH > 0))
            return null;
        return RectGeometry.Inset(RectGeometry.Paper(sheetW, sheetH), DrawingLayoutConstants.EdgeMarginMetres);
    }

    /// <summary>The sheet's width and height in metres, read from the drawing or, failing that, the default paper.</summary>
    public static (double, double) SheetExtentMetres(IDrawingDoc drawing)
    {
        if (DrawingDocumentProbe.ReadSheetSize(drawing) is { } size)
            return size;

        var paper = SheetGeometry.Resolve(null);
        return (paper.WidthMetres, paper.HeightMetres);
    }
}
