namespace Vellafen.Shared;

/// <summary>
/// The file locations the updater and the update-result reader have in common
/// </summary>
public static class UpdatePaths
{
    /// <summary>
    /// Only InstallScriptLog uses this machine-wide root, so the test redirect never moves it.
    /// </summary>
    private const string MachineRootFolder = "VELLAFEN";

    /// <summary>The install script's own log, under the machine-wide application data folder</summary>
    public static string InstallScriptLog =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), MachineRootFolder, "install.log");

    // Every path below resolves through VellafenFolders rather than spelling Path.GetTemp-
    // Path()/"...", so a suite can point the folders at its own disposable roots and a test
    // that wrote a file can no longer write it into the directory a running add-in polls.
    public static string Root => VellafenFolders.Current.Local("updates");
    /// <summary>
    /// Each of these resolves VellafenFolders.Current on every read, so in a test process without the
    /// redirect variable, reading one throws.
    /// </summary>
    public static string Bundle => Path.Combine(Root, "Vellafen.Bundle.exe");
    public static string LauncherResult => Path.Combine(Root, "update-result.json");
    public static string AttemptLedger => Path.Combine(Root, "update-attempts.json");
    public static string Logs => VellafenFolders.Current.Local("logs");
}
