using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// A piece of free text a reference sheet carried, with where it stood and how it was written.
/// </summary>
/// <param name="Lines">
/// The note's text, one entry per line — what the replica prints.
/// </param>
/// <param name="Position">
/// Where the note stood, as fractions of the sheet's width and height.
/// </param>
/// <param name="AsWritten">
/// How the note was written — its text format, its paragraphs and justification, and its wrap
/// width where the note was soft-wrapped.
/// </param>
/// <param name="Color">
/// The note's colour as the reference read it, when it carries one.
/// </param>
public sealed record ReferenceSheetNote(
    IReadOnlyList<string> Lines,
    double[] Position,
    NoteAsWritten AsWritten,
    int? Color)
{
    /// <summary>
    /// Where one line of <see cref="Text"/> ends and the next begins.
    /// </summary>
    public const string LineBreak = "\r\n";

    /// <summary>
    /// The note's text as one string — its <see cref="Lines"/> joined by <see cref="LineBreak"/>.
    /// </summary>
    public string Text => string.Join(LineBreak, Lines);

    /// <summary>
    /// Whether <see cref="Lines"/> holds one entry per paragraph the note was written as.
    /// </summary>
    public bool ListsItsLines => AsWritten.Paragraphs.Count == Lines.Count;
}
