namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The identity of one rendered prompt prefix: model, effort and chat, plus digests of the tools and
/// the system prompt.
/// </summary>
public sealed record WarmPrefix(string ModelId, string Effort, string ChatId, string ToolsDigest, string SystemDigest)
{
    /// <summary>
    /// Whether this prefix has the same model, effort and chat as <paramref name="other"/>. The digests
    /// are left to <see cref="Equals(WarmPrefix)"/>, which compares every member exactly.
    /// </summary>
    public bool SharesTheKeyOf(WarmPrefix other) =>
        string.Equals(ModelId, other.ModelId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Effort, other.Effort, StringComparison.Ordinal) &&
        string.Equals(ChatId, other.ChatId, StringComparison.Ordinal);

    /// <summary>The dimensions a cache key is built from, for log lines and post-mortems.</summary>
    public string Describe() => $"model={ModelId} effort={Effort ?? "?"} tools={ToolsDigest} instructions={SystemDigest}";
}

/// <summary>
/// What one warming established: which prefix it rendered and how many tokens it wrote.
/// </summary>
public sealed record WarmedPrefix(WarmPrefix Prefix, int Written);

/// <summary>
/// Serialises prompt-cache warmings: one warming in flight at a time, landed warmings remembered so the
/// same key is not warmed again within its lifetime, and a verdict on whether a turn's first round read
/// what was warmed.
/// </summary>
public sealed class PrefixWarmClaim
{
    /// <summary>
    /// One instance shared for the whole session, so every warming path runs through the same slot.
    /// </summary>
    public static readonly PrefixWarmClaim Session = new PrefixWarmClaim();

    /// <summary>
    /// The fraction of the prefix lifetime for which a landed warming is presumed alive.
    /// </summary>
    private const double RewarmAtFractionOfLifetime = 0.9;

    /// <summary>How many landed warmings are remembered for attribution.</summary>
    internal const int RememberedPrefixes = 8;

    private readonly object _gate = new();

    private string? _key;
    private CancellationTokenSource? _inFlight;

    /// <summary>Warmings that landed and have not yet expired.</summary>
    private readonly List<LandedWarm> _landed = new(RememberedPrefixes);

    /// <summary>
    /// Set once a turn's first round was sent while the claimed warming was still in flight. Said once per claim.
    /// </summary>
    private bool _outrunByItsTurn;

    /// <summary>
    /// Hand out the slot for <paramref name="key"/> with its warming's cancellation, or return <c>null</c> with the
    /// reason in <paramref name="refusal"/>: a warming of the same key landed within the lifetime, or a warming is
    /// still in flight. A claim never cancels the warming in flight.
    /// </summary>
    public CancellationTokenSource? TryClaim(string key, TimeSpan prefixLifetime, out string? refusal)
    {
        lock (_gate)
        {
            // Entries are dropped at 90% of the lifetime, so a warming near expiry can be claimed
            // again before the cached copy lapses.
            ForgetPrefixesPast(prefixLifetime * RewarmAtFractionOfLifetime);

            if (_landed.Exists(entry => string.Equals(entry.Key, key, StringComparison.Ordinal)))
            {
                refusal = $"a warm of key '{key}' landed inside this prefix's lifetime";
                return null;
            }

            // A different key is refused rather than replacing the one in flight; see the refusal
            // text for the billing reason.
            if (_inFlight is not null)
            {
                if (string.Equals(key, _key, StringComparison.Ordinal))
                {
                    refusal = $"a warm of key '{key}' is already in flight";
                    return null;
                }

                refusal = $"the warm of key '{_key}' is still in flight, and a claim for '{key}' never cancels it: the " +
                          "provider bills a cancelled warm in full, so replacing one warm with another pays for both and lands neither";
                return null;
            }

            refusal = "";
            _key = key;
            // A new claim begins with a clean outrun flag so the outrun line can be logged once
            // for this warming.
            _outrunByItsTurn = false;
            _inFlight = new CancellationTokenSource();
            return _inFlight;
        }
    }

    /// <summary>
    /// Give back the slot a claim from <see cref="TryClaim"/> was holding. <paramref name="landed"/> is non-null
    /// when the warming was written, and is then remembered under the claimed key; <c>null</c> when it was
    /// cancelled or failed. The claim is disposed either way.
    /// </summary>
    public void Release(CancellationTokenSource claim, WarmedPrefix? landed)
    {
        lock (_gate)
        {
            // A claim that is no longer the slot's holder only gets disposed; it cannot clear or
            // record over a newer claim.
            if (ReferenceEquals(_inFlight, claim))
            {
                _inFlight = null;
                if (landed is not null && _key is not null)
                {
                    // The flag stored with the landing marks that its turn had already outrun it.
                    Remember(new LandedWarm(_key, DateTime.UtcNow, landed, _outrunByItsTurn));
                }
            }
        }

        // Disposal happens outside the lock and applies to any claim, current or not.
        claim.Dispose();
    }

