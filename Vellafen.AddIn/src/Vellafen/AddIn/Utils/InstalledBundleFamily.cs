using System;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Whether the one-click install may replace the bundle this add-in is running.
/// Keeping the registry read and the rule here, in one place, keeps every
/// caller on the same answer.
/// </summary>
public static class InstalledBundleFamily
{
    /// <summary>True when the family recorded for this install is a known one.</summary>
    public static bool CanReplaceThisInstall =>
        Vellafen.Shared.BundleFamily.Of(Family()) is not null;

    /// <summary>The family recorded for this install, or null when unknown.</summary>
    private static string? Family()
    {
        // Any exception from the recorded-family read becomes null, so CanReplaceThisInstall
        // answers false rather than throwing.
        try
        {
            return Vellafen.Shared.BundleFamily.Recorded();
        }
        catch (Exception ex)
        {
            Logger.Warn(
                "InstalledBundleFamily: could not read the installed bundle family (" + ex.Message + ").");
            return null;
        }
    }
}
