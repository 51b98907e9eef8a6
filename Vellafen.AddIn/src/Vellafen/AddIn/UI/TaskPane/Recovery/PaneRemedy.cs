namespace Vellafen.AddIn.UI.TaskPane.Recovery;

/// <summary>What the pane does about a WebView2 failure.</summary>
public enum PaneRemedy
{
    LeaveToRuntime,
    Reload,
    Recreate,
    RecreateAfterBrowserExit,
}
