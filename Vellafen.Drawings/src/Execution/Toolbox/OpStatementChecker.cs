using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>What checking a group of statements gave: the ops they lower to, or why they were refused.</summary>
public sealed record OpStatementCheck(IReadOnlyList<ProgramOp> Ops, IReadOnlyList<OpRefusal> Refusals)
{
    /// <summary>Every statement passed, so the ops may run.</summary>
    public bool Passed => Refusals.Count == 0;
}

/// <summary>
/// Checks a group of <see cref="OpStatement"/>s against the op catalogue - each op known and
/// offered, each statement of the op's shape, each <c>$</c> target naming an earlier statement -
/// and lowers the group to the ops a program runs when all of them pass.
/// </summary>
public sealed class OpStatementChecker
{
    private readonly DrawingOpCatalog _catalog;

    public OpStatementChecker(DrawingOpCatalog catalog) =>
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));

    /// <summary>The id a statement is known by: its own, or its place in the group ("s1", "s2", ...).</summary>
    public static string IdOf(OpStatement statement, int index)
    {
        ArgumentNullException.ThrowIfNull(statement);
        return string.IsNullOrWhiteSpace(statement.Id) ? "s" + (index + 1) : statement.Id.Trim();
    }

    public OpStatementCheck Check(IReadOnlyList<OpStatement> statements, OpTurn turn)
    {
        ArgumentNullException.ThrowIfNull(statements);
        ArgumentNullException.ThrowIfNull(turn);

        List<OpRefusal> refusals = [];
        List<(OpStatement Statement, ToolSpec Spec, string Id)> accepted = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        for (int index = 0; index < statements.Count; index++)
        {
            OpStatement statement = statements[index];
            string id = IdOf(statement, index);
            ToolSpec? spec = _catalog.Resolve(statement.Op);
            if (spec is null || (turn.Offered.Count > 0 && !turn.Offered.Contains(statement.Op)))
            {
                refusals.Add(new OpRefusal(id, statement.Op, "RC-NO-OP",
                    $"'{statement.Op}' is not an op this turn offers", "an op the op index lists"));
                continue;
            }

            string signature = OpSignature.Render(spec);
            if (!seen.Add(id))
            {
                refusals.Add(new OpRefusal(id, spec.Op!.Id, "RC-BAD-STATEMENT", $"the id '{id}' names two statements of the group", signature));
                continue;
            }

            if (statement.TargetReference() is { } reference && !seen.Contains(reference))
            {
                refusals.Add(new OpRefusal(id, spec.Op!.Id, "RC-BAD-STATEMENT",
                    $"the target ${reference} names no earlier statement of the group", signature));
                continue;
            }

            if (OpStatementShape.Fault(statement, spec, turn) is { } fault)
            {
                refusals.Add(new OpRefusal(id, spec.Op!.Id, fault.Code, fault.Message, signature));
                continue;
            }

            accepted.Add((statement, spec, id));
        }

        if (refusals.Count > 0)
            return new OpStatementCheck([], refusals);

        // A step is referenced when a later statement targets it, which is when it promises what it creates.
        HashSet<string> referenced = statements.Select(static statement => statement.TargetReference())
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        return new OpStatementCheck(
            [.. accepted.Select(entry => OpStatementLowering.Lower(entry.Statement, entry.Spec, entry.Id, turn, referenced.Contains(entry.Id)))],
            []);
    }
}
