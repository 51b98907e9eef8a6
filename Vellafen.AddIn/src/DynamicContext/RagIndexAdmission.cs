using System.Net;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Holds back retained diagram indexing after a clearly persistent server-side
/// answer, so the project watcher stops repeating an otherwise useful request.
/// The hold is scoped to the signed-in account and expires on its own.
/// </summary>
public sealed class RagIndexAdmission
{
    // 403 and 429 with limit_reached are treated as persistent, as is a
    // successful indexing pass that keeps nothing: each holds for 30 minutes.
    // Other answers that name a Retry-After hold for that long; any other
    // answered status leaves the request free for the next change.
    internal static readonly TimeSpan RefusalHolds = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Compared by the caller against a blocked reason's text, so changing the wording changes what
    /// that reason reads as.
    /// </summary>
    internal const string KeepsNothing = "the index keeps nothing for this account";

    // A failure without an answer: one quiet status window, then one more attempt.
    internal static readonly TimeSpan NoAnswerHolds = TimeSpan.FromMinutes(5);

    private readonly record struct HoldReason(string Why, TimeSpan Lasts);

    /// <summary>
    /// At is a TimeProvider timestamp, not a wall-clock time, so the elapsed check is unaffected by
    /// clock changes.
    /// </summary>
    private sealed record Hold(string Account, string Why, long At, TimeSpan Lasts);

    private readonly object _gate = new();

    private readonly Func<string> _signedInAccount;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Only one hold exists at a time; a newer reason replaces the older one, even for another
    /// account.
    /// </summary>
    private Hold? _hold;

    public RagIndexAdmission(Func<string> signedInAccount, TimeProvider clock)
    {
        _signedInAccount = signedInAccount ?? throw new ArgumentNullException(nameof(signedInAccount));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Null means indexing may go ahead; otherwise the text says why not, e.g. a 403 held 12
    /// minutes ago reads "the index answered 403 for this account 12 min ago".
    /// </summary>
    public string? WhyItWouldNotLand()
    {
        var account = _signedInAccount();
        if (string.IsNullOrWhiteSpace(account))
        {
            return RagResponses.NotSignedIn;
        }
        lock (_gate)
        {
            var hold = _hold;
            // A hold taken under one account never blocks another; switching back within the
            // window finds it still in force.
            if (hold is null || !string.Equals(hold.Account, account, StringComparison.Ordinal))
            {
                return null;
            }
            var heldFor = _clock.GetElapsedTime(hold.At);
            // An expired hold is left in place and simply stops counting; it is never cleared
            // here.
            return heldFor < hold.Lasts ? $"{hold.Why} {heldFor.TotalMinutes:0} min ago" : null;
        }
    }

    public void Heard(RagOutcome<RagIndexed> answer)
    {
        // Read outside the lock so the account callback never runs while the gate is held.
        var account = _signedInAccount();
        lock (_gate)
        {
            if (ReasonToHold(answer) is { } reason)
            {
                // With no account to scope it to, a reason to hold is dropped rather than stored
                // for nobody.
                if (!string.IsNullOrWhiteSpace(account))
                {
                    _hold = new Hold(account, reason.Why, _clock.GetTimestamp(), reason.Lasts);
                    return;
                }
            }
            // A successful indexing pass is the server speaking again.
            if (answer.Succeeded)
            {
                // A success that leaves no reason to hold lifts any hold; a failure without a
                // reason leaves the current one as it was.
                _hold = null;
            }
        }
    }

    /// <summary>
    /// Order matters: a refusal outranks Retry-After, so a 403 that also names a wait still holds
    /// the full 30 minutes.
    /// </summary>
    private static HoldReason? ReasonToHold(RagOutcome<RagIndexed> answer)
    {
        if (answer is null)
        {
            return null;
        }
        if (answer.Status is { } status)
        {
            if (status == HttpStatusCode.Forbidden ||
                (status == (HttpStatusCode)429 && answer.Error == "limit_reached"))
            {
                return new HoldReason($"the index answered {(int)status} for this account", RefusalHolds);
            }
            // Only reached with a status when a caller sets one on a successful outcome; the same
            // check repeats below for outcomes without one.
            if (answer.Succeeded && answer.Value?.Retained == false)
            {
                return new HoldReason(KeepsNothing, RefusalHolds);
            }
            // The wait is taken as given; a Retry-After of 0 s yields a hold that has already
            // expired.
            if (answer.RetryAfter is { } until)
            {
                return new HoldReason($"the index answered {(int)status} and asked to wait {until.TotalSeconds:0} s", until);
            }
        }
        else if (answer.Succeeded && answer.Value?.Retained == false)
        {
            return new HoldReason(KeepsNothing, RefusalHolds);
        }
        else if (answer.Failure is { } problem)
        {
            // No status and a failure means no answer came, so the shorter hold applies.
            return new HoldReason(problem, NoAnswerHolds);
        }
        return null;
    }
}
