using Vellafen.AddIn.Core.Bridge;
using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

#nullable enable
namespace Vellafen.AddIn.Core.Chat;

/// <summary>
/// Captures the activity envelopes one turn streams out and seals them into the assistant
/// message's <c>activity</c> record once the turn settles, so the same envelopes can be
/// re-applied on replay.
/// </summary>
/// <remarks>
/// Only whitelisted envelope types and fields are kept. Streaming tokens coalesce into one
/// entry, tool results are captured only once settled, and concept cards keep their
/// metadata without images. Every buffer is capped; past the cap the seal stamps a
/// truncation marker so replay can say plainly that the steps are incomplete.
/// </remarks>
internal static class TurnRecorder
{
    // Schema 2: the `request-cancelled` terminal envelope records that a turn was stopped.
    internal const int SchemaVersion = 2;
    /// <summary>
    /// Counted in UTF-16 chars across all token deltas of one turn, separately from the byte
    /// budgets.
    /// </summary>
    private const int MaxMessageChars = 8000;
    /// <summary>
    /// Capped per turn; once reached, further envelopes only set the truncation flag.
    /// </summary>
    private const int MaxEvents = 1500;
    // Whatever the activity budget leaves below it once the reserve is taken off is kept for
    // the terminal answer, which is the one envelope allowed past the narration budget.
    private const int MaxActivityBytes = 56 * 1024;
    /// <summary>
    /// With 56 KiB total and 12 KiB reserved, narration stops at 44 KiB and only the terminal
    /// answer may use the last 12 KiB.
    /// </summary>
    private const int TerminalReserveBytes = 12 * 1024;
    /// <summary>
    /// Applied in Take to the serialized events array as a whole.
    /// </summary>
    private const int MaxRecordBytes = 60 * 1024;
    /// <summary>
    /// Buffers beyond this are evicted least-recently-touched first, so a turn that never reaches
    /// Take cannot leak.
    /// </summary>
    private const int MaxLiveTurns = 16;
    /// <summary>
    /// Only the most recent 16 seals are remembered; an envelope for an older sealed request could
    /// open a new buffer.
    /// </summary>
    private const int MaxSealedTurns = 16;

