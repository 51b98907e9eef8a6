using Vellafen.AddIn.Core.Governance;
using System.Collections.Concurrent;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The non-authoritative host half of a host-approval dialog. A user decision
/// must act on the turn it shows, never on whatever SolidWorks file happens to
/// be active by the time the dialog returns. The exact local turn is stashed by id;
/// approval revokes it if the planned document changed while the dialog was open,
/// otherwise it grants the protected path for that turn only and revokes it
/// when the returned hold is disposed.
/// </summary>
public sealed class PendingApprovalTurns
{
    private readonly ProtectedPathTurnGate _protectedPaths;
    private readonly ConcurrentDictionary<string, Turn> _turns =
        new(StringComparer.Ordinal);

    public PendingApprovalTurns(ProtectedPathTurnGate protectedPaths)
    {
        _protectedPaths = protectedPaths
            ?? throw new ArgumentNullException(nameof(protectedPaths));
    }

    internal void Stash(
        TurnStart start,
        string? approvedPlan,
        string? protectedDocumentPath,
        bool approvalWasRequired,
        PlannedDocument plannedAgainst)
    {
        // Put the issued plan back on its owning request before the turn waits.
        ApprovedPlan.Attach(start.Inputs, approvedPlan);
        // A repeated request id replaces the earlier waiting turn without revoking it.
        _turns[start.RequestId] = new Turn(
            start, protectedDocumentPath, approvalWasRequired, plannedAgainst);
    }

    internal bool TryApprove(
        string requestId,
        PlannedDocument activeNow,
        [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out TurnStart approved,
        out bool documentChanged,
        out IDisposable hold)
    {
        approved = null;
        documentChanged = false;
        hold = NoHold.Instance;
        // TryRemove makes a decision single-use: a second approve or deny for the same id returns
        // false.
        if (string.IsNullOrEmpty(requestId) || !_turns.TryRemove(requestId, out var turn))
            return false;

        approved = turn.Start;
        // Checked against the document active when the dialog returns, not when the turn was
        // stashed.
        documentChanged = turn.PlannedAgainst != activeNow;
        if (documentChanged)
        {
            // A changed document revokes even an approved turn; the caller still gets the turn
            // with documentChanged set.
            _protectedPaths.RevokeFor(turn.ProtectedDocumentPath);
            return true;
        }

        // Turns that needed no approval get no grant and the no-op hold.
        if (turn.ApprovalWasRequired)
        {
            _protectedPaths.GrantFor(turn.ProtectedDocumentPath);
            // The grant lives until the caller disposes the hold, limiting it to this one turn.
            hold = new ApprovedTurnHold(_protectedPaths, turn.ProtectedDocumentPath);
        }
        return true;
    }

    internal bool TryDeny(string requestId,
        [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out TurnStart denied)
    {
        denied = null;
        if (string.IsNullOrEmpty(requestId) || !_turns.TryRemove(requestId, out var turn))
            return false;
        _protectedPaths.RevokeFor(turn.ProtectedDocumentPath);
        denied = turn.Start;
        return true;
    }

    private readonly record struct Turn(
        TurnStart Start,
        string? ProtectedDocumentPath,
        bool ApprovalWasRequired,
        PlannedDocument PlannedAgainst);

    private sealed class NoHold : IDisposable
    {
        public static readonly NoHold Instance = new();
        public void Dispose()
        {
        }
    }

    private sealed class ApprovedTurnHold : IDisposable
    {
        private readonly ProtectedPathTurnGate _gate;
        private readonly string? _path;

        public ApprovedTurnHold(ProtectedPathTurnGate gate, string? path)
        {
            _gate = gate;
            _path = path;
        }

        public void Dispose() => _gate.RevokeFor(_path);
    }

    public void Discard(string requestId) => TryDeny(requestId, out _);

    /// <summary>
    /// The pane lost its state document and with it every turn still waiting on
    /// its owner's host-approval surface. Drop those waits rather than letting
    /// a disposed WebView2 bridge be the only thing that revokes them; the
    /// replacement surface does not know those request ids exist.
    /// </summary>
    public int DiscardEveryTurn() => _turns.Keys.Count(
        requestId => TryDeny(requestId, out _));
}
