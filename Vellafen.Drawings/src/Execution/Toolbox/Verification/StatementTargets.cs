using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox.Query;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// Which element of the read-back models an op statement's target names. A target made by an
/// earlier statement is found through that statement's receipt; any other handle is matched
/// against the drawing by the same rules the tools use to find it when they run.
/// </summary>
public static class StatementTargets
{
    public static DdmElementKey? Key(
        DrawingDocumentModel before, DrawingDocumentModel after, OpContract op,
        OpStatement statement, Func<string, ToolReceipt?> receiptOf)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(op);
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(receiptOf);
        // An op with no target kind, or a blank handle, keys nothing.
        if (op.Target is not { } target || string.IsNullOrWhiteSpace(statement.Target))
        {
            return null;
        }
        // A target that refers to what an earlier statement made is only keyed for a view,
        // through that statement's receipt, on the drawing after the Program ran.
        if (statement.TargetReference() is { } made)
        {
            // Only views can be keyed through an earlier statement's receipt. Other kinds, or a
            // missing receipt, give no key.
            return target.Kind is OpTargetKind.View && receiptOf(made) is { } receipt
                ? MadeView(after, receipt)
                : null;
        }
        // Handles are matched against the drawing as it was before, as the tools saw it when they
        // ran.
        var handle = statement.Target.Trim();
        return target.Kind switch
        {
            OpTargetKind.View =>
                Only(before.Views.Where(view => DrawingViewNames.Answers(view.Name, handle))
                    .Select(DdmElementKey.Of)),
            OpTargetKind.Dimension => Dimension(before, handle),
            OpTargetKind.Note => Note(before, handle),
            OpTargetKind.Table => Table(before, handle),
            OpTargetKind.Sheet =>
                Only(before.Sheets.Where(sheet => string.Equals(
                    sheet.Id, handle, StringComparison.OrdinalIgnoreCase)).Select(DdmElementKey.Of)),
            _ => throw new ArgumentOutOfRangeException(nameof(op), target.Kind,
                "an op target the read-back cannot key")
        };
    }

    /// <summary>
    /// The view a statement built, by the names its tool returned, on the drawing after the
    /// Program ran. Nothing is keyed unless exactly one view answers.
    /// </summary>
    private static DdmElementKey? MadeView(DrawingDocumentModel after, ToolReceipt made) => Only(
        made.Created.Select(ToolHandles.ViewName).OfType<string>()
            .SelectMany(name => after.Views.Where(view =>
                DrawingViewNames.Answers(view.Name, name))).Select(DdmElementKey.Of));

    private static DdmElementKey? Dimension(DrawingDocumentModel before, string handle)
    {
        var candidates = DdmDimensions.Editable(before).ToList();
        var resolution = DimensionTargetResolver.Resolve(
            QueryHandles.DimensionCandidates(candidates), handle, modelFullName: "", ownerView: "");
        // The resolver's index points into the same editable list it was given, so the candidates
        // are built into a list once.
        return resolution.Success ? DdmElementKey.Of(candidates[resolution.Index]) : null;
    }

    private static DdmElementKey? Note(DrawingDocumentModel before, string handle)
    {
        var result = NoteMatchResolver.Resolve(
            QueryHandles.NoteCandidates(before.Notes), handle, noteTextPrefix: null, destination: null);
        if (!result.Matched)
        {
            return null;
        }
        var note = before.Notes[result.Index];
        // A note that backs a title-block cell on its sheet is keyed as that cell and not as a
        // plain note.
        return before.TitleBlock.Cells.Any(cell =>
            cell.Sheet == note.Sheet && cell.NoteId == note.Id)
            ? DdmElementKey.Cell(note.Sheet, note.Id)
            : DdmElementKey.Of(note);
    }

    private static DdmElementKey? Table(DrawingDocumentModel before, string handle)
    {
        // Tables are only addressed on the active sheet of the earlier drawing. A handle that
        // names a table on another sheet keys nothing.
        var tables = before.Tables.Where(table =>
            table.Sheet == QueryScope.ActiveSheetOf(before)).ToList();
        var index = DrawingTableKinds.Addressed(
            tables.Select(table => TableAnnotationKind.OfRecorded(table.Type)).ToList(), handle);
        return index is { } at ? DdmElementKey.Of(tables[at]) : null;
    }

    /// <summary>
    /// The handle names exactly one read-back element.
    /// </summary>
    private static DdmElementKey? Only(IEnumerable<DdmElementKey> keys) =>
        keys.Take(2).ToList() is [{ } key] ? key : null;
}
