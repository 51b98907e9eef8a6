using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Selects a single edge by its Persistent ID (the same base64 PID the inspection exposes per edge).
///
/// <para>
/// <b>The PID — not a remembered wrapper — is the identity.</b> Every entry point resolves the PID
/// fresh through <c>PersistentReferenceResolver</c>.
/// </para>
/// </summary>
public static class EdgePidSelector
{
    /// <summary>
    /// Selects the edge named by a Persistent ID, clearing the current selection first unless
    /// <paramref name="append"/> is set. Returns false when the PID does not resolve to an edge or
    /// the selection fails.
    /// </summary>
    public static bool TrySelectEdge(IModelDoc2 doc, string pidBase64, bool append = false, int mark = 0)
    {
        try
        {
            // Cleared before resolving, so a PID that fails to resolve still leaves an empty
            // selection when not appending.
            if (!append)
                doc.ClearSelection2(true);

            // A PID that resolves to a face or vertex is rejected here as not an edge.
            if (!TryResolveEdge(doc, pidBase64, out var edge) || edge is null)
                return false;

            return EntityMarkSelector.TrySelect(doc, edge, append, mark);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a Persistent ID to its edge, or returns false when it does not name one.
    /// </summary>
    public static bool TryResolveEdge(IModelDoc2 doc, string pidBase64, out IEdge? edge)
        => TryResolveEdge(doc, pidBase64, out edge, out _);

    /// <summary>
    /// Resolves a Persistent ID to its edge, or returns false when it does not name one; also
    /// passes on the resolver's reason when the PID is malformed.
    /// </summary>
    public static bool TryResolveEdge(IModelDoc2 doc, string pidBase64, out IEdge? edge, out string? malformedReason)
    {
        var resolved = PersistentReferenceResolver.TryResolve(doc, pidBase64, out object? raw, out malformedReason);
        // A resolved non-edge entity yields null edge and false, with malformedReason left as the
        // resolver set it.
        edge = resolved ? raw as IEdge : null;
        return edge is not null;
    }
}
