using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Which documents around the root a property propagation writes: the root with the documents it
/// references, the root with the documents found referencing it, both, or only the documents the
/// caller lists.
/// </summary>
internal enum PropagationScope
{
    Document,
    ReferencedBy,
    Both,
    Listed,
}

/// <summary>
/// Plans a property propagation over a document graph: the targets a scope reaches, the documents
/// left out with their reason, and the refusals that are decided before anything is written.
/// </summary>
internal static class DocumentPropagation
{
    private static readonly (PropagationScope Scope, string Token)[] Tokens =
    [
        (PropagationScope.Document, "document"),
        (PropagationScope.ReferencedBy, "referenced_by"),
        (PropagationScope.Both, "both"),
        (PropagationScope.Listed, "listed"),
    ];

    /// <summary>The scope tokens the tool accepts, in the order they are listed.</summary>
    internal static readonly string[] ScopeTokens = Tokens.Select(t => t.Token).ToArray();

    /// <summary>A blank scope is <see cref="PropagationScope.Both"/>; an unknown token is null.</summary>
    internal static PropagationScope? ParseScope(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return PropagationScope.Both;
        var t = token!.Trim().Replace('-', '_').Replace(' ', '_');
        foreach (var (scope, name) in Tokens)
            if (string.Equals(name, t, StringComparison.OrdinalIgnoreCase)) return scope;
        return null;
    }

    internal static string ScopeName(PropagationScope? scope) =>
        scope is { } s ? Tokens.First(t => t.Scope == s).Token : "unknown";

    /// <summary>
    /// The targets of the scope, the root first and each document once. Missing and read-only
    /// documents, and closed ones unless <paramref name="includeClosed"/>, are skipped with a reason.
    /// A save refusal for any target refuses the whole plan, so no batch is left half-written.
    /// </summary>
    internal static PropagationPlan Plan(
        DocumentGraphSnapshot snapshot,
        PropagationScope? scope,
        IReadOnlyList<string>? named,
        IReadOnlyDictionary<string, string> properties,
        bool includeClosed,
        Func<DocumentNode, string?>? refusalToSave)
    {
        if (scope is not { } s)
            return PropagationPlan.Refuse("scope is not one of: " + string.Join(", ", ScopeTokens) + ". Nothing was written.");
        if (properties.Count == 0)
            return PropagationPlan.Refuse("No property to write: pass properties, or property with value. Nothing was written.");

        var root = new DocumentNode(snapshot.RootPath, snapshot.RootTitle, ProbeDocumentGraph.DocumentTypeName(snapshot.RootPath),
            snapshot.RootReadOnly, Missing: false, Open: true);
        var known = new List<DocumentNode> { root };
        known.AddRange(snapshot.References);
        known.AddRange(snapshot.ReferencedBy);

        var candidates = new List<DocumentNode>();
        var skipped = new List<SkippedDocument>();
        switch (s)
        {
            case PropagationScope.Document:
                candidates.Add(root);
                candidates.AddRange(snapshot.References);
                break;
            case PropagationScope.ReferencedBy:
                candidates.Add(root);
                candidates.AddRange(snapshot.ReferencedBy);
                break;
            case PropagationScope.Both:
                candidates.AddRange(known);
                break;
            case PropagationScope.Listed:
                if (named is null || named.Count == 0)
                    return PropagationPlan.Refuse("scope 'listed' needs documents: the paths to write. Nothing was written.");
                foreach (var name in named)
                {
                    var node = known.FirstOrDefault(n => SameDocument(n.Path, name));
                    if (node is null)
                        skipped.Add(new SkippedDocument(name, "is not the root and was not found among the documents it references or that reference it."));
                    else
                        candidates.Add(node);
                }
                break;
        }

        var targets = new List<DocumentNode>();
        foreach (var node in candidates)
        {
            if (targets.Any(t => SameDocument(t.Path, node.Path))) continue;
            if (node.Missing) { skipped.Add(new SkippedDocument(node.Path, "the file is missing, so there is nothing to write to.")); continue; }
            if (node.ReadOnly) { skipped.Add(new SkippedDocument(node.Path, "the document is read-only.")); continue; }
            if (!node.Open && !includeClosed)
            {
                skipped.Add(new SkippedDocument(node.Path, "the document is not open; pass includeClosedDocuments to open, write and close it."));
                continue;
            }
            if (refusalToSave?.Invoke(node) is { } refusal)
                return PropagationPlan.Refuse(node.Path + ": " + refusal);
            targets.Add(node);
        }
        return new PropagationPlan(targets, skipped, null!);
    }

    /// <summary>
    /// The documents whose relation to the root is unknown under the scope: a document that could not be
    /// read may reference the root, which matters only when the scope reaches referencing documents.
    /// </summary>
    internal static IReadOnlyList<UnreadableDocument> UnknownDocuments(DocumentGraphSnapshot snapshot, PropagationScope? scope) =>
        scope is PropagationScope.ReferencedBy or PropagationScope.Both
            ? snapshot.Unreadable
            : Array.Empty<UnreadableDocument>();

    private static bool SameDocument(string path, string name)
    {
        if (string.Equals(path, name, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            return Path.IsPathRooted(name)
                ? string.Equals(Path.GetFullPath(path), Path.GetFullPath(name), StringComparison.OrdinalIgnoreCase)
                : string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)
                  || string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
