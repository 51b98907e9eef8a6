using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// Judges a COMMITTED statement group against its own delta. Each declared drawing change is found
/// where the model now holds it (proven), found not to (not observed), or named by a claim the ledger
/// cannot read back (unobservable). Creation claims are settled across the group as a whole.
/// Change not one claim can place is collateral, and is named, never passed off as consequence.
/// </summary>
public static class GroupReadBack
{
    /// <summary>
    /// Judges <paramref name="statements"/> committing from <paramref name="before"/> to
    /// <paramref name="after"/>, statement by statement against <paramref name="catalog"/>.
    /// </summary>
    public static GroupReadBackVerdict Judge(
        DrawingDocumentModel before,
        DrawingDocumentModel after,
        IReadOnlyList<ExecutedStatement> statements,
        DrawingOpCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(statements);
        ArgumentNullException.ThrowIfNull(catalog);

        var reads = new GroupReads(before, after);
        // Any statement with an unknown op or a sheet neither read holds throws here, before any
        // statement is judged.
        var scopes = statements.Select(statement => ScopeOf(reads, statement, catalog)).ToList();

        // Creation claims are settled across the whole group first, keyed by statement index, so
        // the scopes list must keep the statements' order.
        var created = CreatedElements.Judge(reads, scopes);
        // A statement with a creation verdict takes it in place of its requirement judgement;
        // every other statement is judged alone.
        var judged = scopes
            .Select((scope, index) => created.TryGetValue(index, out var creation) ? creation : RequirementJudge.Judge(reads, scope))
            .ToList();

        var readBacks = scopes
            .Select((scope, index) => new StatementReadBack(scope.Statement.Id, scope.Statement.Op, judged[index].Outcome, judged[index].Evidence)
            {
                Dependents = reads.Changes.Count(change => !judged[index].Claims(change) && Cascades(scope, change)),
            })
            .ToList();

        // A change is collateral only if no statement claims it or cascades to it; with no
        // statements, every change is collateral.
        var collateral = reads.Changes
            .Where(change => !scopes.Where((_, index) => judged[index].Claims(change) || Cascades(_, change)).Any())
            .ToList();

        return GroupReadBackVerdict.Of(readBacks, collateral, reads);
    }

    /// <summary>
    /// Whether the read before or the read after holds <paramref name="sheet"/>.
    /// </summary>
    public static bool Holds(DrawingDocumentModel before, DrawingDocumentModel after, StatementSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(sheet);

        return new GroupReads(before, after).Holds(sheet.Id);
    }

    private static StatementScope ScopeOf(GroupReads reads, ExecutedStatement statement, DrawingOpCatalog catalog)
    {
        var delta = catalog.Resolve(statement.Op)?.Op.Delta
            ?? throw new ArgumentException($"statement {statement.Id} ran '{statement.Op}', which is not a catalog op, so it declares no delta", nameof(statement));
        // Either read is enough, so a sheet the group added or removed still passes.
        if (!reads.Holds(statement.Sheet.Id))
        {
            throw new ArgumentException($"statement {statement.Id} ran on sheet '{statement.Sheet.Id}', which neither read holds", nameof(statement));
        }

        return new StatementScope(reads, statement, delta);
    }

    private static bool Cascades(StatementScope scope, DdmChange change) =>
        scope.Delta.Explains.Any(cascade => scope.Explains(cascade, change));
}
