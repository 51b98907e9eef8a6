using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>Recovery material that outlives a WebView2 document.</summary>
internal sealed record PaneLostCopy(string Message, string Retry);

/// <summary>Side effects still running when the pane document disappeared.</summary>
internal sealed record PaneInterruption(
    IReadOnlyList<string> RunningTurns,
    int WaitingGates)
{
    internal bool InterruptedAnything => RunningTurns.Count > 0 || WaitingGates > 0;
}

/// <summary>Interruptions owed to post-reload pane frontends for one thread.</summary>
internal sealed record OwedPaneRecovery(
    string? ChatId,
    IReadOnlyList<string> InterruptedTurns,
    bool Interrupted)
{
    internal OwedPaneRecovery After(PaneInterruption more) => this with
    {
        InterruptedTurns = InterruptedTurns.Concat(more.RunningTurns).Distinct().ToList(),
        Interrupted = Interrupted || more.InterruptedAnything,
    };
}

/// <summary>
/// The owner's copy of the pane's persisted chat state. Document teardown is an
/// ordinary navigation state, not an error. Interruptions stay owed until the
/// next frontend has been told about them.
/// </summary>
internal sealed class PaneCheckpoint
{
    private readonly object _gate = new();
    private string? _chatId;
    private PaneLostCopy? _lostCopy;
    private OwedPaneRecovery? _owed;

    // A page can die between reading and consuming the payload. Keep the exact
    // proof until the reload has actually been announced.
    private OwedPaneRecovery? _telling;

    internal PaneLostCopy? LostCopy
    {
        get { lock (_gate) return _lostCopy; }
    }

    /// <summary>Copy the outgoing state's recovery facts before teardown wins.</summary>
    internal void Remember(JObject payload)
    {
        var chatId = NonBlank(payload?["chatId"]);
        var lost = payload?["lost"] as JObject;
        var message = NonBlank(lost?["message"]);
        var retry = NonBlank(lost?["retry"]);
        lock (_gate)
        {
            // The chat id is always overwritten, including with null when the payload lacks one.
            _chatId = chatId;
            // A lost copy needs both parts; a payload without them keeps the previous copy rather
            // than clearing it.
            if (message is not null && retry is not null)
                _lostCopy = new PaneLostCopy(message, retry);
        }
    }

    internal void Lost(PaneInterruption interruption)
    {
        lock (_gate)
        {
            // A reload that lands while a previous recovery is still being told folds that
            // unannounced recovery into the new one, so its turns are not dropped; the original
            // chat id is kept.
            _owed = (_owed ?? _telling)?.After(interruption)
                ?? new OwedPaneRecovery(
                    _chatId,
                    interruption.RunningTurns,
                    interruption.InterruptedAnything);
            // The in-flight announcement is now part of _owed, so it must not be restored again.
            _telling = null;
        }
    }

    internal OwedPaneRecovery? TakeOwed()
    {
        lock (_gate)
        {
            var owed = _owed;
            _owed = null;
            // Keep the taken value until Told confirms delivery; if the page dies first, Lost
            // merges it back.
            _telling = owed;
            return owed;
        }
    }

    internal void Told(OwedPaneRecovery owed)
    {
        lock (_gate)
        {
            // Reference identity, not record equality: a later TakeOwed replaces _telling, and an
            // older acknowledgement must not clear it.
            if (ReferenceEquals(_telling, owed))
                _telling = null;
        }
    }

    /// <summary>
    /// Only non-empty string values count, returned trimmed; whitespace-only, numbers and null give
    /// null.
    /// </summary>
    private static string? NonBlank(JToken? token) =>
        token is JValue { Type: JTokenType.String } s
            && s.ToString() is { Length: > 0 } value
            && value.Trim() is { Length: > 0 } text
                ? text : null;
}
