using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What one turn spent, gathered once and told once.
///
/// <para>A turn is rounds of "ask the model, get tool calls back" until the model stops asking.
/// Every round rebuilds its request from scratch — the system prompt, the tool list, and the whole
/// conversation so far — so a round's real cost is set by the model's METERS and nothing else. Counting
/// WIRE MESSAGES while treating the meters as context noise reports the size of the havoc and
/// stays blind to when the bill spikes. This tallies the bill: tokens read and written, wall time on
/// each side, and the shape of the round — inference followed by execution followed by the next
/// inference — which is where an efficiency problem shows.</para>
///
/// <para>Cache READ, cache WRITE and plain INPUT are different quantities and are never summed
/// into one "input" figure. A write is charged once at a premium; a read is a grant while the
/// cache holds and -- as this client found once the prompt cache shipped -- full price again
/// after the provider's lifetime lapses. Folding either into input would turn the caching that
/// MAKES the outage thesis tell a story into the thing it was shown NOT to be. <see cref="Round"/> reads
/// the wire's usage report exactly as the provider priced it: Bedrock Converse reports input
/// exclusive of both cache legs; Vertex Anthropic reports SOLIDWORKS-visible input
/// INCLUSIVE of them; Vertex Gemini reports exclusive input with <c>cached_content_token_count</c>
/// as a documented SUBSET of that exclusive field. Every route then settles to the same
/// telemetry contract: input/cache fields exclusive, total prompt inclusive — without test code
/// reimplementing the settlement and masking a production drift.</para>
/// </summary>
public sealed class TurnEconomy
{
    public const string LinePrefix = "[TurnEconomy]";

    // How many calls each dispatched round carried, in order.
    private readonly List<int> _callsPerRound = [];

    public int Rounds { get; private set; }

    public long CacheWriteTokens { get; private set; }
    public long CacheReadTokens { get; private set; }
    public long OutputTokens { get; private set; }

    /// <summary>Prefix tokens the wire had ALREADY cached that a later round paid for again —
    /// the figure a cache-breakpoint placement that moved every round drives toward its own
    /// billed input. The first write of a prefix is never counted; only its re-write.</summary>
    public long TokensReBought { get; private set; }

    /// <summary>In how many rounds the re-write figure above is non-zero.</summary>
    public int PrefixReBuys { get; private set; }

    public long ModelMs { get; private set; }
    public long HostMs { get; private set; }

    /// <summary>The largest prompt this turn was asked with. One of these is what an oversized
    /// round trip means, and it is the number that names whether a gateway is hitting a wall.</summary>
    public int PeakPromptTokens { get; private set; }

    /// <summary>The most image blocks any round of this turn actually put on the wire. Once
    /// bounded by persisting the bytes instead of an id inline; this stays as the witness that
    /// such growth is SEEN per round rather than only discovered when a size cap regresses.</summary>
    public int PeakImagesOnTheWire { get; private set; }

    public int CallsDispatched { get; private set; }
    public int CallsFailed { get; private set; }

    /// <summary>Never sent at all, because a call ahead of them had failed.</summary>
    public int CallsSkipped { get; private set; }

    /// <summary>The shape that has no defence in it: a whole round bought for a single call. Three of
    /// those is three inferences where one answer would have done.</summary>
    public int RoundsCarryingOneCall => _callsPerRound.Count(calls => calls == 1);

    /// <summary>The input tokens billed through the prompt cache: those written to it plus
    /// those read from it. The two meter LEGS stay what they measure.</summary>
    public long BilledInputTokens => CacheWriteTokens + CacheReadTokens;

    public int CallsWasted => CallsFailed + CallsSkipped;

