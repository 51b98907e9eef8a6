using Microsoft.Web.WebView2.Core;

namespace Vellafen.AddIn.UI.TaskPane.Recovery;

/// <summary>
/// The answer to each kind of WebView2 process loss, ordered by disruption.
///
/// The ordering is the point. Every check that used to treat a dead page as a
/// dead pane went straight to destroying the browser and building it again —
/// including the one that ran the instant the runtime itself determined the
/// process had already terminated, from a handler that assumed it had not.
/// </summary>
internal static class PaneRemedies
{
    /// <summary>
    /// Any kind missing from the table falls back to the least disruptive answer, leaving it to the
    /// runtime, never to recreating the pane.
    /// </summary>
    internal static PaneRemedy For(CoreWebView2ProcessFailedKind kind)
        => ByKind.TryGetValue(kind, out var remedy) ? remedy : PaneRemedy.LeaveToRuntime;

    /// <summary>
    /// Exposed so the sizing guard can refuse severities the runtime may still
    /// act on — keyed access would silently hide a new enum value.
    /// </summary>
    internal static IReadOnlyDictionary<CoreWebView2ProcessFailedKind, PaneRemedy> ByKind { get; } =
        new Dictionary<CoreWebView2ProcessFailedKind, PaneRemedy>
        {
            // The runtime has already killed the process; it can fire on a
            // watcher thread before our handler even reaches our lock, and the
            // object it fires on is what we are about to discard.
            [CoreWebView2ProcessFailedKind.BrowserProcessExited] = PaneRemedy.RecreateAfterBrowserExit,
            // The Chromium rule: a render-process crash is answered by a reload,
            // not a crash loop pumped by the sender. The destroyed document's
            // pending bridge response is failed by the web→host onMessage
            // handler's finally (the JS bridge never rejects it itself).
            [CoreWebView2ProcessFailedKind.RenderProcessExited] = PaneRemedy.Reload,
            [CoreWebView2ProcessFailedKind.RenderProcessUnresponsive] = PaneRemedy.Recreate,
            [CoreWebView2ProcessFailedKind.FrameRenderProcessExited] = PaneRemedy.LeaveToRuntime,
            [CoreWebView2ProcessFailedKind.UtilityProcessExited] = PaneRemedy.LeaveToRuntime,
            [CoreWebView2ProcessFailedKind.SandboxHelperProcessExited] = PaneRemedy.LeaveToRuntime,
            // Losing the GPU is losing the pane no matter what is done here,
            // and is reported as one.
            [CoreWebView2ProcessFailedKind.GpuProcessExited] = PaneRemedy.LeaveToRuntime,
            [CoreWebView2ProcessFailedKind.PpapiPluginProcessExited] = PaneRemedy.LeaveToRuntime,
            [CoreWebView2ProcessFailedKind.PpapiBrokerProcessExited] = PaneRemedy.LeaveToRuntime,
            [CoreWebView2ProcessFailedKind.UnknownProcessExited] = PaneRemedy.LeaveToRuntime
        };
}
