using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

#nullable enable

namespace Vellafen.Drawings.Execution;

internal static class DrawingDocumentProbe
{
    /// <summary>
    /// The view on the current sheet whose name answers to <paramref name="viewName"/>.
    /// </summary>
    public static IView? FindView(IDrawingDoc drawing, string viewName)
    {
        foreach (var view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing))
        {
            try
            {
                // The first view whose name answers wins; later views with a matching name are
                // never checked.
                if (DrawingViewNames.Answers(view.GetName2(), viewName))
                {
                    return view;
                }
            }
            catch
            {
                // A view we cannot read the name off is not the one being asked for.
            }
        }

        return null;
    }

    /// <summary>The model views named on the current sheet.</summary>
    public static List<string> ListViewNames(IDrawingDoc drawing)
    {
        var names = new List<string>();
        foreach (var view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing))
        {
            try
            {
                var name = view.GetName2();
                // Null or empty names are left out of the listing.
                if (!string.IsNullOrEmpty(name))
                {
                    names.Add(name);
                }
            }
            catch
            {
                // A view we cannot read is skipped from the listing.
            }
        }

        return names;
    }

    /// <summary>
    /// The view on the current sheet whose section line answers to
    /// <paramref name="letter"/>, ignoring <paramref name="excludeViewName"/> (the view
    /// being sectioned).
    /// </summary>
    public static IView? FindSectionLineOwner(IDrawingDoc drawing, string letter, string? excludeViewName)
    {
        // The letter and every label pass through the same normalization, so the match does not
        // depend on how the label was written.
        var wanted = LayoutIssueDetector.NormalizeSectionLabel(letter);
        foreach (var view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing))
        {
            try
            {
                // The view being sectioned is skipped so its own section lines cannot answer for
                // the letter.
                if (DrawingViewNames.Answers(view.GetName2(), excludeViewName))
                {
                    continue;
                }

                // A view reporting no section line array is passed over, not treated as a fault.
                if (view.GetSectionLines() is not object[] sectionLines)
                {
                    continue;
                }

                foreach (var section in sectionLines.OfType<IDrSection>())
                {
                    string? label = null;
                    try { label = section.GetLabel(); }
                    catch { /* An unreadable label is compared as null. */ }

                    if (LayoutIssueDetector.NormalizeSectionLabel(label) == wanted)
                    {
                        return view;
                    }
                }
            }
            catch
            {
                // Not every view carries section lines; say nothing when it does not.
            }
        }

        return null;
    }

    /// <summary>
    /// The ink, on the drawing's sheet, of the views' dimension texts and of their
    /// non-dimension annotations — what an overlap reading consumes.
    /// </summary>
    public static List<double[]> AnnotationBoxes(IEnumerable<IView> views, List<string>? faults = null)
    {
        var boxes = new List<double[]>();
        foreach (var view in views)
        {
            boxes.AddRange(AnnotationBoxes(view, faults));
        }

        return boxes;
    }

    public static List<double[]> AnnotationBoxes(IView view, List<string>? faults = null)
    {
        // Dimension boxes come first, then the other annotations; the list returned by
        // DimensionTextBoxes is new, so appending to it changes nothing shared.
        var boxes = DimensionTextBoxes(view);
        boxes.AddRange(NonDimensionBoxes(view, faults));
        return boxes;
    }

    /// <summary>
    /// The extents of the view's visible annotations that are not display dimensions —
    /// its notes, balloons and the like.
    /// </summary>
    /// <remarks>
    /// Annotations that report no extent are counted and named in
    /// <paramref name="faults"/>; a view whose annotations cannot be walked is named
    /// there too, with the boxes read so far returned.
    /// </remarks>
    public static List<double[]> NonDimensionBoxes(IView view, List<string>? faults = null)
    {
        var boxes = new List<double[]>();
        var unreported = 0;
        try
        {
            foreach (var annotation in DrawingViewAnnotations.All(view))
            {
                // Display dimensions are left out here because DimensionTextBoxes supplies their
                // boxes; counting them in both would duplicate each one.
                if (DimensionWriter.IsDisplayDimension(annotation))
                {
                    continue;
                }

                if (DrawingViewAnnotations.IsHidden(annotation))
                {
                    continue;
                }

                var box = AnnotationTextBoxReader.BoxOf(annotation);
                // A box needs four values, min and max corners; anything shorter counts as an
                // annotation with no extent.
                if (box is not null && box.Length >= 4)
                {
                    boxes.Add(box);
                }
                else
                {
                    unreported++;
                }
            }
        }
        catch (Exception fault)
        {
            faults?.Add(
                $"{DrawingViewNames.OrPlaceholder(view)}: its annotations could not be walked " +
                $"({fault.GetType().Name}: {fault.Message}), so anything placed next reads that space as free");
            // On a walk fault the unreported tally is not added, since the count would be partial.
            return boxes;
        }

        // Annotations without an extent are reported once per view as a total, not one by one.
        if (unreported > 0)
        {
            faults?.Add(
                $"{DrawingViewNames.OrPlaceholder(view)}: {unreported} annotation(s) report no extent, " +
                "so anything placed next reads the space they cover as free");
        }

        return boxes;
    }

    /// <summary>
    /// The boxes of the view's display dimensions' text.
    /// </summary>
    public static List<double[]> DimensionTextBoxes(IView view)
    {
        return DimensionTexts(view)
            .Select(text => text.Box)
            .ToList();
    }

    /// <summary>
    /// The ink of one dimension text: its text box followed by the bounds of each of
    /// its annotation's display lines.
    /// </summary>
    public static IEnumerable<double[]> InkOf(DimensionText text)
    {
        return InkOf(text.Box, AnnotationTextBoxReader.DisplayLines(text.Annotation));
    }

    internal static IEnumerable<double[]> InkOf(double[] textBox, IEnumerable<DisplayLine> lines)
    {
        // Each display line becomes an ordered box, min corner then max, whichever way the line
        // runs; for example a line from (5, 2) to (1, 4) gives [1, 2, 5, 4].
        return lines
            .Select(line => new[]
            {
                Math.Min(line.StartX, line.EndX), Math.Min(line.StartY, line.EndY),
                Math.Max(line.StartX, line.EndX), Math.Max(line.StartY, line.EndY),
            })
            .Prepend(textBox);
    }

    /// <summary>One display dimension's annotation with its position and text box.</summary>
    public readonly record struct DimensionText(IAnnotation Annotation, double[] Position, double[] Box);

    /// <summary>The display dimensions' annotations with their positions and the
    /// extent of their text, for those whose position and extent can both be read.</summary>
    public static List<DimensionText> DimensionTexts(IView view)
    {
        var found = new List<DimensionText>();
        try
        {
            foreach (var dimension in ViewDimensions.Of(view))
            {
                var annotation = dimension.Annotation;
                if (annotation is null)
                {
                    continue;
                }

                // A position needs at least x and y; a dimension without one is dropped, as its
                // text box cannot be placed.
                if (annotation.GetPosition() is not double[] position || position.Length < 2)
                {
                    continue;
                }

                var box = AnnotationTextBoxReader.SheetMetreBox(annotation, position, dimension.Display);
                // Only dimensions whose position and four-value box both read are kept, so every
                // entry has usable ink.
                if (box is not null && box.Length >= 4)
                {
                    found.Add(new DimensionText(annotation, position, box));
                }
            }
        }
        catch
        {
            // Boxes already gathered stay usable.
        }

        return found;
    }

    public static (IDisplayDimension? Dimension, string? OwnerView) FindDimension(IDrawingDoc drawing, string dimensionId)
    {
        var lookup = ResolveDimension(drawing, dimensionId, null, null);
        return (lookup.Dimension, lookup.OwnerView);
    }

    /// <summary>
    /// The number of display dimensions on the current sheet, with the views whose
    /// dimensions could not be read, so a count that stops short says so.
    /// </summary>
    public readonly record struct DisplayDimensionCount(int Count, IReadOnlyList<string> Unreadable)
    {
        public bool Complete => Unreadable.Count == 0;

        public string DescribeGaps() => string.Join("; ", Unreadable);
    }

    /// <summary>
    /// One enumerated drawing note, with its annotation name, owning view, text and
    /// position as far as they could be read.
    /// </summary>
    internal readonly record struct EnumeratedNote(
        INote Note,
        string? Name,
        string Owner,
        string Text,
        double[]? Pos)
    {
        /// <summary>
        /// Both name and owner are compared ignoring case, so the same note name under another view
        /// does not count.
        /// </summary>
        public bool IsNamed(string name, string owner) =>
            string.Equals(Name, name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Owner, owner, StringComparison.OrdinalIgnoreCase);
    }

    public static DisplayDimensionCount CountDisplayDimensions(IDrawingDoc drawing)
    {
        var count = 0;
        var unreadable = new List<string>();
        var sheetViewFaults = new List<string>();
        // Faults from the view walk itself are gathered here but not reported in the count; only
        // views whose dimensions throw are listed as unreadable.
        foreach (var view in DrawingViewWalk.ViewsOnCurrentSheet(drawing, sheetViewFaults))
        {
            string? viewName = null;
            // The name is read apart from the dimensions so a view that fails on dimensions can
            // still be named in the gap list.
            try { viewName = view.GetName2(); }
            catch { /* A GetDisplayDimensions fault may carry no name either. */ }

            try
            {
                if (view.GetDisplayDimensions() is object[] dimensions)
                {
                    for (var slot = 0; slot < dimensions.Length; slot++)
                    {
                        // Only entries that are display dimensions are counted; null or other
                        // objects in the array are skipped.
                        if (dimensions[slot] is IDisplayDimension)
                        {
                            count++;
                        }
                    }
                }
            }
            catch (Exception fault)
            {
                unreadable.Add(
                    $"view '{viewName ?? "(unnamed)"}' dimensions: {fault.GetType().Name}");
            }
        }

        return new DisplayDimensionCount(count, unreadable);
    }

    /// <summary>The outcome of resolving a dimension id on the current sheet.</summary>
    public sealed record DimensionLookup(
        IDisplayDimension? Dimension,
        string? OwnerView,
        bool Ambiguous,
        string? Error);

    public static DimensionLookup ResolveDimension(
        IDrawingDoc drawing,
        string dimensionId,
        string? modelFullName,
        string? ownerView)
    {
        var walkDiagnostics = new List<string>();
        var dimensions = DimensionsOnCurrentSheet(drawing, walkDiagnostics);
        // Nothing walked at all while the walk recorded faults: the walk could not reach
        // the views, which is not the same as the named dimension being absent from
        // them.
        if (dimensions.Count == 0 && walkDiagnostics.Count > 0)
        {
            return new DimensionLookup(null, null, false, "drawing views could not be read");
        }

        var resolution = DimensionTargetResolver.Resolve(
            dimensions.Select(candidate => candidate.Candidate).ToList(),
            dimensionId,
            modelFullName,
            ownerView);

        // A failed resolution keeps the resolver's ambiguity flag and message, so callers can tell
        // "several matched" from "none matched".
        if (!resolution.Success || resolution.Target is null)
        {
            return new DimensionLookup(null, null, resolution.Ambiguous, resolution.Error);
        }

        // The resolver's index points into the candidate list built from the same walk; one
        // outside that range cannot be mapped back to a dimension, so no dimension is returned.
        if (resolution.Index < 0 || resolution.Index >= dimensions.Count)
        {
            return new DimensionLookup(
                null,
                null,
                false,
                "the dimension was matched but its position in the view could not be recovered");
        }

        var chosen = dimensions[resolution.Index];
        // The owner view comes from the candidate, which may be null when the view's name could
        // not be read.
        return new DimensionLookup(chosen.Dimension.Display, chosen.Candidate.OwnerView, false, null);
    }

    /// <summary>
    /// Which of the named dimensions lie on a named view. A dimension no walked view
    /// reports is listed in <see cref="NotFound"/> rather than guessed at.
    /// </summary>
    public sealed record DimensionsOnView(
        IReadOnlySet<int> Ordinals,
        IReadOnlyList<string> NotFound);

    /// <summary>
    /// Which of the named dimensions lie on a named view, resolved to
    /// <see cref="ViewDimension.Ordinal"/>s. A dimension that cannot be resolved on the
    /// view is listed in <see cref="DimensionsOnView.NotFound"/>.
    /// </summary>
    public static DimensionsOnView FindDimensionsOn(
        IDrawingDoc drawing,
        string viewName,
        IEnumerable<string> dimensionIds)
    {
        // Walk faults are discarded here; a view that could not be read simply leaves its
        // dimensions out, and their ids land in NotFound.
        var dimensions = DimensionsOnCurrentSheet(drawing, new List<string>());
        var candidates = dimensions.Select(candidate => candidate.Candidate).ToList();
        var ordinals = new HashSet<int>();
        var notFound = new List<string>();

        foreach (var dimensionId in dimensionIds)
        {
            var resolution = DimensionTargetResolver.Resolve(
                candidates,
                dimensionId,
                modelFullName: null,
                ownerView: viewName);

            // An id counts as found only with a successful resolution and an index inside the
            // walked list.
            if (resolution.Success && resolution.Index >= 0 && resolution.Index < dimensions.Count)
            {
                // Ordinals are gathered in a set, so two ids that resolve to the same dimension
                // yield it once.
                ordinals.Add(dimensions[resolution.Index].Dimension.Ordinal);
            }
            else
            {
                notFound.Add(dimensionId);
            }
        }

        return new DimensionsOnView(ordinals.ToReadOnlySet(), notFound);
    }

    /// <summary>
    /// Every enumerable display dimension on the current sheet, in walk order, paired
    /// with the candidate facts resolution needs. An unreadable name leaves its
    /// candidate string null rather than dropping the dimension, so resolver indexes
    /// line up with this list.
    /// </summary>
    private static List<(ViewDimension Dimension, DimensionTargetResolver.Candidate Candidate)> DimensionsOnCurrentSheet(
        IDrawingDoc drawing,
        List<string> walkDiagnostics)
    {
        var all = new List<(ViewDimension, DimensionTargetResolver.Candidate)>();
        foreach (var view in DrawingViewWalk.ViewsOnCurrentSheet(drawing, walkDiagnostics))
        {
            string? viewName = null;
            try
            {
                viewName = view.GetName2();
            }
            catch
            {
                // A view whose name cannot be read still offers its dimensions.
            }

            try
            {
                // A fault partway through a view's dimensions keeps those already added, so the
                // list can hold part of a view.
                foreach (var dimension in ViewDimensions.Of(view))
                {
                    string? annotationName = null;
                    try { annotationName = dimension.Annotation?.GetName(); }
                    catch { /* leave empty; the model name still answers */ }

                    string? fullName = null;
                    try
                    {
                        // Only the first dimension of the display dimension is read for its full
                        // name.
                        var read = dimension.Display.GetDimension2(0) as IDimension;
                        fullName = read?.FullName;
                    }
                    catch { /* leave empty */ }
                    // Every walked dimension is added, even with both names null, so list
                    // positions stay equal to the resolver's candidate indexes.
                    all.Add((
                        dimension,
                        new DimensionTargetResolver.Candidate(annotationName, fullName, viewName)));
                }
            }
            catch
            {
                // A view whose dimensions cannot be walked contributes what it gave so far.
            }
        }

        return all;
    }

    /// <summary>
    /// Every note the views on the current sheet report, with the name of the view
    /// that reported it.
    /// </summary>
    public static List<EnumeratedNote> EnumerateNotes(IDrawingDoc drawing)
    {
        var found = new List<EnumeratedNote>();
        foreach (var view in DrawingViewWalk.ViewsOnCurrentSheet(drawing))
        {
            // The owner name is read once per view and shared by all its notes.
            var owner = DrawingViewNames.OrEmpty(view);
            try
            {
                if (view.GetNotes() is not object[] notes)
                {
                    continue;
                }

                foreach (var fresh in notes)
                {
                    if (fresh is not INote note)
                    {
                        continue;
                    }

                    string? name = null;
                    var text = "";
                    double[]? pos = null;
                    try
                    {
                        var annotation = note.GetAnnotation() as IAnnotation;
                        // No common try around both reads: a position the annotation
                        // cannot report must not turn its found name away beside it.
                        try { name = annotation?.GetName(); }
                        catch { /* No name for this note. */ }

                        // A position is kept only with at least x and y; otherwise it stays null.
                        try { if (annotation?.GetPosition() is double[] location && location.Length >= 2) pos = location; }
                        catch { /* No position for this note. */ }
                    }
                    catch { /* leave what could not be found */ }

                    // Text falls back to empty rather than null, so every enumerated note carries
                    // a string.
                    try { text = note.GetText() ?? ""; } catch { /* text stays empty */ }

                    found.Add(new EnumeratedNote(note, name, owner, text, pos));
                }
            }
            catch
            {
                // One view whose notes cannot be enumerated does not end the pass.
            }
        }

        return found;
    }

    public static bool? DetectSheetFormatMembership(IDrawingDoc drawing, string noteName, string owner)
    {
        // Without a name nothing can be counted, so membership is unknown.
        if (string.IsNullOrEmpty(noteName))
        {
            return null;
        }

        try
        {
            if (drawing.GetCurrentSheet() is not ISheet sheet)
            {
                return null;
            }

            // The note's occurrences under this name and owner are counted once with the sheet
            // format shown and again after it is hidden; the difference tells where the note
            // lives.
            var before = DrawingDocumentProbe.CountNamed(
                DrawingDocumentProbe.EnumerateNotes(drawing), noteName, owner);
            // Disposing the handle ends the hiding, so the second count must be taken inside this
            // block; leaving it early still runs the disposal.
            using (SheetFormatVisibility.Hide(sheet))
            {
                var beforeCount = DrawingDocumentProbe.CountNamed(
                    DrawingDocumentProbe.EnumerateNotes(drawing), noteName, owner);
                // An unchanged count means hiding the format did not remove the note, so it
                // belongs to the sheet, not the format.
                if (beforeCount == before)
                {
                    return false;
                }

                // The note vanished entirely only when it sat in the format alone; a drop that
                // leaves some copies behind cannot be told apart, so the answer is null.
                return beforeCount == 0 ? true : null;
            }
        }
        catch
        {
            // Any fault, including one from hiding the format, gives no answer rather than a
            // guess.
            return null;
        }
    }

    public static int CountNamed(IEnumerable<EnumeratedNote> notes, string noteName, string owner) =>
        notes.Count(note => note.IsNamed(noteName, owner));

    /// <summary>
    /// Whether a note the drawing holds is a BOM balloon; a note that cannot answer is
    /// taken as not one.
    /// </summary>
    public static bool IsBalloonNote(INote? note)
    {
        try
        {
            // A null note, or one answering anything but true, is taken as not a balloon.
            return note?.IsBomBalloon() == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Whether a note the drawing holds is a bend-line note.
    /// </summary>
    public static bool IsBendLineNote(INote? note) =>
        note is not null
        && ComRead.Attempt("INote.IsBendLineNote", () => note.IsBendLineNote).ValueOr(false);

    /// <summary>Reads one view's outline, position and scale as SDK-independent
    /// layout state, with coordinates normalized to the sheet size.</summary>
    public static ViewLayoutInfo ReadViewState(IView view, double sheetW, double sheetH)
    {
        var referenceName = "";
        try { referenceName = view.GetName2() ?? ""; } catch { /* leave empty */ }

        double[]? outline = null;
        try
        {
            // The outline needs four values, the min and max corners; each corner is normalized
            // against the sheet size on its own.
            if (view.GetOutline() is double[] o && o.Length >= 4)
            {
                var min = SheetGeometry.ToNormalized(o[0], o[1], sheetW, sheetH);
                var max = SheetGeometry.ToNormalized(o[2], o[3], sheetW, sheetH);
                outline = new[] { min[0], min[1], max[0], max[1] };
            }
        }
        catch { /* stays null */ }

        double[]? center = null;
        try
        {
            if (view.Position is double[] p && p.Length >= 2)
                center = SheetGeometry.ToNormalized(p[0], p[1], sheetW, sheetH);
        }
        catch { /* stays null */ }

        double? scale = null;
        // A scale that cannot be read stays null rather than zero.
        try { scale = view.ScaleDecimal; } catch { /* stays null */ }

        return new ViewLayoutInfo { Name = referenceName, Outline = outline, Center = center, ScaleDecimal = scale };
    }

    /// <summary>Reads one note's name, anchor point and text as SDK-independent layout
    /// state.</summary>
    public static NoteLayoutInfo ReadNoteState(INote note, bool? isSheetFormatNote, double sheetW, double sheetH)
    {
        string? noteId = null;
        string? text = null;
        double[]? position = null;

        try
        {
            if (note.GetAnnotation() is IAnnotation annotation)
            {
                try { noteId = annotation.GetName(); }
                catch { /* keep null */ }

                try
                {
                    if (annotation.GetPosition() is double[] pos && pos.Length >= 2)
                        position = SheetGeometry.ToNormalized(pos[0], pos[1], sheetW, sheetH);
                }
                catch { /* keep null */ }
            }
        }
        catch { /* keep nulls */ }

        try { text = note.GetText(); }
        catch { /* keep null */ }

        return new NoteLayoutInfo
        {
            NoteId = noteId,
            Text = DrawingText.Truncate(text, 120),
            Position = position,
            IsSheetFormatNote = isSheetFormatNote,
        };
    }

    /// <summary>Reads one display dimension's anchor point and full name as
    /// SDK-independent layout state.</summary>
    public static DimensionLayoutInfo ReadDimensionState(
        IDisplayDimension displayDim, string? owner, double sheetW, double sheetH)
    {
        string? dimensionId = null;
        string? fullName = null;
        double[]? position = null;

        try
        {
            if (displayDim.GetAnnotation() is IAnnotation annotation)
            {
                try { dimensionId = annotation.GetName(); }
                catch { /* keep null */ }

                try
                {
                    if (annotation.GetPosition() is double[] pos && pos.Length >= 2)
                        position = SheetGeometry.ToNormalized(pos[0], pos[1], sheetW, sheetH);
                }
                catch { /* keep null */ }
            }
        }
        catch { /* keep nulls */ }

        // As in the dimension walk, only the first dimension is read for the full name.
        try { fullName = (displayDim.GetDimension2(0) as IDimension)?.FullName; }
        catch { /* keep null */ }

        return new DimensionLayoutInfo { DimensionId = dimensionId, FullName = fullName, Position = position, OwnerView = owner };
    }

    /// <summary>Reads the current sheet's size, if the sheet reports it.</summary>
    public static (double Width, double Height)? ReadSheetSize(IDrawingDoc drawing)
    {
        try
        {
            if (drawing.GetCurrentSheet() is ISheet sheet)
            {
                double w = 0, h = 0;
                sheet.GetSize(ref w, ref h);
                // A sheet reporting zero or negative size is treated as unknown, since normalizing
                // against it would divide by zero or flip coordinates.
                if (w > 0 && h > 0)
                {
                    return (w, h);
                }
            }
        }
        catch { /* keep null */ }

        return null;
    }
}
