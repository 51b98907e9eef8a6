using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Writes the agent's title-block plan into the drawing the engine just opened from the template.
///
/// The template's sheet-note fields are property links — each note reads a document property
/// by name — so the plan's values are written as DRAWING DOCUMENT PROPERTIES, under the plan's
/// own name and under every name a sheet-format note links to the same slot
/// (<see cref="SheetNoteReader.DiscoverLinkedPropertyNames"/>).
///
/// After the write, <see cref="BindFormatCellsTo"/> retargets the format's cells at the
/// drawing's values: blank model-scoped cells, cells that print the part's file date, and
/// label-only captions (<see cref="TitleBlockLabelCells"/>).
/// </summary>
public static class TitleBlockWriter
{
    /// <summary>The sheet's right margin, in metres.</summary>
    private const double SheetRightMarginM = 0.0127;

    /// <summary>
    /// Every title-block slot in first-match order, each paired with its DRAWING property
    /// NAME and the plan's VALUE; the plan's AdditionalFields follow, slotted by their key's
    /// spelling and written under the key itself.
    /// </summary>
    internal static (TitleBlockSlot Slot, string Name, string Value)[] SlotFields(TitleBlockPlan tb) =>
    [
        (TitleBlockSlot.PartNumber, "PartNumber", tb.PartNumber),
        (TitleBlockSlot.Description, "Description", tb.Description),
        (TitleBlockSlot.Material, "Material", tb.Material),
        (TitleBlockSlot.Weight, "Weight", tb.Weight),
        (TitleBlockSlot.Revision, "Revision", tb.Revision),
        (TitleBlockSlot.DrawnBy, "DrawnBy", tb.DrawnBy),
        (TitleBlockSlot.DrawingNumber, "DrawingNumber", tb.DrawingNumber),
        (TitleBlockSlot.Finish, "Finish", tb.Finish),
        (TitleBlockSlot.Date, "Date", tb.Date),
        (TitleBlockSlot.Company, "Company", tb.Company),
        .. tb.AdditionalFields.Select(field => (TitleBlockFieldMapper.Map(field.Key), field.Key, field.Value)),
    ];

