using System;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The outcome of planning a local batch.
/// </summary>
internal sealed record LocalBatchPlan(
    string Operation,
        IReadOnlyList<string> Documents,
        IReadOnlyList<string> Diagnostics,
    /// <summary>How many files matched before the planner's own cap took the first N.</summary>
        int Discovered,
        bool Truncated,

    /// <summary>Non-null when planning itself refused before any file could be acted on.</summary>
    string? Refusal = null)
{
    /// <summary>
    /// A refused plan carries no documents and zero counts. Callers should check Refused before
    /// reading Documents.
    /// </summary>
    internal bool Refused
        => Refusal is not null;

    /// <summary>
    /// Only the reason is kept. Operation is empty, so a refused plan does not record which
    /// operation was asked for.
    /// </summary>
    internal static LocalBatchPlan Refuse(string reason) =>
        new(Operation: "", Documents: Array.Empty<string>(), Diagnostics: Array.Empty<string>(),
            Discovered: 0, Truncated: false, Refusal: reason);
}
