using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Declares what the propagation search covered: the documents searched,
/// whether the search was complete, and which documents or references
/// could not be read.
/// </summary>
internal sealed record PropagationCoverage(
    IReadOnlyList<string> Searched,
    bool Complete,
    string? Unsearched,
    bool ReferencesReadable,
    string? ReferencesUnreadBecause,
    int DocumentsUnreadable,
    IReadOnlyList<UnreadableRow>? Unreadable
);
