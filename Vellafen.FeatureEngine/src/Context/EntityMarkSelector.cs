using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The one place a live SolidWorks entity gets selected with its world-space <c>Select4</c> overload,
/// optionally with a selection mark.
/// </summary>
public static class EntityMarkSelector
{
    /// <summary>
    /// Select <paramref name="entity"/> through its world-space <c>Select4</c> overload, with
    /// <paramref name="mark"/> stamped on the selection. A <paramref name="mark"/> of <c>0</c> selects
    /// unmarked. Returns <see langword="false"/> when <paramref name="entity"/> is null or the select call
    /// fails -- a select failure is never thrown out of this class.
    /// </summary>
    public static bool TrySelect(IModelDoc2 doc, object? entity, bool append, int mark = 0)
    {
        if (entity is null)
        {
            return false;
        }

        try
        {
            // If mark data cannot be built, the selection still goes ahead, but unmarked, instead
            // of failing.
            if (mark != 0 &&
                TryMarkData(doc, mark) is { } selectData)
            {
                // Entities that are not IEntity go through the late-bound call with the same
                // arguments.
                return entity is IEntity sdkEntity
                    ? sdkEntity.Select4(append, selectData)
                    : LateBoundSelection.TrySelect4LateBound(entity, append, selectData);
            }

            return entity is IEntity unmarkedEntity
                ? unmarkedEntity.Select4(append, null)
                : LateBoundSelection.TrySelect4LateBound(entity, append, null);
        }
        catch
        {
            // Any exception from either select path is reported as an ordinary false result.
            return false;
        }
    }

    private static SelectData? TryMarkData(IModelDoc2 doc, int mark)
    {
        try
        {
            if (doc.SelectionManager is not ISelectionMgr selectionMgr ||
                selectionMgr.CreateSelectData() is not { } selectData)
            {
                return null;
            }

            // The mark is stamped on a fresh SelectData from this document's selection manager, so
            // it applies only to this one select call.
            selectData.Mark = mark;
            return selectData;
        }
        catch
        {
            // A failure to build select data only drops the mark; the caller's select goes on.
            return null;
        }
    }
}
