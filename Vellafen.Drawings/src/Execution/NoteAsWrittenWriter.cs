using System.Collections.Generic;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Puts a note's recorded as-written form on an inserted note — its paragraphs, font, wrap width and
/// justification — and says, one phrase each, where the note would not take or hold what it was given.
/// </summary>
internal static class NoteAsWrittenWriter
{
    /// <summary>
    /// Dresses the note. Paragraphs go first, then the font, wrap and justification; the paragraphs
    /// are checked last, against the note as finally dressed. A part the form does not record is left alone.
    /// </summary>
    public static IEnumerable<string> Dress(IModelDoc2 doc, INote note, IAnnotation annotation, NoteAsWritten asWritten)
    {
        var differences = new List<string>();
        bool paragraphs = asWritten.Paragraphs is { Count: > 0 };
        if (paragraphs)
        {
            NoteParagraphs.Write(annotation, asWritten.Paragraphs);
        }
        if (asWritten.TextFormat is { } format && DdmTextFormats.Apply(annotation, format) is { } font)
        {
            differences.Add(font);
        }
        if (asWritten.WrapWidthM is { } width && width > 0 && !NoteWrap.To(doc, note, width))
        {
            differences.Add($"its wrap width of {width * 1000:0.#} mm was refused, so it runs on one line");
        }
        if (NoteJustification.Write(note, asWritten.Justification) is { } justified)
        {
            differences.Add(justified);
        }
        if (paragraphs && NoteParagraphs.Differences(annotation, asWritten.Paragraphs) is { } unread)
        {
            differences.Add(unread);
        }
        return differences;
    }
}
