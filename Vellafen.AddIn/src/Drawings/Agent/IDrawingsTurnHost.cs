using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox.Query;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>The drawing a drafting turn works on, as the turn's tools reach it: what it offers, its reads, and its
/// changes and their undoing.</summary>
internal interface IDrawingsTurnHost
{
    /// <summary>The operations this turn is offered.</summary>
    DrawingsAgentOffer Offered { get; }

    /// <summary>Answers a question about the drawing; changes nothing.</summary>
    Task<DrawingsToolAnswer> QueryAsync(QueryRequest query, CancellationToken ct);

    /// <summary>Describes the named operations; changes nothing.</summary>
    Task<DrawingsToolAnswer> DescribeAsync(IReadOnlyList<string> ops, CancellationToken ct);

    /// <summary>Runs one group of statements on the drawing.</summary>
    Task<DrawingsWriteAnswer> RunAsync(IReadOnlyList<OpStatement> statements, CancellationToken ct);

    /// <summary>Takes back the named group.</summary>
    Task<DrawingsWriteAnswer> UndoAsync(string group, CancellationToken ct);
}

/// <summary>Where a drafting turn reads the company standard from.</summary>
internal interface IDrawingsStandardSource
{
    /// <summary>The active standard's rules; null when no company standard is active.</summary>
    Task<StandardRuleSet?> RulesAsync(CancellationToken ct);
}
