using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Contracts.Agent;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>The drawing agent's tools and whether each may run right now.</summary>
/// <param name="host">the mediated drawing</param>
/// <param name="mayWrite">whether the account's grant covers writing; a writing call without it
/// refuses before the host is reached.</param>
internal sealed class DrawingsToolDispatch
{
    private readonly IDrawingsTurnHost _host;
    private readonly bool _mayWrite;

    public DrawingsToolDispatch(IDrawingsTurnHost host, bool mayWrite)
    {
        _host = host;
        _mayWrite = mayWrite;
    }

    /// <summary>The answer a tool call earns, and the budget after it. A call that fails answers
    /// with a refusal, and a failed writing call still spends its round; a SolidWorks stop, a usage
    /// limit or the turn's own cancellation ends the whole turn instead.</summary>
    public async Task<DrawingsToolTurn> AnswerAsync(ModelToolCall call, DrawingsAgentBudget budget,
        CancellationToken ct)
    {
        // Any failure that only ends this call becomes a refusal the model can read, so one bad
        // tool call never aborts the turn.
        try
        {
            return await RoutedAsync(call, budget, ct).ConfigureAwait(false);
        }
        catch (Exception failure) when (EndsOnlyTheCall(failure, ct))
        {
            Logger.Error($"[DrawingsAgent] {call.Name} stopped: {failure}");
            return new DrawingsToolTurn.Answered(
                DrawingsAgentToolNames.Writing.Contains(call.Name, StringComparer.Ordinal) ? budget.AfterWrite() : budget,
                DrawingsToolAnswer.Refused("RC-TOOL-FAILED", PromptSanitizer.SanitizeRetrievedContext(
                    $"{call.Name} stopped on {failure.GetType().Name}: {failure.Message}", 8000)));
        }
    }

    /// <summary>
    /// A SolidWorks stop or a usage limit always propagates, and so does a cancellation of this
    /// turn's own token; a cancellation from some other token counts as an ordinary failure of the
    /// call.
    /// </summary>
    private static bool EndsOnlyTheCall(Exception failure, CancellationToken ct)
        => failure is not (SolidWorksStopException or UsageLimitException)
           && (failure is not OperationCanceledException || !ct.IsCancellationRequested);

    private async Task<DrawingsToolTurn> RoutedAsync(ModelToolCall call, DrawingsAgentBudget budget, CancellationToken ct)
        => call.Name switch
        {
            "cad_query" => new DrawingsToolTurn.Answered(budget,
                await QueryAsync(call.ArgumentsJson, ct).ConfigureAwait(false)),
            "cad_ops" => new DrawingsToolTurn.Answered(budget,
                await DescribeAsync(call.ArgumentsJson, ct).ConfigureAwait(false)),
            "cad_run" => await RunAsync(call.ArgumentsJson, budget, ct).ConfigureAwait(false),
            "cad_undo" when WriteRefusal(call.Name, budget) is { } refusal =>
                new DrawingsToolTurn.Answered(budget, refusal),
            "cad_undo" => await UndoAsync(call.ArgumentsJson, budget, ct).ConfigureAwait(false),
            _ => new DrawingsToolTurn.Answered(budget, DrawingsToolAnswer.Refused("RC-NO-TOOL",
                $"there is no tool named '{call.Name}'; the tools are "
                + ModelFacingList.Of(DrawingsAgentToolNames.All))),
        };

    /// <summary>Folds a reader's answer into a turn's answer and its budget.</summary>
    private static DrawingsToolTurn Read(DrawingsWriteAnswer answer, DrawingsAgentBudget budget) => answer switch
    {
        DrawingsWriteAnswer.Reached reached => new DrawingsToolTurn.Answered(budget, reached.Answer, reached.Changed),
        DrawingsWriteAnswer.Refused refused => new DrawingsToolTurn.Answered(budget, refused.Answer),
        DrawingsWriteAnswer.Asks asks => new DrawingsToolTurn.Asked(budget, asks.Choice),
        _ => throw new InvalidOperationException(answer.GetType().Name + " is not a write answer the loop knows"),
    };

    /// <summary>Why the named tool may not write right now, or <c>null</c> when the turn admits
    /// it. A read-only turn changes nothing; a spent round refuses a second change until the
    /// first has been read.</summary>
    private DrawingsToolAnswer? WriteRefusal(string tool, DrawingsAgentBudget budget)
    {
        // Tools outside the writing list are never refused here, so a read passes whatever the
        // grant or budget.
        if (!DrawingsAgentToolNames.Writing.Contains(tool, StringComparer.Ordinal))
            return null;
        // The grant is checked before the budget, so a read-only turn always hears it may only
        // read, even with its round spent.
        if (!_mayWrite)
            return DrawingsToolAnswer.Refused("RC-UNAUTHORIZED",
                $"this turn may only read the drawing, so {tool} changed nothing; answer from cad_query");
        if (!budget.AdmitsWrite)
            return DrawingsToolAnswer.Refused("RC-BUDGET-SPENT",
                $"a round makes one change and this round already sent one, so this {tool} changed nothing; read what the first did before sending the next");
        return null;
    }

