using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Keeps the scale labels written beside a drawing's views telling the same scale as the views they sit on,
/// after an edit has moved the sheet or one of its views to a scale of its own.
///
/// A view drawn at a scale other than the sheet's takes a label of that scale, written with SolidWorks's own
/// machinery and worded as the labelling plan or the document's view label options say.
///
/// A label written here is taken off again once its view is back at the sheet's scale or already prints its
/// scale, and restated where its view moved to another scale of its own. A label not written here is left as
/// it is, and where it states another scale than its view is drawn at, that is reported.
/// </summary>
internal static class ViewScaleLabels
{
    /// <summary>What every label this class writes is named after: the prefix, then its view's name.</summary>
    public const string NamePrefix = "VELLAFEN view scale ";

    /// <summary>
    /// The option value passed with every user-preference read; 0 selects none.
    /// </summary>
    private const int NoOption = 0;

    /// <summary>Upright text: no angle.</summary>
    private const double UprightText = 0;

    /// <summary>The sheet's own plane.</summary>
    private const double OnTheSheetPlane = 0;

    /// <summary>
    /// The gap, in sheet metres, kept between a label and its view's outline, and used as the
    /// margin around a label's old box when it is restated.
    /// </summary>
    private const double Standoff = 0.004;

    /// <summary>
    /// Every model view's scale as it stands, keyed by its view's name, with the sheet's own — read
    /// <i>before</i> an edit moves anything, so <see cref="Moved"/> can tell afterwards which views the
    /// edit rescaled.
    /// </summary>
    public sealed record Scales(double? Sheet, IReadOnlyDictionary<string, double> Views)
    {
        /// <summary>Whether a view counts as moved by the edit: so unless it is still drawn at the scale it
        /// was read at and stands to the sheet's scale as it did then.</summary>
        public bool Moved(string view, double drawnAt, double sheet) =>
            !Views.TryGetValue(view, out var then) || !SheetGeometry.SameScale(then, drawnAt) ||
            Sheet is not { } announced || SheetGeometry.SameScale(then, announced) != SheetGeometry.SameScale(drawnAt, sheet);
    }

    /// <summary>The document options a scale label is worded and lettered by, one set per view kind.</summary>
    private static readonly IReadOnlyDictionary<string, LabelSettings> SettingsByKind =
        new Dictionary<string, LabelSettings>
        {
            ["named"] = new(
                Word: swUserPreferenceIntegerValue_e.swDetailingMiscView_Scale,
                Delimiter: swUserPreferenceIntegerValue_e.swDetailingMiscView_Delimiter,
                CustomWord: swUserPreferenceStringValue_e.swDetailingMiscView_CustomScale,
                Tight: swUserPreferenceToggle_e.swDetailingMiscView_RemoveSpaceInScale,
                Above: swUserPreferenceToggle_e.swDetailingMiscView_DisplayLabelAboveView,
                Lettering: swUserPreferenceTextFormat_e.swDetailingMiscView_ScaleTextFormat),
            ["projected"] = new(
                Word: swUserPreferenceIntegerValue_e.swDetailingOrthoViewLabels_Scale,
                Delimiter: swUserPreferenceIntegerValue_e.swDetailingOrthoViewLabels_Delimiter,
                CustomWord: swUserPreferenceStringValue_e.swDetailingOrthoView_CustomScale,
                Tight: swUserPreferenceToggle_e.swDetailingOrthoView_RemoveSpaceInScale,
                Above: swUserPreferenceToggle_e.swDetailingOrthoView_DisplayLabelAboveView,
                Lettering: swUserPreferenceTextFormat_e.swDetailingOrthoView_ScaleTextFormat),
            ["detail"] = new(
                Word: swUserPreferenceIntegerValue_e.swDetailingDetailViewLabels_Scale,
                Delimiter: swUserPreferenceIntegerValue_e.swDetailingDetailViewLabels_Delimiter,
                CustomWord: swUserPreferenceStringValue_e.swDetailingDetailViewLabels_CustomScale,
                Tight: swUserPreferenceToggle_e.swDetailingDetailView_RemoveSpaceInScale,
                Above: swUserPreferenceToggle_e.swDetailingDetailViewLabels_AboveView,
                Lettering: swUserPreferenceTextFormat_e.swDetailingDetailView_ScaleTextFormat),
            ["section"] = new(
                Word: swUserPreferenceIntegerValue_e.swDetailingSectionViewLabels_Scale,
                Delimiter: swUserPreferenceIntegerValue_e.swDetailingSectionViewLabels_Delimiter,
                CustomWord: swUserPreferenceStringValue_e.swDetailingSectionViewLabels_CustomScale,
                Tight: swUserPreferenceToggle_e.swDetailingSectionView_RemoveSpaceInScale,
                Above: swUserPreferenceToggle_e.swDetailingSectionViewLabels_AboveView,
                Lettering: swUserPreferenceTextFormat_e.swDetailingSectionLabelScaleTextFormat),
            ["auxiliary"] = new(
                Word: swUserPreferenceIntegerValue_e.swDetailingAuxViewLabels_Scale,
                Delimiter: swUserPreferenceIntegerValue_e.swDetailingAuxViewLabels_Delimiter,
                CustomWord: swUserPreferenceStringValue_e.swDetailingAuxViewLabels_CustomScale,
                Tight: swUserPreferenceToggle_e.swDetailingAuxView_RemoveSpaceInScale,
                Above: swUserPreferenceToggle_e.swDetailingAuxViewLabels_AboveView,
                Lettering: swUserPreferenceTextFormat_e.swDetailingAuxView_ScaleTextFormat),
        };

