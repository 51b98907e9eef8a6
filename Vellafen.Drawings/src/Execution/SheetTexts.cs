using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>Every note a drawing prints, on every sheet, with where it prints.</summary>
internal static class SheetTexts
{
    /// <summary>
    /// The resolved text of every note on each sheet — the sheet's own notes (its format and title
    /// block among them) and each view's — in sheet order; a note whose text cannot be read is left
    /// out. Empty for a document that is not a drawing.
    /// </summary>
    public static IEnumerable<SheetText> Of(IModelDoc2 doc)
    {
        if (doc is not IDrawingDoc drawing) return Enumerable.Empty<SheetText>();
        var texts = new List<SheetText>();
        foreach (var sheet in DrawingViewWalk.Sheets(drawing))
        {
            string sheetName = DrawingViewNames.OrPlaceholder(sheet.Sheet);
            foreach (var view in sheet.Views.Prepend(sheet.Sheet))
            {
                string where = ReferenceEquals(view, sheet.Sheet)
                    ? $"sheet '{sheetName}'"
                    : $"view '{DrawingViewNames.OrPlaceholder(view)}' on sheet '{sheetName}'";
                var notes = ComRead.Attempt("IView.GetNotes", () => view.GetNotes() as object[]).Value ?? [];
                foreach (var note in notes.OfType<INote>())
                {
                    if (ComRead.Attempt("INote.GetText", () => note.GetText()).Value is { Length: > 0 } text)
                    {
                        texts.Add(new SheetText(where, text));
                    }
                }
            }
        }
        return texts;
    }
}
