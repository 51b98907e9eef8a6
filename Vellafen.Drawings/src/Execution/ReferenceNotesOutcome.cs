using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Model;
namespace Vellafen.Drawings.Execution;

/// <summary>
/// What came of the reference's own notes: which were carried, which were not written, and which were left out.
/// </summary>
public sealed record ReferenceNotesOutcome(string Reference,
    IReadOnlyList<string> Carried, IReadOnlyList<string> NotWritten, IReadOnlyList<ReferenceNoteLeftOut> LeftOut)
{
    /// <summary>One line of the report, naming the reference the notes came from.</summary>
    public string Entry => $"annotations: notes → {Carried.Count} carried from {Reference}"
        + (NotWritten.Count == 0 ? "" : $", {NotWritten.Count} not written")
        + (LeftOut.Count == 0 ? "" : $", {LeftOut.Count} left out");

    /// <summary>
    /// Sorts the planned notes by whether their text is printed on the sheet.
    /// </summary>
    public static ReferenceNotesOutcome Of(ReferenceNotesPlan plan, IEnumerable<string> printedOnTheSheet)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(printedOnTheSheet);
        // Printed texts that canonicalise to empty are dropped so they cannot vouch for a note.
        var printed = printedOnTheSheet.Select(DdmNotes.Canonical).Where(text => text.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        // A planned note counts as carried when its canonical text matches any printed text; the
        // rest are not written.
        var verdicts = plan.Carried.ToLookup(note => printed.Contains(DdmNotes.Canonical(note.Text)), note => note.Text);
        // Notes the plan said it left out pass through unchanged.
        return new(plan.Reference, verdicts[true].ToList(), verdicts[false].ToList(), plan.Said);
    }
}