    /// <summary>
    /// Write the title-block plan into the (already template-loaded) drawing's document
    /// properties. A field that <see cref="TitleBlockFieldMapper.IsWrittenOnlyWhereLinked"/>
    /// is written only where a note in <paramref name="existingNotes"/> links it. Every value
    /// is also written under each property name a sheet-format note links to its slot.
    /// Returns the properties that were set.
    /// </summary>
    public static List<KeyValuePair<string, string>> WriteTitleBlock(IModelDoc2 drawingModelDoc,
        TitleBlockPlan? titleBlock, List<string> warnings,
        IReadOnlyList<SheetNoteReader.SheetNoteTexts>? existingNotes = null)
    {
        var written = new List<KeyValuePair<string, string>>();
        // A missing plan writes nothing and returns an empty list, so the later binding and
        // visibility passes have nothing to act on.
        if (titleBlock is null) return written;

        // Fields that are written only where linked are dropped here when no existing note links
        // their slot; a null notes list leaves those fields out entirely unless LinksTheField
        // accepts null.
        var pairs = SlotFields(titleBlock)
            .Where(field => !TitleBlockFieldMapper.IsWrittenOnlyWhereLinked(field.Slot)
                || SheetNoteReader.LinksTheField(existingNotes, field.Slot))
            .ToArray();
        // Resolve which sheet-format property links target each slot so a value is
        // written under every name the template reads.
        var slotNamesByProperty = SheetNoteReader.DiscoverLinkedPropertyNames(existingNotes);
        var crossBound = new List<string>();
        var reduced = new List<string>();

        try
        {
            // The empty configuration name selects the document-level property set, which the
            // sheet's $PRP links read.
            var cpm = drawingModelDoc.Extension?.get_CustomPropertyManager("");
            // Without a property manager nothing can be written, so the method returns the empty
            // list rather than throwing.
            if (cpm is null)
            {
                warnings.Add("title block: drawing custom-property manager unavailable — no fields written");
                return written;
            }
            foreach (var (slot, name, rawValue) in pairs)
            {
                // Blank plan values are skipped, so they never overwrite a property the template
                // already holds.
                if (string.IsNullOrWhiteSpace(rawValue)) continue;
                // The planner sometimes copies a part's file name into a field; the value is
                // reduced to the part it identifies.
                var value = TitleBlockValue.Meaningful(slot, rawValue);
                // An ordinal comparison reports even a change in case as a reduction, so every
                // rewrite of the planner's value is listed.
                if (!string.Equals(value, rawValue, StringComparison.Ordinal))
                {
                    reduced.Add($"{name} '{DrawingText.Quote(rawValue)}' → '{value}'");
                }

                if (slot == TitleBlockSlot.Weight)
                {
                    // Weight is reshaped after the reduction so that it matches what the format's
                    // weight cells already show.
                    value = WeightCells.AsTheFormatShowsIt(value, existingNotes);
                }

                // A failed write only adds a warning; the name is left out of the returned list,
                // so later passes never bind a cell to a property that was not stored.
                void Set(string propertyName, string propertyValue)
                {
                    var addError = DrawingProperty.Write(cpm, propertyName, propertyValue);
                    if (addError is not null)
                    {
                        warnings.Add($"title block: could not set '{propertyName}': {addError}");
                        return;
                    }
                    written.Add(new(propertyName, propertyValue));
                }

                // The plan's own name first, then every other name a linked note reads for
                // the same slot.
                Set(name, value);
                // Names that differ from the plan's name only in case are skipped, because the
                // property manager already holds them under the first write.
                if (slotNamesByProperty.TryGetValue(slot, out var linkedNames))
                {
                    foreach (var linkedName in linkedNames)
                    {
                        if (!string.Equals(linkedName, name, StringComparison.OrdinalIgnoreCase))
                        {
                            Set(linkedName, value);
                            crossBound.Add($"{name} → $PRP:\"{linkedName}\"");
                        }
                    }
                }
            }
            // One rebuild after all the writes makes the linked notes show the new values; a throw
            // anywhere returns only what was written up to that point.
            drawingModelDoc.EditRebuild3();
        }
        catch (Exception ex)
        {
            warnings.Add($"title block: property write failed: {ex.Message}");
            // The summary warnings for cross-bound and reduced values are skipped on failure,
            // because their lists may be incomplete.
            return written;
        }

        if (crossBound.Count > 0)
        {
            warnings.Add("title block: values mapped into the template's linked cells: " + string.Join(", ", crossBound));
        }
        if (reduced.Count > 0)
        {
            warnings.Add("title block: file names were reduced to the part they identify so they fit their cell: "
                + string.Join(", ", reduced));
        }

        return written;
    }