    private async Task<DrawingsToolAnswer> QueryAsync(string json, CancellationToken ct)
    {
        var read = QueryRequestJson.Read(json);
        return read.Request is { } request
            ? await _host.QueryAsync(request, ct).ConfigureAwait(false)
            : BadInput(read.Fault);
    }

    /// <summary>Describes the named operations; it changes nothing and spends no budget.</summary>
    private async Task<DrawingsToolAnswer> DescribeAsync(string json, CancellationToken ct)
    {
        var read = DrawingsAgentToolInput.Ops(json);
        return read.Value is { } arguments
            ? await _host.DescribeAsync(arguments.Ops, ct).ConfigureAwait(false)
            : BadInput(read.Fault);
    }

    /// <summary>A read-only group's answer comes back like any query and changes no budget; a
    /// group with a write in it costs one of the groups the turn has, whatever came of it.</summary>
    private async Task<DrawingsToolTurn> RunAsync(string json, DrawingsAgentBudget budget, CancellationToken ct)
    {
        var read = DrawingsAgentToolInput.Run(json);
        var statements = read.Value;
        // A group that only reads runs even on a read-only grant or a spent round, and leaves the
        // budget as it was.
        if (statements is not null && _host.Offered.OnlyReads(statements))
            return Read(await _host.RunAsync(statements, ct).ConfigureAwait(false), budget);
        // Only a group with a write in it, or one whose input did not parse, reaches the grant and
        // budget checks; so unparsable input on a read-only turn is refused as unauthorized, not
        // as bad input.
        if (WriteRefusal("cad_run", budget) is { } refusal)
            return new DrawingsToolTurn.Answered(budget, refusal);
        // The group limit is checked after the round, so a spent round reports the round rather
        // than the limit.
        if (!budget.AdmitsGroup)
            return new DrawingsToolTurn.Answered(budget, DrawingsToolAnswer.Refused("RC-BUDGET-SPENT",
                $"this turn has run its {budget.GroupLimit} cad_run groups; answer with what they proved"));
        // Bad statements are refused without spending the round, unlike a host answer that
        // refuses.
        if (statements is null)
            return new DrawingsToolTurn.Answered(budget,
                DrawingsToolAnswer.Refused("RC-BAD-STATEMENT", read.Fault));
        // The round is spent whatever the host answers; the reached step also records the group
        // against the turn's limit.
        return Settled(await _host.RunAsync(statements, ct).ConfigureAwait(false),
            budget.AfterWrite(), (written) => written.AfterGroup(statements));
    }

    /// <summary>Takes back the named group. A turn that has taken back as many groups as it may is
    /// refused before the host is reached, and an undo costs the round like any other change, since
    /// a model must read the drawing back before choosing the next.</summary>
    private async Task<DrawingsToolTurn> UndoAsync(string json, DrawingsAgentBudget budget, CancellationToken ct)
    {
        // The undo limit is checked before the input is parsed, so a spent limit refuses even
        // malformed arguments.
        if (!budget.AdmitsUndo)
            return new DrawingsToolTurn.Answered(budget, DrawingsToolAnswer.Refused("RC-BUDGET-SPENT",
                $"this turn has taken back {budget.UndosRun} groups, as many as it may run; answer with what the drawing shows now"));
        var read = DrawingsAgentToolInput.Undo(json);
        // Malformed undo input leaves the budget as it was.
        if (read.Value is not { } request)
            return new DrawingsToolTurn.Answered(budget, BadInput(read.Fault));
        // Only a reached undo counts toward the undo limit; a refused or asking undo still spends
        // the round.
        return Settled(await _host.UndoAsync(request.Group, ct).ConfigureAwait(false),
            budget.AfterWrite(), (written) => written.AfterUndo());
    }

    /// <summary>Folds a write answer into its turn and its budget: every answer spends the round,
    /// and only a reached change also counts toward the turn's limit.</summary>
    private static DrawingsToolTurn Settled(DrawingsWriteAnswer answer, DrawingsAgentBudget written,
        Func<DrawingsAgentBudget, DrawingsAgentBudget> reached) => answer switch
    {
        DrawingsWriteAnswer.Reached change => new DrawingsToolTurn.Answered(reached(written), change.Answer, change.Changed),
        DrawingsWriteAnswer.Refused refused => new DrawingsToolTurn.Answered(written, refused.Answer),
        DrawingsWriteAnswer.Asks asks => new DrawingsToolTurn.Asked(written, asks.Choice),
        _ => throw new InvalidOperationException(answer.GetType().Name + " is not a write answer the loop knows"),
    };

    /// <summary>
    /// The fault text goes to the model as is, and may be null.
    /// </summary>
    private static DrawingsToolAnswer BadInput(string? fault) => DrawingsToolAnswer.Refused("RC-BAD-TOOL-INPUT", fault);
}
