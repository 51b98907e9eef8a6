using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The title-block cells the sheet format fills by itself: notes whose links the host or the model
/// resolves (model-scoped links and the host's own <c>SW-</c> properties), as opposed to the drawing's
/// own properties that the writer supplies.
/// </summary>
internal static class TitleBlockFormatCells
{
    /// <summary>One such cell: the property its link names and the value it prints, if any.</summary>
    public sealed record Cell(string PropertyName, string Kind, string? Value)
    {
        /// <summary>Prints nothing a reader would see.</summary>
        public bool IsBlank => string.IsNullOrWhiteSpace(Value);
    }

    /// <summary>
    /// Every format-filled cell of the notes, once per property (a printing cell is preferred to a blank
    /// one of the same property), in the order the notes give them.
    /// </summary>
    public static IReadOnlyList<Cell> Discover(IReadOnlyList<SheetNoteReader.SheetNoteTexts> sheetNotes)
    {
        var cells = new List<Cell>();
        foreach (var note in sheetNotes ?? Array.Empty<SheetNoteReader.SheetNoteTexts>())
        {
            if (string.IsNullOrWhiteSpace(note.Raw)) continue;
            var linked = PropertyLinkParser.LinkedCells(
                Vellafen.Drawings.Reference.Ddm.DdmNotes.Unformatted(note.Raw), note.Resolved ?? "");
            foreach (var link in linked.Where(cell => !cell.IsDrawingScoped || PropertyLinkParser.IsHostResolved(cell.PropertyName)))
            {
                var cell = new Cell(link.PropertyName, link.Kind, link.Value);
                int seen = cells.FindIndex(other => string.Equals(other.PropertyName, cell.PropertyName, StringComparison.OrdinalIgnoreCase));
                if (seen < 0) cells.Add(cell);
                else if (cells[seen].IsBlank && !cell.IsBlank) cells[seen] = cell;
            }
        }
        return cells;
    }
}