    /// <summary>Whether a note's visible text carries the value.</summary>
    internal static bool RendersValue(INote note, string expected)
    {
        try
        {
            // Any API error counts as not rendered, so the caller reports the cell as unresolved
            // instead of stopping.
            return PropertyLinkParser.ShowsValue(note.PropertyLinkedText, note.GetText(), expected);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether the note no longer carries a redundant drawing-scoped weight link.</summary>
    private static bool NoRedundantWeightLink(INote note)
    {
        try
        {
            // A null result from the parser means there is nothing left to remove, which is the
            // confirmed state.
            return PropertyLinkParser.RemoveRedundantDrawingWeightLink(note.PropertyLinkedText) is null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Retarget the format's cells at the drawing's own written values: blank model-scoped
    /// cells first, then cells that print the part's file date, then label-only captions
    /// through <see cref="TitleBlockLabelCells"/>.
    /// </summary>
    public static IReadOnlyList<string> BindFormatCellsTo(IModelDoc2 drawingModelDoc,
        IReadOnlyList<KeyValuePair<string, string>> written, List<string> warnings)
    {
        // The order is fixed: blank model cells first, then file dates, then captions, so the
        // label pass sees notes already bound by the link passes.
        RebindBlankModelScopedCells(drawingModelDoc, written, warnings);
        ShowThisDrawingsDate(drawingModelDoc, written, warnings);
        // Label-detected cells — text prefixes like "PART NO.:" that NO note
        // references by property name — retargeted at the drawing's value. Runs AFTER the
        // model-scoped rebind. Shared rule: TitleBlockLabelCells.
        return TitleBlockLabelCells.FillLabelledCells(drawingModelDoc, written, warnings);
    }

    /// <summary>
    /// Blank MODEL-scoped cells are retargeted at the drawing's written value for the same
    /// property or slot (<see cref="DrawingValueFor"/>), then confirmed on the live notes.
    /// </summary>
    private static void RebindBlankModelScopedCells(IModelDoc2 drawingModelDoc,
        IReadOnlyList<KeyValuePair<string, string>> written, List<string> warnings)
    {
        // Values are matched to names case-insensitively; an empty map means no cell has anything
        // to be rebound to.
        var byName = WrittenByName(written);
        if (byName.Count == 0) return;
        var pending = new List<PendingLink>();
        try
        {
            foreach (var note in SheetNoteReader.SheetNotes(drawingModelDoc))
            {
                string links; string? visible;
                // A note whose links cannot be read is skipped; a note whose text cannot be read
                // is still parsed using links alone.
                try { links = note.PropertyLinkedText; } catch { continue; }
                try { visible = note.GetText(); } catch { visible = null; }
                // One cell can carry several blank model-scoped links; the first one that
                // rebinds ends the note.
                foreach (var cell in PropertyLinkParser.LinkedCells(links, visible)
                                                       .Where(cell => !cell.IsDrawingScoped && cell.IsBlank))
                {
                    // Cells with no matching drawing value are left alone, so only cells that can
                    // show something are rebound.
                    if (DrawingValueFor(cell.PropertyName, byName) is not { Key: var drawingProp, Value: var drawingValue })
                        continue;
                    var rebound = PropertyLinkParser.RebindModelScopedToDrawing(links, cell.PropertyName, drawingProp);
                    if (rebound is null) continue;
                    try
                    {
                        note.PropertyLinkedText = rebound;
                        pending.Add(PendingLink.Checked(note, $"{cell.PropertyName} → $PRP:\"{drawingProp}\"",
                            target => RendersValue(target, drawingValue)));
                        // The note's links were read once; after a rewrite they are stale, so the
                        // loop stops rather than edit the same note twice.
                        break;  // the note now names the drawing property; the sweep confirms
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"title block: '{cell.PropertyName}' cell could not be rebound to the drawing property: {ex.Message}");
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"title block: model-scoped cell rebind failed: {ex.Message}");
        }

        // Confirmation runs even after a failure partway through, so rewrites already made are
        // still checked and reported.
        var (confirmed, unresolved) =
            RelinkedCells.Confirm(drawingModelDoc, pending, "blank cells were rebound to the drawing's values", warnings);

        if (confirmed.Count > 0)
        {
            warnings.Add("title block: cells the part model leaves blank were rebound to the drawing's own values: "
                + string.Join(", ", confirmed));
        }
        if (unresolved.Count > 0)
        {
            warnings.Add("title block: these cells were rebound to the drawing's values but still render blank: "
                + string.Join(", ", unresolved));
        }
    }

    /// <summary>
    /// Cells whose model-scoped links print the part's file date are rebound to the drawing's
    /// own Date property, so they print this drawing's date, then confirmed on the live notes.
    /// </summary>
    private static void ShowThisDrawingsDate(IModelDoc2 drawingModelDoc,
        IReadOnlyList<KeyValuePair<string, string>> written, List<string> warnings)
    {
        var dateProperty = TitleBlockFieldMapper.PropertyNamed(TitleBlockSlot.Date);
        // If no Date was written this run, file-date cells keep their current value rather than
        // being pointed at an empty property.
        if (!WrittenByName(written).TryGetValue(dateProperty, out var drawnOn)) return;
        var pending = new List<PendingLink>();
        foreach (var note in SheetNoteReader.SheetNotes(drawingModelDoc))
        {
            var wording = NoteWording.Of(note);
            if (wording is null) continue;
            var cells = PropertyLinkParser.ExtractLinks(wording)
                .Where(IsThePartsFileDate)
                .Select(link => link.PropertyName)
                .ToList();
            if (cells.Count == 0) continue;
            // One pass moves every file-date link on the note.
            var moved = cells.Aggregate(wording,
                (wording, name) => PropertyLinkParser.RebindModelScopedToDrawing(wording, name, dateProperty) ?? wording);
            NoteWording.Put(note, moved);
            pending.Add(PendingLink.Checked(note,
                $"{string.Join(", ", cells)} → $PRP:\"{dateProperty}\"",
                target => RendersValue(target, drawnOn)));
        }

        var (confirmed, unresolved) = RelinkedCells.Confirm(drawingModelDoc, pending,
            "the part's file dates were replaced by this drawing's date", warnings);

        if (confirmed.Count > 0)
        {
            warnings.Add("title block: cells that printed the part's own file date now print this drawing's date: "
                + string.Join(", ", confirmed));
        }
        if (unresolved.Count > 0) warnings.Add(
            "title block: these cells still print the part's own file date, not this drawing's: "
            + string.Join(", ", unresolved));
    }

    /// <summary>A model-scoped, host-resolved link whose property maps to the Date slot.</summary>
    private static bool IsThePartsFileDate(PropertyLinkParser.Link link) =>
        link.IsModelScoped && PropertyLinkParser.IsHostResolved(link.PropertyName)
        && TitleBlockFieldMapper.Map(link.PropertyName) == TitleBlockSlot.Date;

    /// <summary>Distinct non-blank drawing properties written this run, name → last value.</summary>
    private static Dictionary<string, string> WrittenByName(
        IReadOnlyList<KeyValuePair<string, string>> written) =>
        written.Where(field => !string.IsNullOrWhiteSpace(field.Value))
            .GroupBy(field => field.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The drawing value a model-scoped cell should be rebound to: the exact property
    /// name first, else — only for a slot measured from the part — the written property of
    /// the same slot.
    /// </summary>
    private static KeyValuePair<string, string>? DrawingValueFor(string modelProperty,
        IReadOnlyDictionary<string, string> byName)
    {
        // An exact property name wins over a slot match, so a cell the plan names directly gets
        // that same value.
        if (byName.TryGetValue(modelProperty, out var exact)) return new(modelProperty, exact);
        var slot = TitleBlockFieldMapper.Map(modelProperty);
        // Only slots measured from the part fall back to a match by slot; other blank model cells
        // stay blank instead of borrowing a similar field.
        if (!TitleBlockFieldMapper.IsMeasuredFromThePart(slot)) return null;
        var name = TitleBlockFieldMapper.PropertyNamed(slot);
        return byName.TryGetValue(name, out var value) ? new(name, value) : null;
    }

    /// <summary>
    /// Remove redundant drawing-scoped weight links from the sheet's notes, so a weight cell
    /// does not print its value twice, then confirm the rewrite on the live notes.
    /// </summary>
    public static void NormalizeWeightCells(IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        var pending = new List<PendingLink>();
        try
        {
            foreach (var note in SheetNoteReader.SheetNotes(drawingModelDoc))
            {
                string links;
                // A note whose links cannot be read is skipped and never counted in the summary.
                try { links = note.PropertyLinkedText; } catch { continue; }
                var normalized = PropertyLinkParser.RemoveRedundantDrawingWeightLink(links);
                if (normalized is null) continue;

                try
                {
                    note.PropertyLinkedText = normalized;
                    // The check is done on the live note later, because a write that does not
                    // throw may still leave the link in place.
                    pending.Add(PendingLink.Checked(note, "weight cell", NoRedundantWeightLink));
                }
                catch
                {
                    // A note that refuses the rewrite is left as it is.
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"title block: redundant weight links could not be normalized ({ex.Message})");
        }

        var (confirmed, unresolved) = RelinkedCells.Confirm(drawingModelDoc, pending,
            "redundant weight links were removed", warnings);

        if (confirmed.Count > 0)
        {
            warnings.Add($"title block: removed {confirmed.Count} redundant drawing-scoped weight link(s)");
        }

        if (unresolved.Count > 0)
        {
            warnings.Add($"title block: {unresolved.Count} redundant drawing-scoped weight link(s) survived the rewrite "
                + "— the weight cell may still print twice");
        }
    }

    /// <summary>
    /// Drawing properties stored but not visible on the sheet. Fields whose slot the sheet
    /// format shows from the part model's properties are reported separately; the rest are
    /// returned as hidden.
    /// </summary>
    public static IReadOnlyList<string> VerifyTitleBlockVisibility(IModelDoc2 drawingModelDoc,
        IReadOnlyList<KeyValuePair<string, string>> written,
        IReadOnlyList<SheetNoteReader.SheetNoteTexts> existingNotes,
        List<string> warnings)
    {
        // With nothing written there is nothing to check, so the sheet notes are not read at all.
        if (written.Count == 0) return [];
        var modelScopedSlots = SheetNoteReader.DiscoverModelScopedSlots(existingNotes);
        var hidden = TitleBlockVerifier.FindInvisibleFields(written, SheetNoteReader.CollectSheetFormatNoteTexts(drawingModelDoc));
        if (hidden.Count == 0) return [];

        // Fields the format shows from the part model are split off: the drawing value is stored,
        // but the cell still shows the part's value.
        var hiddenByModel = hidden.Where(name => modelScopedSlots.Contains(TitleBlockFieldMapper.Map(name))).ToList();
        var hiddenOther = hidden.Except(hiddenByModel).ToList();

        if (hiddenByModel.Count > 0)
        {
            // The sheet format shows these fields from the part model's properties, so the
            // drawing property is stored while the cell shows the model's own value.
            warnings.Add($"title block: {string.Join(", ", hiddenByModel)} display from the part model's properties ($PRPSHEET link) — set them on the part to change the cell");
        }
        if (hiddenOther.Count > 0)
        {
            warnings.Add($"title block: stored as drawing properties but NOT displayed by the sheet format: {string.Join(", ", hiddenOther)} — the template has no note linked to these fields");
        }
        // Only the fields that no note links are returned; fields shown from the model appear only
        // as a warning.
        return hiddenOther;
    }

    /// <summary>
    /// Replace the stock format's <c>&lt;INSERT COMPANY NAME HERE&gt;</c> placeholder with a
    /// real company name. Returns whether any note changed.
    /// </summary>
    public static bool FillCompanyPlaceholders(IModelDoc2 drawingModelDoc, string companyName, List<string> warnings)
    {
        bool changed = false;
        try
        {
            foreach (var note in SheetNoteReader.SheetNotes(drawingModelDoc))
            {
                try
                {
                    var text = note.GetText();
                    // The placeholder match is exact and case-sensitive; notes without it are not
                    // touched.
                    if (string.IsNullOrEmpty(text) || !text.Contains("<INSERT COMPANY NAME HERE>")) continue;

                    // A refused SetText leaves changed unchanged, so the result is true only when
                    // at least one note accepted new text.
                    if (note.SetText(SheetFormatPlaceholders.ApplyCompany(text, companyName)))
                    {
                        changed = true;
                    }
                    else
                    {
                        warnings.Add("sheet format: company-name placeholder note refused SetText");
                    }
                }
                catch { /* A missed placeholder is a cosmetic residue; do not block the drawing. */ }
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"sheet format: company placeholder fill failed: {ex.Message}");
        }
        return changed;
    }
}