    /// <param name="promptTokens">the provider's real input total for this round, cached legs included.</param>
    /// <param name="cacheWrite">this response's cache creation tokens.</param>
    /// <param name="cacheRead">this response's cache read tokens.</param>
    /// <param name="output">GENERATION tokens, priced higher than input and halting at the cap.</param>
    /// <param name="reBoughtTokens">
    /// Prefix tokens the wire had already cached that this round paid to write again,
    /// at the write rate.
    /// </param>
    /// <param name="elapsedMs">wall time this round spent waiting on the wire — the model side of the split
    /// <see cref="Dispatched"/>' <paramref name="hostMs"/> states.</param>
    public void Round(
        int promptTokens, int? cacheWrite, int? cacheRead, int? output,
        int reBoughtTokens, long elapsedMs)
    {
        Rounds++;
        // Missing or negative meter readings add nothing, so one bad report cannot lower a running
        // total.
        CacheWriteTokens += Math.Max(0, cacheWrite ?? 0);
        CacheReadTokens  += Math.Max(0, cacheRead  ?? 0);
        OutputTokens     += Math.Max(0, output     ?? 0);
        ModelMs          += Math.Max(0L, elapsedMs);
        // The peak takes the raw prompt total, so a negative value never raises it and a missing
        // cache report does not change it.
        PeakPromptTokens =  Math.Max(PeakPromptTokens, promptTokens);

        // Only rounds that actually re-wrote a cached prefix count toward PrefixReBuys.
        if (reBoughtTokens <= 0)
            return;

        PrefixReBuys++;
        TokensReBought += reBoughtTokens;
    }

    /// <param name="calls">host calls dispatched in this round.</param>
    /// <param name="failed">calls that reached the host and failed.</param>
    /// <param name="skipped">never reached, because a call ahead of them in its round had failed.</param>
    /// <param name="hostMs">wall time blocked across the host's transport boundary this round —
    /// the SOLIDWORKS half of the split <see cref="Round"/>' <paramref name="elapsedMs"/> states.</param>
    public void Dispatched(int calls, int failed, int skipped, long hostMs)
    {
        // The raw count is recorded per round even when negative, so RoundsCarryingOneCall sees
        // exactly what was passed in.
        _callsPerRound.Add(calls);
        CallsDispatched += Math.Max(0, calls);
        CallsFailed     += Math.Max(0, failed);
        CallsSkipped    += Math.Max(0, skipped);
        HostMs          += Math.Max(0L, hostMs);
    }

    public void ImagesOnTheWire(int images) =>
        PeakImagesOnTheWire = Math.Max(PeakImagesOnTheWire, images);

    /// <summary>The single line the turn pipeline writes. Every field a cost comparison reads
    /// is on it, so an A/B is two greps of one log and not a re-derivation from counters.</summary>
    public string Describe() =>
        $"{LinePrefix} rounds={Rounds} billedInput={BilledInputTokens} cacheWrite={CacheWriteTokens} " +
        $"cacheRead={CacheReadTokens} output={OutputTokens} reBought={TokensReBought} " +
        $"prefixReBuys={PrefixReBuys} peakPromptTokens={PeakPromptTokens} " +
        $"peakImagesOnTheWire={PeakImagesOnTheWire} calls={CallsDispatched} failed={CallsFailed} " +
        $"skipped={CallsSkipped} roundsCarryingOneCall={RoundsCarryingOneCall} " +
        $"modelMs={ModelMs} hostMs={HostMs}";

    /// <summary>The findings that are not secondary, each stated WITH its number so a reader
    /// never has to reconstruct which part of the turn it was blaming. Empty when there is nothing
    /// to say, which is a real answer and not an error.</summary>
    public string Verdict()
    {
        var findings = new List<string>();

        if (PrefixReBuys > 0)
            findings.Add($"{TokensReBought} token(s) re-bought across {PrefixReBuys} prefix re-buy(s) — bytes the " +
                         "wire had already cached, paid for again at the write rate");

        if (RoundsCarryingOneCall > 0)
            findings.Add($"{RoundsCarryingOneCall} of {Rounds} round(s) carried one tool call, so each paid a whole " +
                         "model round trip for one host call");

        if (CallsWasted > 0)
            findings.Add($"{CallsWasted} call(s) reached the host and produced nothing " +
                         $"({CallsFailed} failed, {CallsSkipped} skipped behind a failure)");

        // HostMs is never negative here, so only ModelMs > 0 gates this; for example 3000 host ms
        // against 1000 model ms reports 75%.
        if (ModelMs > 0 && HostMs >= 0)
            findings.Add($"SolidWorks was {100.0 * HostMs / Math.Max(1, ModelMs + HostMs):0.#}% of the turn; the rest " +
                         "was the model and the wire");

        // An empty finding list still produces a line, so the log always has one verdict per turn.
        return findings.Count == 0
            ? $"{LinePrefix} nothing measured this turn."
            : $"{LinePrefix} " + string.Join("; ", findings) + ".";
    }
}
