namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reading and writing a note's wording — and ONLY its wording — through <c>PropertyLinkedText</c>.
/// </summary>
internal static class NoteWording
{
    private const string Member = "INote.PropertyLinkedText";

    public static string Of(SolidWorks.Interop.sldworks.INote note)
    {
        return Vellafen.Drawings.Contracts.ComRead.Attempt(Member, () => note.PropertyLinkedText).Value;
    }

    /// <summary>Writes the wording when it differs, and returns what the note says afterwards.</summary>
    public static string Put(SolidWorks.Interop.sldworks.INote note, string wording)
    {
        // Writing only on a difference avoids touching a note whose wording already matches, and
        // the re-read afterwards reports what SolidWorks actually kept, which may differ from what
        // was written.
        if (!string.Equals(Of(note), wording, StringComparison.Ordinal))
        {
            Vellafen.Drawings.Contracts.ComRead.Attempt(Member, () =>
            {
                note.PropertyLinkedText = wording;
                return true;
            });
        }

        return Of(note);
    }
}
