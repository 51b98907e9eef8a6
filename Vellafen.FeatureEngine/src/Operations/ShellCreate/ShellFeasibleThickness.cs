using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.ShellCreate;

/// <summary>
/// Finds the thickest wall the shell takes on this body by building trial shells, halving the
/// rejected wall each time, and removing every trial that was built. It stops at the first wall
/// that builds, below the smallest machinable wall, or when the faces cannot be selected again or
/// a trial cannot be removed.
/// </summary>
public static class ShellFeasibleThickness
{
    private const int MaxTrials = 6;

    public static FeasibleThicknessProbe LargestAccepted(
        IModelDoc2 topDoc, IModelDoc2 targetDoc, double rejectedMm, bool outward, Func<bool> reselectOpenFaces)
    {
        int trials = 0;
        for (double wallMm = rejectedMm / 2.0;
             trials < MaxTrials && wallMm >= ShellWallLimit.MinimumMachinableWallMm;
             wallMm /= 2.0)
        {
            if (!reselectOpenFaces())
            {
                topDoc.ClearSelection2(true);
                return new FeasibleThicknessProbe(0, trials, "the faces to open could not be selected again");
            }

            var guard = new FeatureCountGuard(targetDoc);
            trials++;
            try
            {
                topDoc.InsertFeatureShell(UnitConvert.MmToMeters(wallMm), outward);
            }
            catch (Exception ex)
            {
                topDoc.ClearSelection2(true);
                return new FeasibleThicknessProbe(0, trials, "a trial shell threw (" + ex.Message + ")");
            }
            topDoc.ClearSelection2(true);

            if (!guard.FeatureWasAdded) continue;

            // The trial is removed again; a trial left in the tree would change the part.
            string trialName = guard.FindNewFeatureName();
            FeatureErrorScanner.TryDeleteFeatureByName(targetDoc, trialName, AbsorbedSubFeatures.Keep);
            return guard.FeatureWasAdded
                ? new FeasibleThicknessProbe(wallMm, trials, $"the trial shell '{trialName}' could not be removed")
                : new FeasibleThicknessProbe(wallMm, trials);
        }
        return new FeasibleThicknessProbe(0, trials);
    }
}
