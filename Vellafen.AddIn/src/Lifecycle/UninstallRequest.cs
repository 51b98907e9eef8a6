using System;
using System.Diagnostics;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Version;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Lifecycle;

/// <param name="DataFullyRemoved">True when every item of local data was removed.</param>
/// <param name="AppsListOpened">True when Windows' installed-apps page was opened for the remaining step.</param>
/// <param name="UnremovedItems">What could not be removed and why, for the task pane to state; null when everything was removed.</param>
internal readonly record struct UninstallProgress(
    bool DataFullyRemoved, bool AppsListOpened, string? UnremovedItems);

/// <summary>
/// The uninstall path.
///
/// The add-in cannot delete its own installed files while it is running. Everything
/// it CAN remove without that is removed here; the program files themselves are
/// removed through Windows' own uninstaller, which the task pane opens.
/// </summary>
internal static class UninstallRequest
{
    /// <summary>
    /// Windows' installed-apps settings page, with Control Panel's installed-programs
    /// list as the fallback should that page be unavailable.
    /// </summary>
    private const string InstalledAppsSettings = "ms-settings:appsfeatures";
    /// <summary>
    /// appwiz.cpl is the fallback and is tried only when the settings page fails to start.
    /// </summary>
    private const string InstalledAppsFallback = "appwiz.cpl";

    /// <summary>
    /// What the task pane says when neither installed-apps surface opened.
    /// </summary>
    internal const string AppsListDidNotOpenMessage =
        "The Windows installed-apps list did not open. Remove VELLAFEN from Settings > Apps to finish uninstalling.";

    /// <summary>
    /// Removes the local data and opens Windows' installed-apps page, reporting what is left
    /// to do.
    ///
    /// <paramref name="removeContent"/> decides whether the larger local content is removed
    /// too.
    /// </summary>
    public static UninstallProgress Begin(bool removeContent)
    {
        // The report is sent first so that it leaves before the local data, possibly telemetry
        // state included, is removed.
        Report(removeContent);

        // removeContent is passed through unchanged; what is removed is decided by
        // UserDataRemover.
        UserDataRemoval removal = UserDataRemover.Remove(removeContent);
        Logger.Info($"begin-uninstall: {removal.Describe}");

        // The page is opened even when some data could not be removed, because the installed files
        // still need Windows' uninstaller.
        bool appsListOpened = OpenInstalledApps();
        if (!appsListOpened)
            Logger.Warn("begin-uninstall: local data was cleared but the installed-apps list did not open");

        // DataFullyRemoved and the reported items both come from the same removal result.
        return new UninstallProgress(removal.Failed.Count == 0, appsListOpened, removal.UnremovedItems);
    }

    private static void Report(bool removeContent)
    {
        try
        {
            VellafenTelemetry.Emit(
                "uninstall_started",
                TelemetryLevel.Info,
                "the user started an uninstall from the task pane",
                new
                {
                    vellafen_version = VersionCheckService.RunningVersion.ToString(),
                    version_channel = VersionCheckService.RunningChannel,
                    content_removed = removeContent
                });
            // Flushed right away, because the process may end once the user finishes the
            // uninstall.
            VellafenTelemetry.Flush();
        }
        catch (Exception ex)
        {
            // The report is a courtesy; an uninstall that cannot report still completes.
            Logger.Debug($"begin-uninstall: the uninstall event could not be reported ({ex.GetType().Name})");
        }
    }

    /// <summary>True when one of the Windows installed-apps surfaces was opened.</summary>
    private static bool OpenInstalledApps() =>
        TryStart(InstalledAppsSettings) || TryStart(InstalledAppsFallback);

    /// <summary>
    /// Opens a Windows target with the shell, which is what resolves the ms-settings: pages.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Interoperability",
        "CA1416:This call site is reachable on all platforms",
        Justification = "The add-in targets net*-windows only; these are Windows targets.")]
    private static bool TryStart(string target)
    {
        try
        {
            // Shell execution is required: with UseShellExecute false, neither an ms-settings: URI
            // nor a .cpl name would start.
            Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            // True only means the shell accepted the target, not that a window appeared.
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception's type is logged; the fallback decides what happens next.
            Logger.Debug($"begin-uninstall: '{target}' would not start ({ex.GetType().Name})");
            return false;
        }
    }
}
