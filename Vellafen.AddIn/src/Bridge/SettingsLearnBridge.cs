using System;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// A bridge that files an open panel's OWN drawing request under the learning page's correlation -
/// which is what lets what the server says about it reach BOTH pages rather than the one it was
/// asked from.
///
/// <para>Replies that carry a request id, and every event this bridge does not translate, stay the
/// PANEL'S.</para>
/// </summary>
internal sealed class SettingsLearnBridge : IWebViewBridge
{
    private readonly IWebViewBridge _pane;

    private readonly string _settingsRequestId;

    private SettingsLearnBridge(IWebViewBridge pane, string settingsRequestId)
    {
        _pane = pane;
        _settingsRequestId = settingsRequestId;
    }

    /// <summary>The bridge to file under. With no correlation there is nothing to translate -
    /// the panel's own dispatch already answers exactly as it would.</summary>
    public static IWebViewBridge For(IWebViewBridge pane, string settingsRequestId)
    {
        ArgumentNullException.ThrowIfNull(pane);

        // An empty id returns the pane itself, so no envelope is ever refiled under an empty
        // request id.
        return string.IsNullOrEmpty(settingsRequestId) ? pane : new SettingsLearnBridge(pane, settingsRequestId);
    }

    public Task SendAsync(BridgeEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // The panel's own pending request takes it - the files came back to THAT page's ask.
        if (!string.IsNullOrEmpty(envelope.RequestId))
        {
            return _pane.SendAsync(envelope);
        }

        // A correlation-less artifact status is refiled under the learning page's id, so it settles
        // THAT page's own pending request.
        if (envelope.Type == "drawing-artifact-status")
        {
            // A new envelope is sent rather than the incoming one changed, so the caller's
            // envelope keeps its own id.
            return _pane.SendAsync(new BridgeEnvelope
            {
                Type = envelope.Type,
                RequestId = _settingsRequestId,
                Payload = envelope.Payload
            });
        }

        // The panel's active standard is not moved by the learning page's reads.
        if (envelope.Type == "drawing-standard")
        {
            // The drawing-standard event is dropped, not forwarded, so the panel's active standard
            // stays as it was.
            return Task.CompletedTask;
        }

        return _pane.SendAsync(envelope);
    }
}
