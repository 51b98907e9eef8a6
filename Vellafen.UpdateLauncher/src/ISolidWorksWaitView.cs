namespace Vellafen.UpdateLauncher;

/// <summary>Where the update shows it is waiting for SolidWorks to close.</summary>
internal interface ISolidWorksWaitView
{
    void Wait(string stage, int percent);
    /// <summary>
    /// act runs on the UI thread when the user presses the button labelled action. A later Wait
    /// replaces it.
    /// </summary>
    void Ask(string reason, string action, Action act);
}
