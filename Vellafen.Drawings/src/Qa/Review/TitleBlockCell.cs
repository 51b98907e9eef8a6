// TitleBlockCell - one cell of the title block, as the sheet prints it.
namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// A title block cell: its field, what it prints, the property it is linked to and the note that holds it.
/// </summary>
public sealed record TitleBlockCell(string Field, string Printed, string LinkedProperty, string NoteId)
{
    /// <summary>
    /// An empty print counts as no value, even when the cell is linked to a property.
    /// </summary>
    public bool PrintsAValue => Printed.Length > 0;
}
