using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.Drawings.Agent;

/// <summary>
/// Whether an applied tool-program group changed the drawing document's model: a receipt that
/// reports a change, or a reread model that no longer matches the one observed before.
/// </summary>
public static class DrawingGroupChange
{
    /// <summary>
    /// Whether the group made a change: any run's receipt reports one, or the document model
    /// after the turn does not match the model before it.
    /// </summary>
    public static bool Made(IReadOnlyList<ProgramOpRun> runs, DrawingDocumentModel before, DrawingDocumentModel? after)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(before);
        // Receipts are checked first, and the model comparison runs only when no receipt reports a
        // change. A null reread means only the receipts decide the result.
        return runs.Any(run => run.Receipt?.ToEditResult().Changed == true)
            || (after is not null && !DocumentModelMatch.Between(before, after).Holds);
    }
}
