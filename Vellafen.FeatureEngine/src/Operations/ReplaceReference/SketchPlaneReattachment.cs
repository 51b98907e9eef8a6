using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// Re-points a sketch at a replacement plane through ChangeSketchPlane, kept apart from ReplaceReferenceExecutor so
/// the selection sequence stays in one place.
/// </summary>
internal static class SketchPlaneReattachment
{
    /// <summary>
    /// The selection type string that SelectByID2 expects for a sketch feature.
    /// </summary>
    internal const string SketchSelectType = "SKETCH";

    /// <summary>
    /// Resolves the named plane or reference plane for ChangeSketchPlane. The selection is cleared first, since
    /// SelectByID2 appends to the live selection. Returns the selected object, or null when no plane by that name
    /// could be selected.
    /// </summary>
    internal static object? ResolvePlaneByName(IModelDoc2 doc, string planeName)
    {
        try
        {
            doc.ClearSelection2(true);

            // "PLANE" is tried before "REFPLANE". The first type that both selects and yields an
            // object wins.
            foreach (string type in (string[])["PLANE", "REFPLANE"])
            {
                if (doc.Extension.SelectByID2(planeName, type, 0, 0, 0, false, 0, null, 0))
                {
                    var found = (doc.SelectionManager as ISelectionMgr)?.GetSelectedObject6(1, -1);
                    // The selection is cleared at once, so the returned object is held only by
                    // reference and not through the selection.
                    doc.ClearSelection2(true);
                    if (found is not null)
                    {
                        return found;
                    }
                }
            }
        }
        catch (Exception e)
        {
            ReplaceReferenceDiagnostics.Unread("IModelDoc2.Extension.SelectByID2(sketch plane)", e);
        }

        // This also runs after a success was not found or an exception occurred, so no partial
        // selection is left behind.
        try
        {
            doc.ClearSelection2(true);
        }
        catch (Exception e)
        {
            ReplaceReferenceDiagnostics.Unread("IModelDoc2.ClearSelection2", e);
        }

        return null;
    }

    /// <summary>
    /// Selects the sketch, appends the target to the selection and calls ChangeSketchPlane. Returns false when either
    /// selection or the call fails; the selection is always cleared afterwards.
    /// </summary>
    internal static bool Move(IModelDoc2 doc, string sketchFeatureName, object target)
    {
        try
        {
            // The sketch must be selection mark 1 and the target the appended item. Starting from
            // an empty selection keeps that order.
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(sketchFeatureName, SketchSelectType, 0, 0, 0, false, 0, null, 0))
            {
                return false;
            }

            if (!AppendToSelection(doc, target))
            {
                return false;
            }

            // Selection failures surface as false, and exceptions are swallowed into false as
            // well.
            return doc.Extension.ChangeSketchPlane(1, null);
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                doc.ClearSelection2(true);
            }
            catch (Exception e)
            {
                ReplaceReferenceDiagnostics.Unread("IModelDoc2.ClearSelection2", e);
            }
        }
    }

    /// <summary>
    /// Adds the target without clearing what is already selected. A typed IEntity is selected directly; any other
    /// object goes through the late-bound Select4 call.
    /// </summary>
    private static bool AppendToSelection(IModelDoc2 doc, object target)
    {
        // A target that is not an IEntity, such as a feature, uses the late-bound path with append
        // set to true.
        if (target is not IEntity entity)
        {
            return Vellafen.FeatureEngine.Context.LateBoundSelection.TrySelect4LateBound(target, true, null);
        }

        return entity.Select4(true, null);
    }
}
