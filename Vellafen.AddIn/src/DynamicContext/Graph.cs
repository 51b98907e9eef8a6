using System;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>A resolved document.</summary>
internal sealed record DocumentNode(
    string Path,
    string Title,
    string DocumentType,
    bool ReadOnly,
    bool Missing,
    bool Open);

/// <summary>A document that could not be read, and why.</summary>
internal sealed record UnreadableDocument(string Path, string Because);

/// <summary>
/// What one search around a root document found, in both directions, and what it could not read.
/// </summary>
internal sealed record DocumentGraphSnapshot(
    string RootPath,
    string RootTitle,
    bool RootReadOnly,
    IReadOnlyList<DocumentNode> References,
    IReadOnlyList<DocumentNode> ReferencedBy,
    IReadOnlyList<string> SearchedScopes,
    int DocumentsSearched,
    IReadOnlyList<UnreadableDocument> Unreadable,
    string RootDependenciesUnreadBecause)
{
    /// <summary>False when the root's dependencies could not be read.</summary>
    internal bool RootDependenciesReadable => RootDependenciesUnreadBecause == null;
}

/// <summary>
/// Path names a document left out of a plan; Reason says why it was left out.
/// </summary>
internal sealed record SkippedDocument(string Path, string Reason);

/// <summary>
/// The documents a change reaches. A refusal leaves <see cref="Targets"/> empty
/// and says why.
/// </summary>
internal sealed record PropagationPlan(IReadOnlyList<DocumentNode> Targets, IReadOnlyList<SkippedDocument> Skipped, string Refusal)
{
    /// <summary>
    /// A null Refusal means the plan was made; any non-null string, even an empty one, counts as
    /// refused.
    /// </summary>
    internal bool Refused => Refusal != null;

    /// <summary>
    /// Both lists come back empty, so callers that only walk Targets do nothing.
    /// </summary>
    internal static PropagationPlan Refuse(string reason)
    {
        return new PropagationPlan(System.Array.Empty<DocumentNode>(), System.Array.Empty<SkippedDocument>(), reason);
    }
}