    /// <summary>
    /// Each field names the document option to read, one option per part of a label's wording or
    /// lettering, rather than holding the value itself.
    /// </summary>
    private sealed record LabelSettings(
        swUserPreferenceIntegerValue_e Word,
        swUserPreferenceIntegerValue_e Delimiter,
        swUserPreferenceStringValue_e CustomWord,
        swUserPreferenceToggle_e Tight,
        swUserPreferenceToggle_e Above,
        swUserPreferenceTextFormat_e Lettering);

    /// <summary>
    /// Reads each view's <i>own</i> scale and the sheet's, for <see cref="AfterTheEdit"/>.
    /// </summary>
    public static Scales Read(IDrawingDoc drawing)
    {
        // The keys are view names compared ordinally, matching how Moved looks them up later.
        var views = new Dictionary<string, double>(StringComparer.Ordinal);
        // A view whose scale cannot be read is left out of the map, so Moved counts it as moved
        // after the edit.
        foreach (var view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing, null))
        if (ComRead.Attempt("IView.ScaleDecimal", (Func<double>)(() => view.ScaleDecimal)).OrNull() is { } decimalScale)
            views[DrawingViewNames.OrEmpty(view)] = decimalScale;

        return new Scales(DrawingSheetSetup.ReadSheetScale(drawing), views);
    }

    /// <summary>
    /// <paramref name="message"/> with <paramref name="labels"/> appended, or <paramref name="message"/>
    /// alone where there are none.
    /// </summary>
    public static string Telling(string message, IReadOnlyList<string> labels) =>
        labels.Count == 0 ? message : $"{message}; {string.Join("; ", labels)}";

    /// <summary>
    /// Every view on the sheet is checked for the scale label it needs — for the normal run.
    /// </summary>
    public static void LabelTheSheet(
        IModelDoc2 doc,
        IDrawingDoc drawing,
        double sheetW,
        double sheetH,
        ViewScaleLabelPlan plan,
        ICollection<string> written,
        List<string> warnings) => Hold(doc, drawing, sheetW, sheetH, plan, (_, _, _) => true, written, warnings);

    /// <summary>
    /// After an edit: only the views the edit rescaled, by <paramref name="before"/>, are checked for the
    /// scale label they need. Returns what was done, for the report.
    /// </summary>
    public static IReadOnlyList<string> AfterTheEdit(
        IModelDoc2 doc,
        IDrawingDoc drawing,
        double sheetW,
        double sheetH,
        Scales before,
        ViewScaleLabelPlan plan,
        List<string> warnings)
    {
        // The statements collected here are returned to the caller for the report; LabelTheSheet
        // instead adds them to the caller's own collection.
        var held = new List<string>();
        Hold(doc, drawing, sheetW, sheetH, plan, before.Moved, held, warnings);
        return held;
    }

    /// <summary>
    /// <see cref="Label"/>, with any failure but a lost connection named as a warning rather than raised
    /// past the caller.
    /// </summary>
    private static void Hold(
        IModelDoc2 doc,
        IDrawingDoc drawing,
        double sheetW,
        double sheetH,
        ViewScaleLabelPlan plan,
        Func<string, double, double, bool> inScope,
        ICollection<string> held,
        List<string> warnings)
    {
        try
        {
            Label(doc, drawing, sheetW, sheetH, plan, inScope, held, warnings);
        }
        catch (Exception thrown) when (!ComConnectionLost.Describes(thrown))
        {
            warnings.Add($"view scale labels: the sheet's views could not be checked for one " +
                $"({thrown.GetType().Name}: {thrown.Message}) — a view drawn at a scale of its own " +
                "may not state it, so check before release");
        }
    }

    private static void Label(
        IModelDoc2 doc,
        IDrawingDoc drawing,
        double sheetW,
        double sheetH,
        ViewScaleLabelPlan plan,
        Func<string, double, double, bool> inScope,
        ICollection<string> held,
        List<string> warnings)
    {
        // Without the sheet's scale no view can be compared against it, so the whole sheet is
        // skipped rather than guessed at.
        if (DrawingSheetSetup.ReadSheetScale(drawing) is not { } sheetScale)
        {
            warnings.Add("view scale labels: the sheet's scale could not be read, so no view was checked for a scale label");
            return;
        }

        var views = DrawingViewWalk.ModelViewsOnCurrentSheet(drawing, null);
        var extension = ComRead.Attempt("IModelDoc2.Extension", (Func<IModelDocExtension?>)(() => doc.Extension)).Value;
        // The standoff is 4 mm, given in metres as 0.004, and it is the same gap EdgeBeside leaves
        // between a label and its view's outline.
        var room = new NoteRoom(SheetFormatCatalog.MeasuredSafeArea(sheetW, sheetH), sheetW, sheetH, Standoff);

        // What the note writer keeps clear of: the views, the sheet's texts, the dimensions on the sheet
        // and where everything placed so far on it landed — so a scale label is not seated across any of
        // them.
        List<double[]>? occupied = null;
        // The occupied list is built only when the first label needs a seat, and it is shared
        // after that, so each seat recorded by Seat keeps later labels clear of it.
        List<double[]> Occupied() => occupied ??= OccupiedOn(doc, drawing, views, sheetW, sheetH);

        var sheet = new SheetBeingLabelled(doc, drawing, extension, room, sheetScale, Occupied);
        foreach (var view in views)
        {
            var labelling = LabellingOf(view, inScope, sheetScale, warnings);
            if (labelling is not null && HoldTheLabelOf(sheet, labelling, plan, warnings) is { } statement)
                held.Add(statement);
        }
    }

    private static string? HoldTheLabelOf(
        SheetBeingLabelled sheet, Labelling labelling, ViewScaleLabelPlan? plan, List<string> warnings)
    {
        // The name says the view produces its own label, but the test is only that the view is
        // drawn at the sheet's scale. Such a view needs no label of its own, so any label written
        // here is removed.
        var producesOwn = SheetGeometry.SameScale(labelling.DrawnAt, sheet.Scale);
        // A note counts as printing the scale by its wording alone, whoever wrote it, so a label
        // written here is also dropped once another note on the view already states the scale.
        var agrees = labelling.Notes.Any(note => DdmNotes.PrintsAViewScale(NoteWording.Of(note)));
        var labels = labelling.Notes.Where(IsOurs).ToList();

        if (labels.Count > 0)
        {
            // Only the first label written here survives, and only while the view is still drawn
            // at a scale of its own that no note on it already prints; otherwise every one of them
            // is taken off.
            var keep = producesOwn || agrees ? null : labels[0];
            // Every label found but the one kept is removed, so two labels of this tool on one
            // view come down to at most one; a removal that fails is warned about and left out of
            // the returned statement.
            var removals = labels.Where(label => label != keep).Select(stale => Remove(sheet.Doc, labelling, stale, warnings)).OfType<string>().ToList();
            if (keep is null)
                return removals.Count > 0 ? string.Join("; ", removals) : null;
            var written = Restate(labelling, keep, sheet.Room, sheet.Occupied(), warnings);
            return written is null && removals.Count == 0 ? null : string.Join("; ", removals.Append(written).OfType<string>());
        }

        // A view at the sheet's scale, a view whose notes already print a scale, and a view kind
        // the plan gives no placement all get nothing written. Labels written here were settled
        // above, so from here on only unlabelled views remain.
        if (producesOwn || agrees || plan?.For(labelling.Kind) is not { } placement)
            return null;

        // A label not written here is not corrected — what it states against what the view is drawn at
        // is reported instead.
        if (AnotherLabelOn(labelling) is { } another)
        {
            // Only a mismatch is reported; a note by someone else that states the right scale is
            // left alone without a word.
            if (!SheetGeometry.SameScale(another.Stated.Stated, labelling.DrawnAt))
                warnings.Add($"{labelling.Name}: drawn at {ViewFitRepair.FormatScale(labelling.DrawnAt)}, but its note " +
                    $"'{another.Text}' states {ViewFitRepair.FormatScale(another.Stated.Stated)} — VELLAFEN leaves a note it did not " +
                    "write as it is, so correct it before release");
            return null;
        }

        var settings = SettingsByKind[labelling.Kind];
        return Write(sheet.Doc, sheet.Drawing, labelling, placement.Wording ?? DocumentWording(sheet.Extension, settings),
            LetteringOf(sheet.Extension, settings), sheet.Room, sheet.Occupied(), warnings);
    }

    private static Labelling? LabellingOf(IView view, Func<string, double, double, bool> inScope, double sheetScale, List<string> warnings)
    {
        var name = DrawingViewNames.OrEmpty(view);
        // A zero or negative scale is treated as unread, so no label ever states it.
        if (ComRead.Attempt("IView.ScaleDecimal", (Func<double>)(() => view.ScaleDecimal)).OrNull() is not { } drawnAt || drawnAt <= 0)
        {
            warnings.Add($"{name}: its scale could not be read, so whether it needs a scale label is unknown — check it before release");
            return null;
        }

        // The scope test runs only after the scale is read, so an unreadable scale is reported
        // even for views the edit did not touch.
        if (!inScope(name, drawnAt, sheetScale))
            return null;

        var notes = ComRead.Attempt("IView.GetNotes", (Func<IReadOnlyList<INote>>)(() => ViewLabel.NotesOf(view)))
            .ValueOr(Array.Empty<INote>());
        var kind = ViewLabelKinds.Of(ComRead.Attempt("IView.Type", (Func<int>)(() => view.Type)).OrNull());
        return new Labelling(view, name, kind, drawnAt, notes);
    }

    private sealed record Labelling(IView View, string Name, string Kind, double DrawnAt, IReadOnlyList<INote> Notes);

    /// <summary>Whether a label is one VELLAFEN wrote — its name starts with <see cref="NamePrefix"/>.</summary>
    private static bool IsOurs(INote note) => SheetNoteReader.NameOf(note)?.StartsWith(NamePrefix, StringComparison.Ordinal) ?? false;

    /// <summary>A different label already written on the view, with the scale it states.</summary>
    private static (string Text, WrittenViewScale Stated)? AnotherLabelOn(Labelling labelling) =>
        labelling.Notes.Select(TextOf)
            .OfType<string>()
            .Select(text => ViewScaleWording.Read(text, false, true) is { } read ? (text, read) : ((string text, WrittenViewScale read)?)null)
            .FirstOrDefault(label => label is not null);

    /// <summary>
    /// The wording the document's own view label options give a scale label, or
    /// <see cref="ViewScaleWording.AsTheDraftingStandardsWriteIt"/> where they cannot be read.
    /// </summary>
    private static ViewScaleWording DocumentWording(IModelDocExtension? extension, LabelSettings settings)
    {
        var fallback = ViewScaleWording.AsTheDraftingStandardsWriteIt;
        if (extension is null)
            return fallback;
        var word = ComRead.Attempt("IModelDocExtension.GetUserPreferenceInteger", (Func<int>)(() => extension.GetUserPreferenceInteger((int)settings.Word, NoOption))).OrNull();
        var custom = ComRead.Attempt("IModelDocExtension.GetUserPreferenceString", (Func<string?>)(() => extension.GetUserPreferenceString((int)settings.CustomWord, NoOption))).Value;
        var delimiter = ComRead.Attempt("IModelDocExtension.GetUserPreferenceInteger", (Func<int>)(() => extension.GetUserPreferenceInteger((int)settings.Delimiter, NoOption))).OrNull();
        return new ViewScaleWording(
            word is { } word0 ? WordOf(word0, custom) : fallback.Word,
            delimiter is { } delimiter0 ? RatioOf(delimiter0) : fallback.Ratio,
            ComRead.Attempt("IModelDocExtension.GetUserPreferenceToggle", (Func<bool>)(() => extension.GetUserPreferenceToggle((int)settings.Tight, NoOption))).ValueOr(fallback.Tight),
            ComRead.Attempt("IModelDocExtension.GetUserPreferenceToggle", (Func<bool>)(() => extension.GetUserPreferenceToggle((int)settings.Above, NoOption))).ValueOr(fallback.Above));
    }

    /// <summary>The word a view label's scale option stands for, or null where it names none.</summary>
    private static string? WordOf(int word, string? custom) => (swDetailingViewLabelsScale_e)word switch
    {
        swDetailingViewLabelsScale_e.swDetailingViewLabelsScale_SCALE => "SCALE",
        swDetailingViewLabelsScale_e.swDetailingViewLabelsScale_SCALEcolon => "SCALE:",
        swDetailingViewLabelsScale_e.swDetailingViewLabelsScale_SCALEcustom => Supplied.Text(custom),
        _ => null,
    };

    /// <summary>
    /// Any delimiter value not listed here, including values that cannot be read as one, falls back
    /// to the x:x ratio form.
    /// </summary>
    private static string RatioOf(int delimiter) => (swDetailingViewLabelsDelimiter_e)delimiter switch
    {
        swDetailingViewLabelsDelimiter_e.swDetailingViewLabelsDelimiter_XslashX => "x/x",
        swDetailingViewLabelsDelimiter_e.swDetailingViewLabelsDelimiter_XcolonXparen => "(x:x)",
        swDetailingViewLabelsDelimiter_e.swDetailingViewLabelsDelimiter_XslashXparen => "(x/x)",
        swDetailingViewLabelsDelimiter_e.swDetailingViewLabelsDelimiter_numberX => "nx",
        _ => "x:x",
    };

    /// <summary>The lettering the document's options give a view's scale label, or null where it cannot be read.</summary>
    private static DdmTextFormat? LetteringOf(IModelDocExtension? extension, LabelSettings settings) =>
        extension is not null &&
        ComRead.Attempt("IModelDocExtension.GetUserPreferenceTextFormat", (Func<ITextFormat?>)(() => extension.GetUserPreferenceTextFormat((int)settings.Lettering, NoOption))).Value is { } format
            ? DdmTextFormats.Read(format)
            : null;

    private static string? TextOf(INote note) => ComRead.Attempt("INote.GetText", (Func<string?>)(() => note.GetText())).Value;

    private static string? Remove(IModelDoc2 doc, Labelling labelling, INote label, List<string> warnings)
    {
        // The text is read before removal, because the note cannot be read once it is gone.
        var was = TextOf(label);
        var leftOver = DrawingViewAnnotations.Remove(doc, labelling.View, label.GetAnnotation() as IAnnotation);
        if (leftOver is not null)
        {
            warnings.Add($"{labelling.Name}: its scale label '{was}' no longer applies (the view is drawn at {ViewFitRepair.FormatScale(labelling.DrawnAt)}, the sheet's scale or as its own label prints it), but {leftOver} — " +
                "delete it before release");
            return null;
        }

        return $"scale label → '{was}' taken off '{labelling.Name}'";
    }

    /// <summary>
    /// The label already on a view that the edit rescaled is restated for its new scale, in the wording it
    /// was written in, and seated again beside its view.
    /// </summary>
    private static string? Restate(
        Labelling labelling, INote label, NoteRoom room, List<double[]> occupied, List<string> warnings)
    {
        var box = SheetNoteReader.NoteExtent(label);
        var outline = RectGeometry.TryReadViewOutline(labelling.View, out var read, out _) ? read : null;
        // The label counts as above the view when its centre lies higher than the outline's
        // centre. If either box cannot be read it counts as below, and the restated label is then
        // seated below.
        var above = box is not null && outline is not null && RectGeometry.CentreY(box) > RectGeometry.CentreY(outline);
        var wording = ViewScaleWording.Read(TextOf(label), above, false);

        // Unreadable wording is left alone rather than rewritten; one that already states the
        // drawn scale needs no new text, and nothing is reported for it.
        if (wording is null || SheetGeometry.SameScale(wording.Stated, labelling.DrawnAt))
            return null;

        var drawn = wording.Wording.Of(labelling.DrawnAt);
        ComRead.Attempt("INote.SetText", (Func<bool>)(() => label.SetText(drawn)));
        // The text is read back and compared, because the return value of SetText is not relied
        // on. A refused text leaves the old, wrong scale standing, and that is reported.
        if (!string.Equals(TextOf(label), drawn, StringComparison.Ordinal))
        {
            warnings.Add($"{labelling.Name}: its scale label reads '{TextOf(label)}' but the view is drawn at " +
                $"{ViewFitRepair.FormatScale(labelling.DrawnAt)}, and SolidWorks would not take '{drawn}' — correct it before release");
            return null;
        }

        var written = $"scale label → '{drawn}' restated on '{labelling.Name}'";
        if (outline is null || label.GetAnnotation() is not IAnnotation annotation)
        {
            warnings.Add($"{labelling.Name}: its scale label now reads '{drawn}', but where its view now sits could not be read, so " +
                "it was left where it was — check it is still beside its view");
            return written;
        }

        // Where the label itself stood is no reason to keep it from standing there now.
        if (box is not null)
            occupied.RemoveAll(taken => RectGeometry.Contains(RectGeometry.Inset(box, -Standoff), taken));
        // The extent is measured at a fixed 3.5 mm character height. The document's lettering is
        // not read here, so a label lettered larger takes more room than measured.
        Seat(labelling, label, annotation, drawn, wording.Wording.Above, outline, DimensionTextMetrics.Extent(0.0035, drawn), room, occupied, warnings);
        return written;
    }

    /// <summary>
    /// Where a label beside the view starts: a standoff above the outline's top, or below its bottom.
    /// </summary>
    private static double EdgeBeside(double[] outline, bool above) => above ? outline[3] + Standoff : outline[1] - Standoff;

    /// <summary>
    /// Writes the view's scale label with SolidWorks's own machinery, named after its view, and seats it
    /// beside the view clear of what is already on the sheet. Returns what happened, for the report, or
    /// null when nothing was written.
    /// </summary>
    private static string? Write(
        IModelDoc2 doc, IDrawingDoc drawing, Labelling labelling, ViewScaleWording wording, DdmTextFormat? lettering,
        NoteRoom room, List<double[]> occupied, List<string> warnings)
    {
        var text = wording.Of(labelling.DrawnAt);
        if (!RectGeometry.TryReadViewOutline(labelling.View, out var outline, out var unread))
        {
            warnings.Add($"{labelling.Name}: drawn at {ViewFitRepair.FormatScale(labelling.DrawnAt)}, but its outline could not be read" +
                $"{(unread is null ? "" : $" ({unread})")}, so '{text}' was not written under it — label it before release");
            return null;
        }

        // The document's character height in millimetres is used when it is positive. An unread or
        // non-positive height falls back to 3.5 mm, given in metres as 0.0035.
        var height = lettering?.CharHeightMm is > 0 and var mm ? UnitConvert.MmToMeters(mm) : 0.0035;
        var edge = EdgeBeside(outline, wording.Above);

        // CreateText2 writes into the active view, so the view must be activated before the note
        // is created. The scope is disposed at the end of the method.
        using var placement = ActiveViewScope.Activate(drawing, labelling.Name, warnings);
        if (!placement.Activated)
        {
            warnings.Add($"{labelling.Name}: drawn at {ViewFitRepair.FormatScale(labelling.DrawnAt)}, but it could not be made the " +
                $"active view, so '{text}' was not written on it — label it before release");
            return null;
        }

        // The selection is cleared first so that no selection left by an earlier step affects
        // where the note is created.
        doc.ClearSelection2(true);
        // Centred on the view, on the sheet's own plane, with upright text.
        var note = ComRead.Attempt("IDrawingDoc.CreateText2", (Func<INote?>)(() => drawing.CreateText2(
            text,
            RectGeometry.CentreX(outline),
            wording.Above ? edge + height : edge,
            OnTheSheetPlane,
            height,
            UprightText)
            as INote)).Value;

        if (note is null || ComRead.Attempt("INote.GetAnnotation", (Func<IAnnotation?>)(() => note.GetAnnotation() as IAnnotation)).Value is not { } annotation)
        {
            warnings.Add($"{labelling.Name}: drawn at {ViewFitRepair.FormatScale(labelling.DrawnAt)}, but SolidWorks wrote no " +
                $"'{text}' on it — label it before release");
            return null;
        }

        // Named after its view, so a later rescale finds it again.
        if (!Tagged(annotation, labelling.Name))
        {
            var leftOver = DrawingViewAnnotations.Remove(doc, labelling.View, annotation);
            warnings.Add($"{labelling.Name}: drawn at {ViewFitRepair.FormatScale(labelling.DrawnAt)}, but SolidWorks would not name " +
                $"its scale label, so a later rescale could not find it — '{text}' was " +
                $"{(leftOver is null ? "taken off again; label it before release" : $"left on the sheet ({leftOver}); check it before release")}");
            return null;
        }

        // The document's own lettering for a view's scale is put on this label too.
        if (lettering is not null)
            foreach (var note0 in NoteAsWrittenWriter.Dress(doc, note, annotation, new NoteAsWritten { TextFormat = lettering }))
                warnings.Add($"{labelling.Name}: scale label '{text}': {note0}");

        Seat(labelling, note, annotation, text, wording.Above, outline, DimensionTextMetrics.Extent(height, text), room, occupied, warnings);
        return $"scale label → '{text}' on '{labelling.Name}'";
    }

    /// <summary>Names the label after its view, and reports whether the name was taken.</summary>
    private static bool Tagged(IAnnotation annotation, string view)
    {
        // The name is read back rather than believed.
        var name = NamePrefix + view;
        ComRead.Attempt("IAnnotation.SetName", (Func<bool>)(() => annotation.SetName(name)));
        return string.Equals(ComRead.Attempt("IAnnotation.GetName", (Func<string?>)(() => annotation.GetName())).Value, name, StringComparison.Ordinal);
    }

    /// <summary>
    /// Seats a label beside its view, records where it landed, and says where it could not be seated clear.
    /// </summary>
    /// <param name="unread">The label's measured extent.</param>
    private static void Seat(
        Labelling labelling, INote note, IAnnotation annotation, string text, bool above,
        double[] outline, (double Width, double Height) unread, NoteRoom room,
        List<double[]> occupied, List<string> warnings)
    {
        var seated = ViewNoteSeat.Beside(note, annotation, outline, EdgeBeside(outline, above), above, unread, room, occupied);
        // The seat is recorded even when seating failed, so later labels still avoid the ink this
        // label left.
        occupied.Add(seated.Box);
        if (seated.Written.Outcome is AnnotationPositionWriter.Result.Unmoved or AnnotationPositionWriter.Result.Unreadable)
        {
            warnings.Add($"{labelling.Name}: its scale label '{text}' was written but not seated beside it: " +
                seated.Written.Detail);
            return;
        }

        if (seated.Blocker is { } blocker)
            warnings.Add($"{labelling.Name}: its scale label '{text}' still overlaps " +
                $"{NoteAnchorPolicy.DescribeBlocker(blocker, room.SheetW, room.SheetH)} — no seat beside the view is clear of it");
    }

    /// <summary>
    /// What is already on the sheet: the views' outlines, their annotations, the dimensions' ink, the
    /// sheet's notes and the sheet's keep-outs.
    /// </summary>
    private static List<double[]> OccupiedOn(IModelDoc2 doc, IDrawingDoc drawing, IReadOnlyList<IView> views, double sheetW, double sheetH)
    {
        var occupied = views
            .Select(view => RectGeometry.TryReadViewOutline(view, out var outline, out _) ? outline : null)
            .OfType<double[]>().ToList();
        occupied.AddRange(DrawingDocumentProbe.AnnotationBoxes(views, null));
        occupied.AddRange(views.SelectMany(DrawingDocumentProbe.DimensionTexts).SelectMany(DrawingDocumentProbe.InkOf));
        occupied.AddRange(SheetNoteReader.CollectSheetNoteBoxesMetres(doc));
        occupied.AddRange(DrawingEditKeepOutGuard.SheetKeepOutsMetres(drawing, sheetW, sheetH));
        return occupied;
    }

    /// <summary>
    /// The occupied list is passed as a function so that it stays lazy and shared, as built in
    /// Label.
    /// </summary>
    private sealed record SheetBeingLabelled(
        IModelDoc2 Doc, IDrawingDoc Drawing, IModelDocExtension? Extension, NoteRoom Room,
        double Scale, Func<List<double[]>> Occupied);
}