    private static readonly IReadOnlyDictionary<string, string[]> Recorded =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["agent-tool"] = new[] { "callId", "round", "index", "tool", "activity", "kind", "state", "bookkeeping", "subject", "document", "planStepId", "startedAt", "endedAt", "failure", "outcome" },
            ["agent-plan"] = new[] { "revision", "steps", "mode" },
            ["agent-outcome"] = new[] { "documents", "committed", "resumeFromStepId" },
            // Streamed tokens are coalesced into one merged entry (see ProjectToken).
            ["agent-token"] = new[] { "delta" },
            ["agent-context-usage"] = new[] { "usedTokens", "windowTokens" },
            ["agent-context-compacted"] = Array.Empty<string>(),
            // Concept cards are stored without their images (see StripConceptImages).
            ["agent-concept-options"] = new[] { "requestId", "brief", "concepts" },
            ["macro-progress"] = new[] { "phase", "message", "error", "conceptCount" },
            ["drawing-progress"] = new[] { "current_step", "code", "params" },
            ["drawing-log"] = new[] { "message", "level", "code", "params" },
            ["drawing-plan"] = new[] { "markdown" },
            ["drawing-standard"] = new[] { "markdown" },
            ["chat-response"] = new[] { "text", "error", "success", "changeVerified", "sources", "upgradeRequired", "limitReached", "dashboardUrl", "code", "params", "handoffMode", "handoffProposed", "findings", "drawingOutcome" },
            ["error"] = new[] { "message", "code", "params", "handoffMode" },
            ["request-cancelled"] = Array.Empty<string>(),
        };

    /// <summary>
    /// Settled tool states. A running snapshot has nothing to close it on replay, so in-flight
    /// snapshots are never captured; only settled ones land.
    /// </summary>
    private static readonly HashSet<string> SettledToolStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "succeeded", "failed", "blocked", "skipped",
    };

    // The concept card fields that survive capture.
    private static readonly string[] ConceptFields =
    {
        "id", "title", "summary", "rationale", "keySpecs", "buildStrategy",
    };

    private const string ToolCallIdField = "callId";
    internal const string ModeField = "mode";
    private const string ToolStateField = "state";

    /// <summary>
    /// The selected concept id, stamped next to the captured <c>concepts</c> on the
    /// <c>agent-concept-options</c> entry; null records that no concept was chosen.
    /// </summary>
    internal const string ConceptDecisionField = "decision";

    private static readonly ConcurrentDictionary<string, Turn> _turns = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, long> _sealed = new(StringComparer.Ordinal);
    /// <summary>
    /// One shared counter orders both buffer touches and seals, so eviction can compare recency
    /// across calls.
    /// </summary>
    private static long _sequence;

    /// <summary>
    /// Opens a buffer for a request sent in a recognised mode and stamps the canonical mode
    /// on it. Requests already sealed are ignored.
    /// </summary>
    public static void Begin(string? requestId, string? mode)
    {
        // A sealed request is never reopened, so a late Begin after Take cannot resurrect the
        // buffer.
        if (requestId is not { Length: > 0 } id || _sealed.ContainsKey(id))
        {
            return;
        }
        // Only recognised modes get a buffer, and the canonical spelling travels with the run.
        if (!VellafenModes.TryParse(mode, out var canonical))
        {
            return;
        }
        var turn = new Turn { LastTouch = Interlocked.Increment(ref _sequence) };
        // GetOrAdd may return a buffer that early events already created; only a newly inserted
        // one triggers eviction.
        var entry = _turns.GetOrAdd(id, turn);
        if (ReferenceEquals(entry, turn))
        {
            // Runs only when this call inserted the buffer, which is the one moment the live count
            // can grow.
            EvictOldestExcept(id);
        }
        // The mode is stamped under the buffer's lock because Append and Take read the same object
        // on other threads.
        lock (entry)
        {
            entry.Mode = canonical;
        }
    }

    /// <summary>Records one settled activity envelope's journal metadata.</summary>
    public static void Record(BridgeEnvelope? envelope)
    {
        if (envelope is null)
        {
            return;
        }
        Append(envelope.RequestId, envelope.Type, envelope.Payload, createIfMissing: true);
    }

    private static void Append(string? requestId, string? type, JObject? payload, bool createIfMissing)
    {
        // The terminal answer is the one envelope allowed past the activity cap: Take
        // reserves the room for it, and dropping it would seal a turn with no answer to
        // replay at all.
        var terminal = !createIfMissing;
        if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(type))
        {
            return;
        }
        // A run already consumed into a sealed message takes no more events.
        if (_sealed.ContainsKey(requestId))
        {
            return;
        }
        // Types outside the whitelist are dropped silently and do not set the truncation flag.
        if (!Recorded.TryGetValue(type, out var fields))
        {
            return;
        }
        try
        {
            Turn turn;
            if (createIfMissing)
            {
                // Events arriving before Begin need somewhere to land; if no Take ever
                // happens, the LRU eviction below ages the buffer out.
                if (!_turns.TryGetValue(requestId, out turn!))
                {
                    var incoming = new Turn { LastTouch = Interlocked.Increment(ref _sequence) };
                    turn = _turns.GetOrAdd(requestId, incoming);
                    if (ReferenceEquals(turn, incoming))
                    {
                        // Runs only when this call actually created the buffer.
                        EvictOldestExcept(requestId);
                    }
                }
            }
            else if (!_turns.TryGetValue(requestId, out turn!))
            {
                // No buffer for the terminal answer: a fresh one here would outlive the Take
                // and sit until LRU eviction.
                return;
            }
            lock (turn)
            {
                // Each append refreshes recency, so an active turn is not the eviction victim.
                turn.LastTouch = Interlocked.Increment(ref _sequence);
                // Narration leaves the terminal reserve untouched.
                var budget = terminal ? MaxActivityBytes : MaxActivityBytes - TerminalReserveBytes;
                // A full buffer is marked truncated here even for the terminal answer, which is
                // then lost.
                if (turn.Events.Count >= MaxEvents || turn.Bytes >= budget)
                {
                    turn.Truncated = true;
                    return;
                }
                // A token merged into the previous entry returns null here after already updating
                // Bytes inside ProjectToken.
                var entry = Project(type, payload, fields, turn);
                if (entry is null)
                {
                    return;
                }
                var size = SizeOf(entry);
                // Only the first matching entry is replaced, which keeps one entry per plan,
                // outcome or tool callId.
                var supersede = turn.Events.FindIndex(existing => Supersedes(entry, existing));
                // A superseded entry's size is credited back, so repeated plan revisions don't
                // double-count bytes.
                var freed = supersede >= 0 ? SizeOf(turn.Events[supersede]) : 0;
                // The terminal answer skips this post-size check, so it can push Bytes past the
                // total budget; Take's record cap bounds the result.
                if (!terminal && turn.Bytes - freed + size > budget)
                {
                    turn.Truncated = true;
                    return;
                }
                turn.Bytes += size - freed;
                if (supersede >= 0)
                {
                    turn.Events[supersede] = entry;
                }
                else
                {
                    turn.Events.Add(entry);
                }
            }
        }
        catch (Exception ex)
        {
            // Observability only - a capture fault must never touch the turn it mirrors.
            Utils.Logger.Warn($"[TurnRecorder] record failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Stamps the decision onto the last captured concept-options entry without closing the
    /// capture. An empty id records that no concept was chosen.
    /// </summary>
    public static void NoteConceptDecision(string? requestId, string? selectedConceptId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }
        if (!_turns.TryGetValue(requestId, out var turn))
        {
            return;
        }
        try
        {
            lock (turn)
            {
                // Only the newest concept-options entry is stamped; with none captured, the
                // decision is dropped.
                if (turn.Events.LastOrDefault(e => string.Equals(e.Value<string>("t"), "agent-concept-options", StringComparison.Ordinal))?["p"] is JObject payload)
                {
                    // The payload is edited in place without updating Bytes, so the stamp isn't
                    // counted toward the budget.
                    payload[ConceptDecisionField] = string.IsNullOrWhiteSpace(selectedConceptId)
                        ? JValue.CreateNull()
                        : new JValue(selectedConceptId);
                }
            }
        }
        catch (Exception ex)
        {
            // Observability only - a capture fault must never touch the turn it mirrors.
            Utils.Logger.Warn($"[TurnRecorder] concept decision failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Replaces the captured concept options' cards with the settled deck's, stripped of
    /// their images.
    /// </summary>
    public static void NoteConceptsSettled(string? requestId, JArray? cards)
    {
        // Unlike Append, this never creates a buffer; a request without a live buffer is ignored.
        if (string.IsNullOrWhiteSpace(requestId) || !_turns.TryGetValue(requestId, out var turn))
        {
            return;
        }
        try
        {
            lock (turn)
            {
                if (turn.Events.LastOrDefault(e => string.Equals(e.Value<string>("t"), "agent-concept-options", StringComparison.Ordinal))?["p"] is JObject payload)
                {
                    // Replaces the array without re-measuring Bytes; a non-array argument stores
                    // an empty list.
                    payload["concepts"] = StripConceptImages(cards);
                }
            }
        }
        catch (Exception ex)
        {
            // Observability only - a capture fault must never touch the turn it mirrors.
            Utils.Logger.Warn($"[TurnRecorder] settled concepts failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Appends the terminal answer, seals the request and returns the captured activity as
    /// the message's <c>activity</c> record, or null when there is nothing to persist.
    /// Call once per turn, at settle: Take retires the buffer.
    /// </summary>
    public static JObject? Take(string? requestId, string? terminalType = null, JObject? terminalPayload = null)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return null;
        }
        // Null or blank terminal arguments make this a no-op, so Take also works with no answer.
        Append(requestId, terminalType, terminalPayload, createIfMissing: false);
        // Marked before the take, not after: a late envelope racing ahead of the release must
        // find the seal already closed, or it would resurrect the buffer.
        Seal(requestId);
        // A second Take, or a Take after Discard or eviction, finds no buffer and returns null.
        if (!_turns.TryRemove(requestId, out var turn))
        {
            return null;
        }
        lock (turn)
        {
            // An empty capture persists nothing, even if the buffer was marked truncated.
            if (turn.Events.Count == 0)
            {
                return null;
            }
            var events = turn.Events;
            var truncated = turn.Truncated;
            // Per-event budgets bound each envelope, never their sum, so the record still has
            // to fit its own cap. Events ahead of the last one are dropped, sparing the last,
            // and the record is marked truncated.
            while (events.Count > 1 && SizeOfRecord(events) > MaxRecordBytes)
            {
                // Removes the second-to-last entry, so the final event survives and older ones are
                // dropped newest first.
                events.RemoveAt(events.Count - 2);
                truncated = true;
            }
            var record = new JObject
            {
                ["v"] = SchemaVersion,
                ["events"] = new JArray(events.Cast<object>().ToArray()),
            };
            if (truncated)
            {
                record["truncated"] = true;
            }
            if (turn.Mode is not null)
            {
                // Buffers created by events that arrived without Begin carry no mode and omit this
                // field.
                record[ModeField] = turn.Mode;
            }
            return record;
        }
    }

    /// <summary>
    /// The terminal answer a captured run carries - its last <c>chat-response</c>
    /// envelope's payload - or null when the run never settled into one.
    /// </summary>
    public static JObject? TerminalAnswerOf(JObject? run) =>
        (run?["events"] as JArray)?
            .OfType<JObject>()
            .LastOrDefault(e => string.Equals(e.Value<string>("t"), "chat-response", StringComparison.Ordinal))?["p"]
            as JObject;

    /// <summary>
    /// Whether a captured run ended with a <c>request-cancelled</c> envelope, i.e. the turn
    /// was stopped rather than settling on its own.
    /// </summary>
    public static bool WasStopped(JObject? run)
    {
        // Only the final event counts as a Stop.
        var events = run?["events"] as JArray;
        // A cancel anywhere but the last position does not count.
        return events is { Count: > 0 } && string.Equals(events.Last?.Value<string>("t"), "request-cancelled", StringComparison.Ordinal);
    }

    /// <summary>Drops a request's buffer without persisting it and seals the request.</summary>
    public static void Discard(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }
        _turns.TryRemove(requestId, out _);
        // Sealing after removal still blocks late envelopes from recreating the buffer.
        Seal(requestId);
    }

    internal static bool IsSealedForTests(string requestId) => _sealed.ContainsKey(requestId);

    /// <summary>
    /// Marks a request's recording consumed and remembers it across a bounded window, so a
    /// late envelope cannot re-invent the buffer that was just released.
    /// </summary>
    private static void Seal(string requestId)
    {
        // Reassigning an already-sealed id refreshes its recency rather than adding a second
        // entry.
        _sealed[requestId] = Interlocked.Increment(ref _sequence);
        while (_sealed.Count > MaxSealedTurns)
        {
            // Evict the oldest seal by recency key.
            var oldest = "";
            var oldestKey = long.MaxValue;
            foreach (var kv in _sealed)
            {
                if (kv.Value < oldestKey)
                {
                    oldestKey = kv.Value;
                    oldest = kv.Key;
                }
            }
            // Stops on a lost removal race to avoid spinning; the count may briefly exceed the
            // cap.
            if (oldest.Length == 0 || !_sealed.TryRemove(oldest, out _))
            {
                break;
            }
        }
    }

    internal static void ResetForTests()
    {
        _turns.Clear();
        _sealed.Clear();
    }

    internal static int LiveTurnCount => _turns.Count;
    internal static int MaxLiveTurnsForTests => MaxLiveTurns;

    /// <summary>
    /// Whether a newly captured envelope should replace an earlier one of the same type in a
    /// turn. Plans and outcomes keep only the newest; tool steps supersede per callId, so a
    /// step's snapshots stay one entry. Distinct callIds, id-less tool envelopes and all other
    /// types never supersede.
    /// </summary>
    private static bool Supersedes(JObject entry, JObject existing)
    {
        // Comparison is by the stored type tag, so only entries of the same type can replace each
        // other.
        var type = entry.Value<string>("t");
        if (!string.Equals(type, existing.Value<string>("t"), StringComparison.Ordinal))
        {
            return false;
        }
        if (string.Equals(type, "agent-plan", StringComparison.Ordinal)
            || string.Equals(type, "agent-outcome", StringComparison.Ordinal))
        {
            return true;
        }
        if (string.Equals(type, "agent-tool", StringComparison.Ordinal))
        {
            // A tool snapshot without callId is always appended rather than merged.
            var callId = entry["p"]?[ToolCallIdField]?.ToString();
            if (!string.IsNullOrEmpty(callId))
            {
                return string.Equals(callId, existing["p"]?[ToolCallIdField]?.ToString(), StringComparison.Ordinal);
            }
        }
        return false;
    }

    /// <summary>
    /// The stored projection of one envelope, or null to capture nothing - settled
    /// tool snapshots keep only the whitelisted fields, and tokens enter through
    /// ProjectToken's coalescing cap.
    /// </summary>
    private static JObject? Project(string type, JObject? payload, string[] fields, Turn turn)
    {
        if (string.Equals(type, "agent-token", StringComparison.Ordinal))
        {
            return ProjectToken(payload, turn);
        }
        if (string.Equals(type, "agent-tool", StringComparison.Ordinal))
        {
            // Running snapshots return null before projection, so they never land or consume
            // budget.
            if (!SettledToolStates.Contains(payload?[ToolStateField]?.ToString() ?? string.Empty))
            {
                return null;
            }
        }
        var projected = new JObject();
        if (payload is not null)
        {
            foreach (var field in fields)
            {
                var value = payload[field];
                // JSON nulls are omitted along with absent fields, so replay can't tell the two
                // apart.
                if (value is not null && value.Type != JTokenType.Null)
                {
                    // DeepClone copies the value so later edits to the live payload do not change
                    // the captured entry.
                    projected[field] = string.Equals(field, "concepts", StringComparison.Ordinal)
                        ? StripConceptImages(value)
                        : value.DeepClone();
                }
            }
        }
        return new JObject { ["t"] = type, ["p"] = projected };
    }

    /// <summary>
    /// Token deltas merge into the trailing token entry when there is one, so consecutive
    /// deltas are stored as a single event. The total captured characters are capped.
    /// </summary>
    private static JObject? ProjectToken(JObject? payload, Turn turn)
    {
        var delta = payload?["delta"]?.ToString();
        if (string.IsNullOrEmpty(delta))
        {
            return null;
        }
        // Once the cap is reached, every later delta only re-flags truncation.
        if (turn.MessageChars >= MaxMessageChars)
        {
            turn.Truncated = true;
            return null;
        }
        if (turn.MessageChars + delta.Length > MaxMessageChars)
        {
            // Keeps exactly the remaining room: with 7990 chars used, a 25-char delta is cut to
            // 10.
            delta = delta.Substring(0, MaxMessageChars - turn.MessageChars);
            turn.Truncated = true;
        }
        turn.MessageChars += delta.Length;
        var last = turn.Events.Count > 0 ? turn.Events[turn.Events.Count - 1] : null;
        // Merges only into a token entry at the tail; a token arriving after any other event
        // starts a new entry.
        if (last is not null
            && string.Equals(last.Value<string>("t"), "agent-token", StringComparison.Ordinal)
            && last["p"] is JObject lastPayload)
        {
            lastPayload["delta"] = lastPayload.Value<string>("delta") + delta;
            // Bytes grows by the delta's UTF-8 length, not by the entry's re-serialized size, so
            // escaping overhead goes uncounted.
            turn.Bytes += Encoding.UTF8.GetByteCount(delta);
            return null;
        }
        return new JObject
        {
            ["t"] = "agent-token",
            ["p"] = new JObject { ["delta"] = delta },
        };
    }

    private static JArray StripConceptImages(JToken? concepts)
    {
        // Anything other than an array yields an empty array.
        var stripped = new JArray();
        if (concepts is not JArray cards)
        {
            return stripped;
        }
        foreach (var card in cards.OfType<JObject>())
        {
            var bare = new JObject();
            foreach (var field in ConceptFields)
            {
                var value = card[field];
                if (value is not null && value.Type != JTokenType.Null)
                {
                    bare[field] = value.DeepClone();
                }
            }
            // Metadata survives, pixels do not.
            bare["renderUnavailable"] = true;
            stripped.Add(bare);
        }
        return stripped;
    }

    private static int SizeOf(JObject entry) =>
        Encoding.UTF8.GetByteCount(entry.ToString(Formatting.None));

    private static int SizeOfRecord(List<JObject> events) =>
        Encoding.UTF8.GetByteCount(new JArray(events.Cast<object>().ToArray()).ToString(Formatting.None));

    private static void EvictOldestExcept(string keep)
    {
        // Scans and sorts all buffers on every pass; cheap only because the cap is small.
        while (_turns.Count > MaxLiveTurns)
        {
            // The turn just created is never the victim.
            var victim = _turns
                .Where(kv => !string.Equals(kv.Key, keep, StringComparison.Ordinal))
                .OrderBy(kv => kv.Value.LastTouch)
                .Select(kv => kv.Key)
                .FirstOrDefault();
            // A lost removal race ends the loop rather than retrying, so the count can stay above
            // the cap briefly.
            if (victim is null || !_turns.TryRemove(victim, out _))
            {
                break;
            }
        }
    }

    private sealed class Turn
    {
        /// <summary>
        /// Mutated only under the Turn's own lock; the dictionaries protect membership, not
        /// contents.
        /// </summary>
        public readonly List<JObject> Events = new();
        public int MessageChars;
        public int Bytes;
        public bool Truncated;
        public long LastTouch;

        /// <summary>
        /// The canonical mode the run was Begun under, stamped onto the sealed record.
        /// Null for runs never Begun with a recognised mode.
        /// </summary>
        public string? Mode;
    }
}
