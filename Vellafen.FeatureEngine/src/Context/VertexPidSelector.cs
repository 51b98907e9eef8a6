using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Resolves a vertex pid against the open model and selects it, so an origin can be
/// expressed against the agent's own identifiers rather than against positions the caller
/// had to estimate. Shared between operations the same way the edge and reference-plane
/// selectors are shared, rather than re-derived where one is needed.
/// </summary>
public static class VertexPidSelector
{
    /// <summary>
    /// Selects the vertex a pid identifies. False when nothing there resolves to one, which
    /// the callers treat as the pid not being made in this model rather than as a wrong
    /// result.
    /// </summary>
    public static bool TrySelectVertex(IModelDoc2 doc, string pidBase64, bool append = false, int mark = 0)
    {
        try
        {
            // Cleared before resolving, so a failed lookup still leaves nothing selected when not
            // appending.
            if (!append)
                doc.ClearSelection2(true);
            // A failed or malformed resolve, or an entity that is not a vertex, all return false
            // the same way.
            if (!TryResolveVertex(doc, pidBase64, out var vertex) || vertex is null)
                return false;

            // Written into the SelectData rather than given to Select4 as its own separate
            // mark argument, because the vertex is selected through IEntity.Select4 and that
            // method reads the mark from the SelectData. The mark is what routes the selection
            // to the right input of the operation using it.
            if (mark != 0)
            {
                // Any failure building or applying the marked SelectData drops to the unmarked
                // selection, so the vertex can still be selected without its mark.
                try
                {
                    var selectData = (doc.SelectionManager as ISelectionMgr)?.CreateSelectData();
                    if (selectData is not null)
                    {
                        selectData.Mark = mark;
                        // Objects that do not cast to IEntity go through a late-bound Select4 call
                        // instead.
                        return vertex is IEntity marked
                            ? marked.Select4(append, selectData)
                            : LateBoundSelection.TrySelect4LateBound(vertex, append, selectData);
                    }
                }
                catch { /* fell through to the unmarked selection below */ }
            }

            return vertex is IEntity entity
                ? entity.Select4(append, null)
                : LateBoundSelection.TrySelect4LateBound(vertex, append, null);
        }
        catch
        {
            // Any exception from the model counts as not selectable, matching the contract that
            // false means the pid is not in this model.
            return false;
        }
    }

    /// <summary>Resolves a vertex pid to its live vertex, without selecting it.</summary>
    public static bool TryResolveVertex(IModelDoc2 doc, string pidBase64, out IVertex? vertex)
        => TryResolveVertex(doc, pidBase64, out vertex, out _);

    /// <inheritdoc cref="TryResolveVertex(IModelDoc2, string, out IVertex?)"/>
    public static bool TryResolveVertex(
        IModelDoc2 doc, string pidBase64, out IVertex? vertex, out string? malformedReason)
    {
        // The malformed reason comes from the resolver even when the result is null, so callers
        // can tell a bad pid string from one that resolves to no vertex.
        vertex = PersistentReferenceResolver.TryResolve(doc, pidBase64, out var entity, out malformedReason)
            ? entity as IVertex
            : null;
        return vertex is not null;
    }
}
