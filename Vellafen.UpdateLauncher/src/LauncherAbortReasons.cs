namespace Vellafen.UpdateLauncher;

/// <summary>Reason codes for an update that was not carried out.</summary>
internal static class LauncherAbortReasons
{
    /// <summary>
    /// Reason codes are compared as plain strings. Renaming one changes the recorded reason.
    /// </summary>
    public const string RealWindowOpen = "real_window_open";
    public const string ForeignInstanceOpen = "foreign_instance_open";
    public const string OrphansSurvived = "orphans_survived";
    public const string UacDeclined = "uac_declined";
}
