using Microsoft.Web.WebView2.Core;

namespace Vellafen.AddIn.UI.TaskPane.Recovery;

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
