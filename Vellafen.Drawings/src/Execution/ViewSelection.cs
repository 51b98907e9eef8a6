namespace Vellafen.Drawings.Execution;

using SolidWorks.Interop.sldworks;

using Vellafen.Drawings.Contracts;

// Selects a model entity or sketch segment through Select4, with the given mark and, when there is one, the view it is selected in.
internal static class ViewSelection
{
    public const int NoMark = 0;

    public static bool Select(ISelectionMgr manager, IView view, object entity, int mark, bool append)
    {
        // Anything other than a model entity or sketch segment, such as an annotation, is refused
        // with false rather than attempted.
        if (manager == null || entity is not (IEntity or ISketchSegment)) return false;
        var data = ComRead.Attempt("ISelectionMgr.CreateSelectData", () => manager.CreateSelectData()).Value;
        if (data == null) return false;
        data.Mark = mark;
        // The view is set only when the object is the concrete View class; otherwise the selection
        // goes ahead without one.
        if (view is View modelled) data.View = modelled;
        // A failed or throwing Select4 reads as false, so callers see only whether the selection
        // took.
        return entity is IEntity modelEntity
            ? ComRead.Attempt("IEntity.Select4", () => modelEntity.Select4(append, data)).ValueOr(false)
            : entity is ISketchSegment drawn && ComRead.Attempt("ISketchSegment.Select4", () => drawn.Select4(append, data)).ValueOr(false);
    }
}
