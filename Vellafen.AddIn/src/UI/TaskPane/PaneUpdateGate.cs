using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Version;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.UI.TaskPane;

/// <summary>
/// The task pane's update gate: holds the offer the add-in's own version check last raised, walls
/// the pane off while that offer is mandatory, and tells the pane about it once the page is up.
/// </summary>
internal sealed class PaneUpdateGate : IHostUpdateGate
{
    private readonly object _gate = new();
    private readonly Func<BridgeMessageHandler?> _handler;
    private readonly Func<IWebViewBridge?> _pane;
    private readonly Action _bringPaneToFront;

    private VersionCheckService.UpdateInfo? _offer;
    private bool _hostUiReady;

    /// <param name="handler">The handler whose update messages tell the pane.</param>
    /// <param name="pane">The page's bridge, or null while there is no page.</param>
    /// <param name="bringPaneToFront">Shows the pane, so a mandatory update is seen.</param>
    public PaneUpdateGate(Func<BridgeMessageHandler?> handler, Func<IWebViewBridge?> pane, Action bringPaneToFront)
    {
        _handler = handler;
        _pane = pane;
        _bringPaneToFront = bringPaneToFront;
    }

    public bool IsMandatoryUpdatePending
    {
        get { lock (_gate) return _offer?.Severity == UpdateSeverity.Mandatory; }
    }

    /// <summary>The offer the version check raised against the configured API; nothing the page says sets it.</summary>
    public VersionCheckService.UpdateInfo TrustedUpdateInfo
    {
        get { lock (_gate) return _offer!; }
    }

    public void NotifyHostUiReady()
    {
        lock (_gate) _hostUiReady = true;

        // Posted rather than sent now, so the notice follows the bridge-ready acknowledgement the
        // handler sends right after this call.
        var context = SynchronizationContext.Current;
        if (context != null)
            context.Post(_ => _ = TellThePaneAsync(), null);
        else
            _ = Task.Run(TellThePaneAsync);
    }

    public Task<VersionCheckService.CheckOutcome> RequestVersionRecheck() => CheckAsync();

    /// <summary>
    /// Runs one version check and takes its answer. A check that got no usable answer keeps what the
    /// last one said, so a network blip neither raises nor drops the wall.
    /// </summary>
    internal async Task<VersionCheckService.CheckOutcome> CheckAsync()
    {
        VersionCheckService.UpdateInfo? offered = null;
        var check = new VersionCheckService();
        check.UpdateAvailable += info => offered = info;
        var outcome = await check.CheckAsync().ConfigureAwait(false);
        if (outcome == VersionCheckService.CheckOutcome.Unavailable)
            return outcome;

        bool released;
        lock (_gate)
        {
            var walled = _offer?.Severity == UpdateSeverity.Mandatory;
            _offer = offered;
            released = walled && offered?.Severity != UpdateSeverity.Mandatory;
        }

        if (released)
            await SendQuietlyAsync("update-wall-released", (h, pane) => h.SendUpdateWallReleasedAsync(pane)).ConfigureAwait(false);
        if (offered != null)
            await TellThePaneAsync().ConfigureAwait(false);
        return outcome;
    }

    private Task TellThePaneAsync()
    {
        VersionCheckService.UpdateInfo? offer;
        lock (_gate)
        {
            // Nothing is said before the page can show it; bridge-ready says it later.
            if (!_hostUiReady) return Task.CompletedTask;
            offer = _offer;
        }
        if (offer == null) return Task.CompletedTask;

        var latest = offer.LatestVersion.ToString();
        if (offer.Severity != UpdateSeverity.Mandatory)
            return SendQuietlyAsync("update-available",
                (h, pane) => h.SendUpdateAvailableAsync(pane, latest, offer.Severity, offer.Channel));

        _bringPaneToFront();
        return SendQuietlyAsync("update-required",
            (h, pane) => h.SendUpdateRequiredAsync(pane, latest, offer.InstallerUrl));
    }

    private async Task SendQuietlyAsync(string what, Func<BridgeMessageHandler, IWebViewBridge, Task> send)
    {
        var handler = _handler();
        var pane = _pane();
        if (handler == null || pane == null)
        {
            Logger.Info($"PaneUpdateGate: no page is up to be told '{what}'.");
            return;
        }

        try
        {
            await send(handler, pane).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"PaneUpdateGate: could not send '{what}' to the pane: {ex.Message}");
        }
    }
}
