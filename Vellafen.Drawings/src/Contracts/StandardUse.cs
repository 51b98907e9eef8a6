using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What the standards register meant for one drawing. Carried back in the result and
/// written onto the drawing's record; never applied to the drawing itself. The chat
/// renders it; it does not decide it.
/// </summary>
/// <param name="Because">Why this reference won among the candidates, when more than
/// one stood for the part. Null when only one did.</param>
/// <param name="MirrorSource">A family member this drawing's reference was taken from,
/// so a family part comes out looking the same as the one drawn already. Null when the
/// reference was chosen some other way.</param>
/// <param name="ChatScoped">True when this drawing's choices were made for this chat
/// alone, and did not change what the machine shows a part of this name next.</param>
public sealed record StandardUse(
    string StandardName,
    string PartType,
    string ReferenceName,
    ReferenceChoiceReason? Because,
    string? MirrorSource,
    bool ChatScoped,
    // Which model the drawn piece came from, and whether that is the part this model
    // is. When the reference was resolved from another model, the paragraph says so
    // under the name instead of stating the referenced model as what the drawing
    // depicts: the name on a view and the relationship the sentence states are two
    // different things, and conflating them is what let the assembly's explanation say
    // the machine was made when its own view said the sheet was.
    string? ReferenceModel,
    string? TargetModel)
{
    /// <summary>
    /// Ignored by the serialiser, so the JSON carries only the two model names and readers work
    /// this out again from them.
    /// </summary>
    [JsonIgnore]
    public bool DrawsAnotherModel => DrawnModels.Another(ReferenceModel, TargetModel);

    // Why a plain assembly sheet the register wanted was not drawn: which sheet it was,
    // and what was drawn instead. Null when there was nothing to say. A sheet declined
    // silently contradicts an explanation that says it was drawn, because the sheets
    // table is the list of what was drawn and this field is not in it; so the refusal
    // is said here, where the person reads about the sheet, rather than inferred from
    // its absence.
    public string? PlainAssemblySheetNotDrawn { get; init; }

    // Whether the assembly sheet the register asked for carried a parts list and this 2D
    // document's gateway refused it. The register never granted a second table (it
    // dedupes by what the sheet depicts and withholds parts lists at the gateway), so a
    // sheet given up this way is a standard asking for something the document will not
    // hold, and the result has to say so instead of leaving the person to notice how no
    // table was listed for that one sheet.
    public bool PartsListLeftOut { get; init; }

    // Which register sheet roles the drawing followed, IN PLAN ORDER (index 0 = the
    // first plan view = the register's first role), so the explanation can name each
    // one on its own line: "the first view and the part list ... the second view and
    // the detail". Empty when the drawing followed no register view. The machine: the
    // writer rewrites its explanation on every drawn event, so a learned convention
    // that finishes drawing stops being attributed to a register the drawing no longer
    // came from.
    public IReadOnlyList<LearnedSheetRole> SheetsFollowed { get; init; } = Array.Empty<LearnedSheetRole>();
}
