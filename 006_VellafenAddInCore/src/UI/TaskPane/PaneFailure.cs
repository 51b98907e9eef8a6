using Microsoft.Web.WebView2.Core;

namespace Vellafen.AddIn.UI.TaskPane.Recovery;

/// <summary>
/// What the pane does about a lost WebView2 process (<see cref="PaneRemedies"/> picks one per kind).
/// </summary>
internal enum PaneRemedy
{
    /// <summary>Nothing: the runtime handles the loss itself and the page lives on.</summary>
    LeaveToRuntime,

    /// <summary>The page's own process died: the same web view loads the page again.</summary>
    Reload,

    /// <summary>The web view is thrown away and a new one is built in its place.</summary>
    Recreate,

    /// <summary>As <see cref="Recreate"/>, after the runtime has already killed the browser: the dead
    /// web view is discarded without being asked anything.</summary>
    RecreateAfterBrowserExit
}

/// <summary>One WebView2 process loss as the pane saw it, and the remedy it chose.</summary>
internal sealed record PaneFailure(CoreWebView2ProcessFailedKind Kind, PaneFailureDetail? Detail, PaneRemedy Remedy);

/// <summary>Why and how the process ended, as far as the runtime said; a runtime too old to say gives none.</summary>
internal sealed record PaneFailureDetail(CoreWebView2ProcessFailedReason Reason, int ExitCode, string? Process)
{
    internal static PaneFailureDetail? Of(CoreWebView2ProcessFailedEventArgs e)
    {
        try
        {
            return new PaneFailureDetail(e.Reason, e.ExitCode, e.ProcessDescription);
        }
        catch (Exception)
        {
            // An older runtime's event carries only the kind.
            return null;
        }
    }
}
