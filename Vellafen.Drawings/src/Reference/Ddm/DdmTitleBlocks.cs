/*
 * Fills in a model's title block, either keeping cells already present or building them from
 * format-owned notes that carry property links, and records the source used.
 */
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

public static class DdmTitleBlocks
{
    public const string DefinedTitleBlockSource = "ISheet.TitleBlock";
    public const string LinkedFormatNotesSource = "format notes with property links";

    const string PropertyLinkToken = "$PRP";

    public static void Derive(DrawingDocumentModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.TitleBlock.Cells.Count > 0)
        {
            model.TitleBlock.Source = DefinedTitleBlockSource;
            return;
        }

        // Needs FormatOwned to be true and linked text containing $PRP; a null linked text never
        // matches.
        var formatNotes = model.Notes.Where(n => n.FormatOwned == true && (n.LinkedText ?? "").Contains(PropertyLinkToken, StringComparison.Ordinal)).ToList();
        if (formatNotes.Count == 0)
        {
            // With no qualifying note the title block, including its Source, stays as it was.
            return;
        }

        model.TitleBlock.Source = LinkedFormatNotesSource;
        foreach (var note in formatNotes)
        {
            model.TitleBlock.Cells.Add(new DdmTitleBlockCell { Sheet = note.Sheet, NoteId = note.Id, Text = note.Text, LinkedText = note.LinkedText, PositionM = note.PositionM, ExtentM = note.ExtentM });
            // A note whose sheet is not in Sheets still gets a cell; the Contains check lists each
            // note id once per sheet.
            var sheet = model.Sheets.FirstOrDefault(s => s.Id == note.Sheet);
            if (sheet is not null && !sheet.TitleBlockNoteIds.Contains(note.Id))
            {
                sheet.TitleBlockNoteIds.Add(note.Id);
            }
        }
    }
}
