/*
 * Groups the launcher's dialog strings into one immutable record whose properties are all required
 * and init-only, so any text set must supply each string when it is built and cannot change it
 * afterwards.
 */
namespace Vellafen.UpdateLauncher;

/// <summary>
/// The launcher's own dialog text. Today only <see cref="English"/> exists.
/// </summary>
internal sealed record LauncherText
{
    /// <summary>
    /// Because the property is required, the compiler rejects an object initializer that omits it,
    /// so a new text set cannot silently lack a message.
    /// </summary>
    public required string Closing
    {
        get;
        init;
    }

    public required string ClosingDetail
    {
        get;
        init;
    }

    public required string CloseToContinue
    {
        get;
        init;
    }

    public required string NotResponding
    {
        get;
        init;
    }

    /// <summary>
    /// Unlike NotResponding, this text warns that ending the process loses unsaved changes.
    /// </summary>
    public required string NotRespondingEnd
    {
        get;
        init;
    }

    public required string RunningInBackground
    {
        get;
        init;
    }

    public required string ShowSolidWorks
    {
        get;
        init;
    }

    public required string EndIt
    {
        get;
        init;
    }

    public required string UacDeclined
    {
        get;
        init;
    }

    public required string OtherInstallRunning
    {
        get;
        init;
    }

    public required string OtherInstallRunningDetail
    {
        get;
        init;
    }

    /// <summary>
    /// Static readonly fixes the reference, and the init-only properties fix its contents; a
    /// variant can be derived with a with expression, which copies this instance and replaces only
    /// the named properties.
    /// </summary>
    public static readonly LauncherText English = new()
    {
        Closing = "Closing SolidWorks…",
        ClosingDetail = "VELLAFEN installs as soon as SolidWorks has closed.",
        CloseToContinue = "Close SolidWorks to continue. If it asks to save your changes, answer it there.",
        NotResponding = "SolidWorks is not responding. Close it to continue.",
        NotRespondingEnd = "SolidWorks is still not responding. End it to continue; its unsaved changes are lost.",
        RunningInBackground = "SolidWorks is still running in the background.",
        ShowSolidWorks = "Show SolidWorks",
        EndIt = "End it",
        UacDeclined = "The administrator prompt was declined, so nothing was installed. SolidWorks reopens " +
                      "with your current VELLAFEN version. Start the update again from the VELLAFEN pane when " +
                      "you are ready.",
        OtherInstallRunning = "Waiting for another installation to finish…",
        OtherInstallRunningDetail = "Windows runs one installation at a time. VELLAFEN installs as soon as it is done."
    };
}
