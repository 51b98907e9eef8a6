using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Vellafen.AddIn.UI.TaskPane.Recovery;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.UI.TaskPane;

/// <summary>
/// What the pane does when a WebView2 process is lost: the remedy <see cref="PaneRemedies"/> names
/// for the kind, up to <see cref="RecoveryAttempts"/> attempts, each logged through
/// <see cref="PaneRecoveryLog"/>; after that the pane is lost and offers the user a retry.
/// </summary>
public partial class CopilotTaskPaneControl
{
    /// <summary>Attempts before the pane counts as lost (the figure <see cref="PaneRecoveryLog.Lost"/> reports).</summary>
    internal const int RecoveryAttempts = 3;

    /// <summary>How long an attempt has for the page to finish loading before the next one is made.</summary>
    internal static readonly TimeSpan RecoveryAnswerBudget = TimeSpan.FromSeconds(20);

    private int _recoveryAttempt;
    private int _recoveryRound;
    private Stopwatch? _recoveryClock;

    /// <summary>May run on a watcher thread; what follows runs on the pane's thread.</summary>
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        var remedy = PaneRemedies.For(e.ProcessFailedKind);
        var recovering = remedy is not PaneRemedy.LeaveToRuntime;
        PaneRecoveryLog.Failed(new PaneFailure(e.ProcessFailedKind, PaneFailureDetail.Of(e), remedy), recovering);
        if (!recovering) return;

        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(new Action(() =>
        {
            // The page is gone: what it was running and asking is stopped and answered now, and
            // the next page is told what was lost when it says bridge-ready.
            PaneRecoveryLog.Interrupted(MessageHandler.InterruptForPaneLoss());
            BeginRecovery(remedy);
        }));
    }

    private void BeginRecovery(PaneRemedy remedy)
    {
        // A loss during a recovery is that recovery's business.
        if (_recoveryAttempt > 0 || IsDisposed) return;
        _recoveryClock = Stopwatch.StartNew();
        _ = AttemptAsync(remedy, 1);
    }

    private async Task AttemptAsync(PaneRemedy remedy, int attempt)
    {
        _recoveryAttempt = attempt;
        var round = ++_recoveryRound;
        PaneRecoveryLog.Attempting(remedy, attempt);
        try
        {
            if (remedy is PaneRemedy.Reload && _webView?.CoreWebView2 is { } core)
                core.Reload();
            else
                await RecreateAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            PaneRecoveryLog.AttemptFaulted(remedy, attempt, ex);
            await NextAttemptAsync(attempt).ConfigureAwait(true);
            return;
        }

        await Task.Delay(RecoveryAnswerBudget).ConfigureAwait(true);
        // The page came back (OnNavigationCompleted ended the round) or a later round took over.
        if (round != _recoveryRound || IsDisposed) return;
        if (attempt < RecoveryAttempts) PaneRecoveryLog.AttemptUnanswered(remedy, attempt, PaneRemedy.Recreate);
        await NextAttemptAsync(attempt).ConfigureAwait(true);
    }

    private Task NextAttemptAsync(int attempt)
    {
        if (attempt < RecoveryAttempts) return AttemptAsync(PaneRemedy.Recreate, attempt + 1);

        _recoveryRound++;
        _recoveryAttempt = 0;
        PaneRecoveryLog.Lost(attempt);
        ShowLostNotice();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lets go of the dead web view and builds a new one over a new environment. Letting go of a
    /// view whose browser the runtime already killed may fail; that is logged and the new view is
    /// built all the same.
    /// </summary>
    private async Task RecreateAsync()
    {
        var bridge = _bridge;
        var old = _webView;
        _bridge = null;
        _webView = null;
        try
        {
            // Retires the bridge first, so replies still in flight are dropped, not posted to the dead page.
            bridge?.Dispose();
        }
        catch (Exception ex)
        {
            PaneRecoveryLog.CouldNotLetGo(ex);
        }
        if (old != null)
        {
            try
            {
                Controls.Remove(old);
                old.Dispose();
            }
            catch (Exception ex)
            {
                PaneRecoveryLog.CouldNotLetGo(ex);
            }
        }

        await CreateWebViewAsync(PaneFolder).ConfigureAwait(true);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess || _recoveryAttempt == 0) return;
        PaneRecoveryLog.Recovered(_recoveryAttempt, _recoveryClock?.Elapsed ?? TimeSpan.Zero);
        _recoveryAttempt = 0;
        _recoveryRound++;
    }

    /// <summary>
    /// The page is gone for good: the pane says so in the words the page last left for this
    /// (<see cref="Core.Bridge.BridgeMessageHandler.PaneLostCopy"/>), with a button to try again.
    /// </summary>
    private void ShowLostNotice()
    {
        var copy = MessageHandler.PaneLostCopy;
        var notice = new Panel { Dock = DockStyle.Fill };
        // Docked in the order added: the words first, the button under them.
        notice.Controls.Add(new Label
        {
            Text = copy?.Message ?? "The VELLAFEN pane stopped working.",
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 60,
        });
        var retry = new Button { Text = copy?.Retry ?? "Retry", AutoSize = true, Dock = DockStyle.Top };
        notice.Controls.Add(retry);
        retry.Click += (_, _) =>
        {
            PaneRecoveryLog.RetriedByTheUser();
            Controls.Remove(notice);
            notice.Dispose();
            BeginRecovery(PaneRemedy.Recreate);
        };
        Controls.Add(notice);
        notice.BringToFront();
    }
}
