using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Whether a drawing view on a sheet shows a bend note, judged against the document's
/// read notes.
/// </summary>
public static class DdmBendNotes
{
    /// <summary>
    /// Unknown wherever the view's notes were not read. True when a note on the sheet,
    /// owned by the view and not by the sheet format, is a bend note.
    /// </summary>
    public static bool? ShownOn(DrawingDocumentModel reference, string sheetId, string view)
    {
        // When the view's notes are unread the answer is null, not false. A note counts only on
        // this sheet and this view, compared ordinally. A null FormatOwned counts as not
        // format-owned.
        return reference.UnreadBecause(DdmReadSubjects.Notes(view)) is null
            ? reference.Notes.Any(note =>
                string.Equals(note.Sheet, sheetId, System.StringComparison.Ordinal)
                && string.Equals(note.OwnerView, view, System.StringComparison.Ordinal)
                && !note.FormatOwned.GetValueOrDefault()
                && SheetMetalBendNotes.IsBendNote(note.Text, note.LinkedText))
            : null;
    }
}
