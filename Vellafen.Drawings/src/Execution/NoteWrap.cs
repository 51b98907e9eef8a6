using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Word-wraps a note at a given width by setting the line length of its text format, then rebuilds and
/// redraws so the note draws wrapped.
/// </summary>
internal static class NoteWrap
{
    private const int OwnNoteFormat = 0;

    /// <summary>
    /// Sets the note's line-break width and rebuilds so the markup draws wrapped. Returns false when
    /// the note's text format could not be read or SolidWorks refuses it.
    /// </summary>
    public static bool To(IModelDoc2 doc, INote note, double widthMetres)
    {
        // A false result, a failed format read or a refused SetTextFormat all stop here before any
        // rebuild.
        if (!ComRead.Attempt("INote.SetTextFormat",
                () => WriteLineLength(note, widthMetres)).ValueOr(false))
        {
            return false;
        }

        // The rebuild and redraw are attempted but their outcome is ignored; once the format is
        // set the wrap counts as done.
        ComRead.Attempt("IModelDoc2.EditRebuild3", () => doc.EditRebuild3());
        ComRead.Attempt("IModelDoc2.GraphicsRedraw2", () =>
        {
            doc.GraphicsRedraw2();
            return true;
        });
        return true;
    }

    private static bool WriteLineLength(INote note, double width)
    {
        if (note.GetTextFormat() is not ITextFormat format)
        {
            return false;
        }

        format.LineLength = width;
        // The changed format object only takes effect once it is written back to the note.
        return note.SetTextFormat(OwnNoteFormat, format);
    }
}
