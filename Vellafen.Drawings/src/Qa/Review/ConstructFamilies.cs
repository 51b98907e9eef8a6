using System;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// Review-family narration of QA's own findings.
/// </summary>
public static class ConstructFamilies
{
    /// <summary>
    /// The name of the <see cref="ReviewFoundKinds.MaterialCellEmpty"/> kind.
    /// </summary>
    public static readonly string MaterialCellEmpty = ReviewFoundKinds.MaterialCellEmpty.Name;

    /// <summary>
    /// The relation given to a line or leader text overlap whose entities include a bend note.
    /// </summary>
    public const string CrossesBendNote = "crossesBendNote";

    /// <summary>
    /// Sorts a finding: a line-text or leader-text overlap that involves a bend-callout note of the
    /// DDM (<see cref="SheetMetalBendNotes.IsBendNote"/>) becomes <see cref="CrossesBendNote"/>;
    /// every other finding keeps its own code.
    /// </summary>
    public static string Of(GateFinding finding, DrawingDocumentModel ddm)
    {
        // Both arguments are required; a null finding or model throws before any code is compared.
        ArgumentNullException.ThrowIfNull(finding);
        ArgumentNullException.ThrowIfNull(ddm);
        // Only the two overlap codes are checked against the notes; every other code is returned
        // as is. A null entity list is treated as empty, so such an overlap keeps its own code. A
        // match needs an entity equal to a note id with ordinal comparison whose text is a bend
        // note.
        return !System.Array.Exists(LineCrossings, (code) => string.Equals(finding.Code, code, StringComparison.Ordinal))
            ? finding.Code
            : (finding.Entities ?? System.Array.Empty<string>()).Any((entity) => ddm.Notes.Any((note) => string.Equals(note.Id, entity, StringComparison.Ordinal)
                && SheetMetalBendNotes.IsBendNote(note.Text)))
                ? CrossesBendNote
                : finding.Code;
    }

    /// <summary>
    /// The overlap codes whose findings <see cref="Of"/> checks against the bend notes.
    /// </summary>
    private static readonly string[] LineCrossings =
        [
            "overlap.line_text",
            "overlap.leader_text",
        ];
}