    /// <summary>
    /// Cancel whichever warming is still in flight, unless it is warming <paramref name="turnKey"/>.
    /// </summary>
    public void CancelUnlessWarming(string? turnKey)
    {
        lock (_gate)
        {
            // A null turn key never matches, so any in-flight warming is cancelled.
            bool isTheTurn = turnKey is not null && string.Equals(turnKey, _key, StringComparison.Ordinal);

            if (isTheTurn && _inFlight is not null)
            {
                return;
            }

            // Cancel tolerates null, so there is nothing to do when no warming is in flight.
            Cancel(_inFlight);
        }
    }

    /// <summary>
    /// Settle the accounting for the first round of a turn and return the log lines it produces: one when the
    /// round was sent while a warming was still in flight, and one verdict for each landed warming not yet
    /// observed that shares the round's key. Each landed warming gets its verdict once.
    /// </summary>
    public IReadOnlyList<string> ObserveFirstRound(WarmPrefix round, int? cacheRead)
    {
        var verdicts = new List<string>();

        lock (_gate)
        {
            // The flag keeps this line to one per claim however many first rounds arrive while it
            // is in flight.
            if (_inFlight is not null && !_outrunByItsTurn)
            {
                _outrunByItsTurn = true;
                verdicts.Add($"[Prewarm] NOT READ: the turn's first round was sent while the warm of key '{_key}' was still in flight, so the round wrote the prefix itself and the warm writes a second copy.");
            }

            for (var i = 0; i < _landed.Count; i++)
            {
                LandedWarm entry = _landed[i];
                // Matching key means the same model (case-insensitive), effort and chat; whether
                // the digests match is decided in the verdict.
                if (entry.Observed || !entry.Warm.Prefix.SharesTheKeyOf(round)) continue;

                // The record is replaced with a copy because list elements cannot be changed in
                // place; this stops a second verdict.
                _landed[i] = entry with { Observed = true };
                verdicts.Add(FirstRoundVerdict(entry, round, cacheRead ?? 0));
            }
        }

        return verdicts;
    }

    /// <summary>
    /// The verdict on one landed warming: its turn sent a different prefix, sent the same prefix but read none of
    /// it, or read cached tokens of it.
    /// </summary>
    private static string FirstRoundVerdict(LandedWarm warm, WarmPrefix round, int cacheRead)
    {
        // Record inequality compares all five members, so a change in tools or system prompt also
        // counts as a different prefix.
        if (warm.Warm.Prefix != round)
        {
            return $"[Prewarm] NOT READ: the warm of key '{warm.Key}' wrote {warm.Warm.Written} tokens for {warm.Warm.Prefix.Describe()}, and its turn sent {round.Describe()}, so the turn could not read it.";
        }

        if (cacheRead <= 0)
        {
            return $"[Prewarm] NOT READ: the turn's first round sent the prefix the warm of key '{warm.Key}' wrote " +
                   $"({warm.Warm.Written} tokens) and read none of it.";
        }

        return $"[Prewarm] read: the turn's first round read {cacheRead} cached tokens of the {warm.Warm.Written} the warm " +
               $"of key '{warm.Key}' wrote.";
    }

    private void Remember(LandedWarm warm)
    {
        // The same key written twice is the same memory updated, not remembered twice; the oldest entries
        // fall off once the bound is exceeded.
        _landed.RemoveAll(entry => string.Equals(entry.Key, warm.Key, StringComparison.Ordinal));
        _landed.Add(warm);
        if (_landed.Count > RememberedPrefixes)
        {
            // Removal from the front drops the oldest, since new entries are always appended.
            _landed.RemoveRange(0, _landed.Count - RememberedPrefixes);
        }
    }

    private void ForgetPrefixesPast(TimeSpan window)
    {
        var now = DateTime.UtcNow;

        // A landed warming that expired before any turn observed it is named in the log before it is forgotten.
        foreach (LandedWarm exhausted in _landed.FindAll(entry => now - entry.LandedAtUtc >= window && !entry.Observed))
        {
            Vellafen.AddIn.Utils.Logger.Info(
                $"[Prewarm] NOT READ: the warm of key '{exhausted.Key}' wrote {exhausted.Warm.Written} tokens and no " +
                "turn of its conversation started while they were cached.");
        }

        // Observed and unobserved expired entries are both dropped; only the unobserved ones were
        // logged above.
        _landed.RemoveAll(entry => now - entry.LandedAtUtc >= window);
    }

    private static void Cancel(CancellationTokenSource? cts)
    {
        if (cts is null) return;
        try
        {
            // A claim can be disposed by Release while still referenced here, so a disposed source
            // is ignored.
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private sealed record LandedWarm(string Key, DateTime LandedAtUtc, WarmedPrefix Warm, bool Observed);
}
