/*
 * Removes one mate feature by selecting it, deleting it with its children, rebuilding, then
 * searching for its name again to confirm it is gone. Each step that fails maps to its own
 * MateRemovalOutcome, and any exception is reported as RebuildFailed.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Behavior-level mate removal, mirroring governance removal.
/// </summary>
public static class MateRemoval
{
    public static MateRemovalOutcome Remove(IModelDoc2 doc, IFeature feature, string mateName)
    {
        try
        {
            // Clears any earlier selection so the delete acts on this mate alone.
            doc.ClearSelection2(true);
            if (!feature.Select2(false, 0))
                return MateRemovalOutcome.NotSelectable;

            // Deletes the selected mate together with its children.
            var removed = doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
            doc.ClearSelection2(true);
            try
            {
                doc.EditRebuild3();
            }
            catch (Exception)
            {
                return MateRemovalOutcome.RebuildFailed;
            }

            // Checked only after the rebuild, so a refused delete still leaves the model rebuilt.
            if (!removed)
                return MateRemovalOutcome.Refused;

            // A delete reported as done is confirmed by searching the tree for the name again.
            var gone = MateTreeWalker.FindMate(doc, mateName).Item1;
            return gone is null ? MateRemovalOutcome.Removed : MateRemovalOutcome.ReportedRemovedStillPresent;
        }
        catch (Exception)
        {
            return MateRemovalOutcome.RebuildFailed;
        }
    }
}
