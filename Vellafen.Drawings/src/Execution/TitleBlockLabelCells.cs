using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Fills the value cells of title-block fields the template draws as label-only text. A
/// label with no value cell gets the property link appended to its own note; a label whose
/// paired cell holds the template's literal has that cell replaced by the property link.
/// Every link is checked for rendering its value, and what could not be settled is reported.
/// </summary>
internal static class TitleBlockLabelCells
{
    /// <summary>
    /// Reported as the reason when the label note has no measured place on the sheet, so no cell
    /// pairing can be attempted.
    /// </summary>
    private const string LabelUnmeasured = "its label's extent could not be read";

    /// <summary>
    /// Reports the cells kept with the template's value. The sample lives here so the
    /// callers' wording cannot drift apart.
    /// </summary>
    public const string SampleKept =
        "title block: SolidWorks kept the template's own value in these cells: ";

    /// <summary>The same sample for cells left as the sheet format draws them.</summary>
    public const string SampleLeft =
        "title block: these cells were left as the sheet format draws them and may still print the template's own value: ";

    /// <summary>
    /// Returns the properties whose cells still need the caller's bounds guard: labels left unread
    /// plus bound cells that kept the template's value. Warnings are appended, never thrown.
    /// </summary>
    public static IReadOnlyList<string> FillLabelledCells(
        IModelDoc2 drawingModelDoc,
        IReadOnlyList<KeyValuePair<string, string>> written,
        List<string> warnings)
    {
        // The labels whose cells could not be read: returned together with the kept cells'
        // fields, so the caller can run its bounds guard over exactly these.
        var leftAlone = new List<Labelled>();
        // Nothing written means nothing to link; the report step is skipped too.
        if (written.Count == 0)
            return Array.Empty<string>();

        // Appended links and replaced cells are confirmed separately, because their outcomes are
        // reported in different wording.
        var published = new List<PendingLink>();
        var bound = new List<PendingLink>();

        // Each bound cell's action, keyed to the property it now prints.
        var kept = new Dictionary<string, string>(StringComparer.Ordinal);

        // What could not be read, captured at the moment it was skipped: the predicate
        // reads the live note, and a later wire can change its wording.
        var unreadable = new List<string>();

        // Any failure here still falls through to Report, so links already made are confirmed and
        // reported.
        try
        {
            // Captured ONCE: every per-label predicate reads this list.
            List<INote> notes = SheetNoteReader.SheetNotes(drawingModelDoc).ToList();
            // A sheet without notes has no labels to fill and no links to confirm.
            if (notes.Count == 0)
                return Array.Empty<string>();
            // Read once: each note measured in place on the sheet.
            var placed = notes.Select(note =>
                {
                    // Notes whose extent cannot be read are dropped here, so their labels later
                    // pair as Unreadable.
                    FormatCellNote cell = PlacedOf(note);
                    return cell == null ? null : new Placed(note, cell);
                })
                .OfType<Placed>()
                .ToList();
            // The sheet format's cell walls, read on first use.
            IReadOnlyList<SheetFormatCells.Cell> walls = null;

            // LabelsToFill is lazy: each label is checked against the notes as the earlier
            // iterations' links left them, so a property linked once is not linked again.
            foreach (Labelled labelled in LabelsToFill(notes, written))
            {
                // Matched by reference, not text, since two notes can share the same wording.
                int labelIndex = placed.FindIndex(entry => ReferenceEquals(entry.Note, labelled.Note));
                // The cell grid is read only when the first measurable label needs it, and only
                // once.
                ValueCellPairing pairing = labelIndex >= 0
                    ? TitleBlockValueCells.Pair(
                        walls ??= TitleBlockCellGrid.Read(drawingModelDoc, warnings),
                        placed.Select(entry => entry.Cell).ToList(), labelIndex,
                        TitleBlockFieldMapper.Map(labelled.Property))
                    : new ValueCellPairing(ValueCellKind.Unreadable, null, LabelUnmeasured);

                switch (pairing.Kind)
                {
                    // No value cell: the link goes onto the label's own note.
                    case ValueCellKind.LabelOnly:
                        Append(labelled, published, warnings);
                        break;

                    // The value cell is recorded by its action text, so Report's kept list can be
                    // matched back to the property.
                    case ValueCellKind.Occupied:
                        // An Occupied pairing without a value index binds nothing.
                        if (pairing.ValueNote is int valueIndex)
                            kept[Bind(labelled, placed[valueIndex], bound)] = labelled.Property;
                        break;

                    // The reason is captured now, because the predicates read live notes that
                    // later links may reword.
                    case ValueCellKind.Unreadable:
                        leftAlone.Add(labelled);
                        unreadable.Add(labelled.Label + " (" + pairing.Why + ")");
                        break;
                }
            }
        }
        catch (Exception e)
        {
            // Only the message is kept; processing continues to reporting.
            warnings.Add("title block: label-only cell linking failed: " + e.Message);
        }

        // Report's kept entries begin with the action string, which is why matching uses
        // StartsWith on the dictionary key.
        IReadOnlyList<string> keptCells = Report(
            drawingModelDoc, published, bound, unreadable, warnings);
        // Distinct ignores case, so a property both left alone and kept is returned once.
        return leftAlone.Select(label => label.Property)
            .Concat(kept.Where(@field => keptCells.Any(cell => cell.StartsWith(@field.Key, StringComparison.Ordinal)))
                .Select(@field => @field.Value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The label notes of the label-only properties that were written with a value and that
    /// no note prints yet. Yielded lazily, so each check reads the notes as the earlier
    /// labels' links left them.
    /// </summary>
    private static IEnumerable<Labelled> LabelsToFill(
        IReadOnlyList<INote> notes,
        IReadOnlyList<KeyValuePair<string, string>> written)
    {
        // Iteration follows the fixed label-only property list, not the written order; duplicate
        // keys in written resolve to the first match.
        foreach (string property in TitleBlockWriteTargets.LabelOnlyProperties)
        {
            string value = written
                .FirstOrDefault(f => string.Equals(f.Key, property, StringComparison.OrdinalIgnoreCase))
                .Value;
            // Whitespace-only values are skipped, so no link is added for an empty field.
            if (string.IsNullOrWhiteSpace(value) || AlreadyLinked(notes, property))
                continue;

            (INote Note, string Text) candidate = notes
                .Select(note => (note, TextOf(note)))
                .FirstOrDefault(entry => TitleBlockWriteTargets.PropertyLabelledBy(entry.Item2) == property);

            // Only the first note whose text labels the property is used; a missing label yields
            // nothing.
            if (candidate.Note is { } exact)
                yield return new Labelled(candidate.Item2.Trim(), property, value, exact);
        }
    }

    private static bool AlreadyLinked(IReadOnlyList<INote> notes, string property) =>
        AlreadyLinked(notes.Select(NoteWording.Of), property);

    /// <summary>
    /// Whether a note already prints <paramref name="property"/>'s value somewhere: Weight
    /// through the system mass link, any property through a link that prints the field, and
    /// DrawingNumber also through a title-block number link.
    /// </summary>
    internal static bool AlreadyLinked(IEnumerable<string> wordings, string property) =>
        wordings.Any(raw =>
        {
            // Weight counts as printed when a system mass link is present, even without a named
            // property link.
            if (string.Equals(property, "Weight", StringComparison.OrdinalIgnoreCase)
                && PropertyLinkParser.IsSystemMassLink(raw))
                return true;

            return PropertyLinkParser.ExtractLinks(raw).Any(link =>
                PrintsTheField(link, property)
                || string.Equals(property, "DrawingNumber", StringComparison.OrdinalIgnoreCase)
                    && TitleBlockNumber.Names(link.PropertyName));
        });

    /// <summary>
    /// Whether a link prints <paramref name="property"/>'s value. Exact naming always does;
    /// besides that, a drawing-scoped link does when its property maps to the same
    /// title-block slot.
    /// </summary>
    private static bool PrintsTheField(PropertyLinkParser.Link link, string property)
    {
        if (string.Equals(link.PropertyName, property, StringComparison.OrdinalIgnoreCase))
            return true;
        // A link scoped elsewhere counts only when named exactly.
        if (!link.IsDrawingScoped)
            return false;
        TitleBlockSlot slot = TitleBlockFieldMapper.Map(property);
        // Both names must map to a real slot; two unmapped names never match through None.
        return slot != TitleBlockSlot.None && TitleBlockFieldMapper.Map(link.PropertyName) == slot;
    }

    /// <summary>
    /// Appends the link to the label's OWN note and records it to be checked for rendering
    /// the value.
    /// </summary>
    private static void Append(
        Labelled labelled,
        List<PendingLink> appended,
        List<string> warnings)
    {
        try
        {
            // Linked text is preferred so an existing link is kept; plain text is the fallback
            // when none is set.
            string existing = labelled.Note.PropertyLinkedText;
            if (string.IsNullOrWhiteSpace(existing))
                existing = labelled.Note.GetText();
            // Two spaces separate the label from the appended link.
            labelled.Note.PropertyLinkedText = existing?.TrimEnd() + "  " + PropertyLinkParser.DrawingLink(labelled.Property);
            appended.Add(PendingLink.Checked(labelled.Note,
                labelled.Label + " → $PRP:\"" + labelled.Property + "\"",
                took: note => TitleBlockWriter.RendersValue(note, labelled.Value)));
        }
        catch (Exception e)
        {
            warnings.Add($"title block: '{labelled.Label}' could not be linked to {labelled.Property}: {e.Message}");
        }
    }

    /// <summary>
    /// Binds the label to the note in its value cell: the note's wording is REPLACED by the
    /// property link, and the link is recorded to be checked for rendering the value.
    /// Returns the action naming the label and the cell's former text.
    /// </summary>
    private static string Bind(Labelled labelled, Placed value, List<PendingLink> bound)
    {
        // The former text is captured before the wording is replaced.
        string action = labelled.Label + " '" + DrawingText.Quote(value.Cell.Text) + "'";
        NoteWording.Put(value.Note, PropertyLinkParser.DrawingLink(labelled.Property));
        bound.Add(PendingLink.Checked(value.Note, action,
            took: note => TitleBlockWriter.RendersValue(note, labelled.Value)));
        return action;
    }

    /// <summary>
    /// Confirms and reports. Returns the bound cells that still render the template's own
    /// value.
    /// </summary>
    private static IReadOnlyList<string> Report(
        IModelDoc2 drawingModelDoc,
        List<PendingLink> appended,
        List<PendingLink> bound,
        List<string> leftAlone,
        List<string> warnings)
    {
        // Appended and bound links are confirmed in separate passes so each outcome gets its own
        // warning.
        var (confirmed, suspect) = RelinkedCells.Confirm(drawingModelDoc, appended, "label-only cells were linked", warnings);
        if (confirmed.Count > 0)
            warnings.Add("title block: label-only cells were linked so their values render: "
                + string.Join(", ", confirmed));
        if (suspect.Count > 0)
            warnings.Add("title block: these label-only cells were re-linked but still render nothing: "
                + string.Join(", ", suspect) + " — the values are stored on the drawing; edit the sheet format to place them");

        var (replaced, kept) = RelinkedCells.Confirm(drawingModelDoc, bound, "the template's own values were replaced in their cells", warnings);
        if (replaced.Count > 0)
            warnings.Add("title block: the value cells the template filled in now show this drawing's values: "
                + string.Join(", ", replaced));
        if (kept.Count > 0)
            warnings.Add(SampleKept + string.Join(", ", kept) + " — correct them before release");

        if (leftAlone.Count > 0)
            warnings.Add(SampleLeft + string.Join(", ", leftAlone) + " — check them before release");

        // Only bound cells still showing the template value are returned; suspect appended cells
        // are warned about but not returned.
        return kept;
    }

    /// <summary>
    /// The note as a format cell, measured IN PLACE on the sheet: its extent, and its
    /// position as anchor, falling back to the extent's centre when the position cannot be
    /// read.
    /// </summary>
    private static FormatCellNote PlacedOf(INote note)
    {
        double[] bounds = SheetNoteReader.NoteExtent(note);
        if (bounds == null)
            return null;
        // The position read is attempted through ComRead, so a COM failure yields null instead of
        // throwing.
        double[] box = ComRead.Attempt("IAnnotation.GetPosition",
            () => (note.GetAnnotation() as IAnnotation)?.GetPosition() as double[]).Value;
        // With no position, the anchor falls back to the extent's centre, e.g. bounds
        // (0,0,0.1,0.02) give (0.05,0.01).
        double[] anchor = box != null && box.Length >= 2
            ? new[] { box[0], box[1] }
            : new[] { (bounds[0] + bounds[2]) / 2, (bounds[1] + bounds[3]) / 2 };
        return new FormatCellNote(TextOf(note), NoteWording.Of(note), bounds, anchor);
    }

    /// <summary>
    /// Unreadable text becomes an empty string so label matching never sees null.
    /// </summary>
    private static string TextOf(INote note) =>
        ComRead.Attempt("INote.GetText", () => note.GetText()).Value ?? "";

    private sealed record Placed(INote Note, FormatCellNote Cell);

    private sealed record Labelled(string Label, string Property, string Value, INote Note);
}
