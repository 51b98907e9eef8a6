using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What the route was computed against.
/// </summary>
/// <remarks>
/// A value, not a tuple — the document and its modification epoch must stay one fact.
/// </remarks>
internal readonly record struct PlannedDocument(Guid? DocumentId, long Revision)
{
    /// <summary>
    /// A null active document gives a null id together with the epoch looked up for a null path.
    /// </summary>
    public static PlannedDocument Of(DocHandle? active) =>
        new(active?.Id, DocumentModificationEpochs.For(active?.FilePath));
}

/// <summary>
/// The lookups behind one plan.
/// </summary>
internal sealed record PlannerPreflight(Task<string?>? CompanyRules, Task<string?>? DocumentContext)
{
    /// <summary>
    /// Yields the lookups still to await; a null DocumentContext is skipped.
    /// </summary>
    internal IEnumerable<Task> Pending()
    {
        // CompanyRules is skipped when null, just as DocumentContext is.
        if (CompanyRules != null) yield return CompanyRules;
        if (DocumentContext != null) yield return DocumentContext;
    }
}
