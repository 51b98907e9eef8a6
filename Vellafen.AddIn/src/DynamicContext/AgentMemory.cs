using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext {
    /// <summary>
    /// Persistent memory for Agent Mode. It preserves the model conversation between user
    /// prompts, the entities the user has discussed, and the last features touched by the agent.
    /// </summary>
    /// <remarks>
    /// <para>Concurrency: every public member takes the per-instance lock, and the snapshot
    /// methods return a COPY rather than a view of the stored collections.</para>
    /// </remarks>
    public sealed class AgentMemory {
        /// <summary>How many distinct entities are remembered at once.</summary>
        public const int MaxKnownEntities = 256;

        /// <summary>How many recently modified features are remembered.</summary>
        public const int MaxModifiedEntries = 64;

        private readonly object _lock = new();

        private readonly List<ModelMessage> _history = new();

        /// <summary>
        /// Insertion order of known entities: the last node is the most recently discussed and the
        /// first is the next to be evicted once MaxKnownEntities is reached.
        /// </summary>
        private readonly LinkedList<string> _knownEntityOrder = new();

        /// <summary>
        /// Maps each entity key to its node in _knownEntityOrder so a re-mention can move it to the
        /// tail in constant time. Keys compare case-insensitively, so "Boss1" and "boss1" are one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<string>> _knownEntityNodes =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The description per entity key. It holds the same key set as _knownEntityNodes, and
        /// every add or evict must update all three entity collections together.
        /// </summary>
        private readonly Dictionary<string, string> _knownEntityValues =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Recency order of modified features, with the oldest first and the most recently touched
        /// last. Capped at MaxModifiedEntries.
        /// </summary>
        private readonly LinkedList<string> _modifiedOrder = new();

        /// <summary>
        /// Node lookup for _modifiedOrder, case-insensitive like the entity maps, so that
        /// re-touching a feature moves its existing node rather than adding a duplicate.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<string>> _modifiedNodes =
            new(StringComparer.OrdinalIgnoreCase);

        // The prefix the latest history was composed under, or null when none was declared.
        // Cleared by Reset, ClearHistory and TruncateBeforeUserTurn.
        private ChatPrefix _prefix;

        /// <summary>
        /// The model id the stored reasoning was last replayed for. Null after a clear or reset, so
        /// the next ReplayReasoningOn call always counts as a model change.
        /// </summary>
        private string _reasoningAuthor;

        /// <summary>
        /// The most recent turn's observation summary, kept so it can be passed on to the
        /// next iteration. Checked against <see cref="LastTurnObservationsGoal"/> before use.
        /// </summary>
        public string LastTurnObservationsSummary { get; set; }
        /// <summary>The goal text the captured <see cref="LastTurnObservationsSummary"/> was built for.</summary>
        public string LastTurnObservationsGoal { get; set; }

        /// <summary>
        /// The observation summary of the run before the last one.
        /// </summary>
        public string PriorGoalObservationsSummary { get; set; }
        /// <summary>Goal text the captured <see cref="PriorGoalObservationsSummary"/> was built for.</summary>
        public string PriorGoalObservationsGoal { get; set; }

        /// <summary>
        /// The conversation as a fresh copy, in the order it happened. This copies the list but
        /// not the message objects.
        /// </summary>
        public IReadOnlyList<ModelMessage> SnapshotHistory() {
            lock (_lock) {
                // Re-paired on READ as well, not only on write, so that a history mutated in
                // place after it was stored never reaches a request with an unpaired tool_use.
                var result = ToolPairing.Repair(
                    new List<ModelMessage>(_history),
                    out var missingToolResults, out var unmatchedToolResults);
                // The store is rewritten only when the repair actually changed something, so a
                // healthy history is never replaced on a read.
                if (missingToolResults > 0 || unmatchedToolResults > 0) {
                    Vellafen.AddIn.Utils.Logger.Warn(
                        $"[Agent] Stored history was repaired on read: synthesized {missingToolResults} missing tool_result " +
                        $"block(s), dropped {unmatchedToolResults} unmatched one(s). Something mutated the history in place after " +
                        "it passed the write door.");
                    _history.Clear();
                    _history.AddRange(result);
                }
                return result;
            }
        }

        /// <summary>True once the user has completed at least one turn.</summary>
        public bool HasHistory {
            get {
                lock (_lock) {
                    return _history.Count > 0;
                }
            }
        }

        /// <summary>Number of messages currently forming the conversation history.</summary>
        public int HistoryCount {
            get {
                lock (_lock) {
                    return _history.Count;
                }
            }
        }

        /// <summary>
        /// Replaces the whole history with the given messages. Used by background history
        /// compaction, which rewrites a long conversation as a condensed set of messages.
        /// </summary>
        public void ReplaceHistory(IEnumerable<ModelMessage> messages) {
            // The bare form records no prefix, which clears whatever the store held.
            ReplaceHistory(messages, composedUnder: null);
        }

        // The prefix the stored history was composed under, or null when none has been declared.
        internal ChatPrefix Prefix {
            get {
                lock (_lock) {
                    return _prefix;
                }
            }
        }

        /// <summary>
        /// Replaces the whole history and records the prefix it was composed under.
        /// </summary>
        /// <param name="messages">The new history. It is repaired for tool pairing before it
        /// is stored.</param>
        /// <param name="composedUnder">The prefix the history was composed under, or
        /// <see langword="null"/> when none was declared.</param>
        internal void ReplaceHistory(
            IEnumerable<ModelMessage> messages, ChatPrefix composedUnder) {
            if (messages == null) {
                throw new ArgumentNullException(nameof(messages));
            }
            lock (_lock) {
                // Clear runs before the repair call inside the lock, but messages.ToList()
                // enumerates the caller's sequence after the clear. A sequence produced lazily
                // from this same history would come out empty.
                _history.Clear();
                // Repaired at the door, so the pairing invariant does not depend on the caller.
                _history.AddRange(ToolPairing.Repair(
                    messages.ToList(),
                    out _, out _));
                _prefix = composedUnder;
            }
        }

        /// <summary>
        /// Leaves the stored history so that a request to <paramref name="modelId"/> carries no
        /// reasoning from another model, and does nothing when it does not have to.
        /// </summary>
        /// <returns>How many messages carrying reasoning were stripped. Zero means the stored
        /// history is unchanged.</returns>
        public int ReplayReasoningOn(string modelId) {
            if (string.IsNullOrWhiteSpace(modelId)) {
                throw new ArgumentException("A model id is required.", nameof(modelId));
            }
            lock (_lock) {
                // The comparison is case-insensitive, so model ids that differ only in case count
                // as the same author and keep their reasoning.
                var crosses = !string.Equals(_reasoningAuthor, modelId, StringComparison.OrdinalIgnoreCase);
                // Recorded before the early returns, so the next call compares against this model
                // even when nothing was stripped.
                _reasoningAuthor = modelId;
                if (!crosses) {
                    return 0;
                }
                // When no message carries reasoning, the history is left untouched and 0 is
                // returned even though the author changed.
                var carried = _history.Count(ReplayedReasoning.Carries);
                if (carried == 0) {
                    return 0;
                }
                var stripped = ReplayedReasoning.Strip(_history);
                _history.Clear();
                // Stripping can empty or remove messages, so the tool-use/tool-result pairing is
                // restored before the result is stored.
                _history.AddRange(ToolPairing.Repair(stripped, out _, out _));
                return carried;
            }
        }

        /// <summary>Records a finished exchange (the user's request followed by the assistant's answer).</summary>
        public void AnswerWithHostTurn(string request, string transcript) {
            lock (_lock) {
                this.AnswerLocked(request, transcript);
            }
        }

        /// <summary>
        /// Appends the transcript to the plain-text assistant answer at the tail of the history,
        /// or records a new exchange when there is none.
        /// </summary>
        public void ExtendTheLastAnswer(string request, string transcript) {
            lock (_lock) {
                var last = LastAnswerLocked();
                if (last != null) {
                    // The new text becomes one more part of the same assistant message, so the
                    // tail stays a single answer and no new exchange is started.
                    var updated = new List<ModelPart>(last.Parts) { ModelPart.OfText(transcript) };
                    _history[_history.Count - 1] = ModelMessage.From(ModelRole.Assistant, updated);
                    return;
                }

                this.AnswerLocked(request, transcript);
            }
        }

        /// <summary>
        /// Replaces the plain-text assistant answer at the tail of the stored history with a
        /// replacement transcript. Unlike <see cref="ExtendTheLastAnswer"/>, this one REPLACES.
        /// When the tail is not a plain-text assistant answer, the replacement is appended as a
        /// new assistant message.
        /// </summary>
        public void ReplaceTheLastAnswer(string transcript) {
            lock (_lock) {
                var replacement = ModelMessage.From(
                    ModelRole.Assistant,
                    new List<ModelPart> { ModelPart.OfText(transcript) });
                if (LastAnswerLocked() != null) {
                    _history[_history.Count - 1] = replacement;
                    return;
                }
                _history.Add(replacement);
            }
        }

        private ModelMessage LastAnswerLocked() {
            if (_history.Count > 0) {
                var candidate = this._history[this._history.Count - 1];
                // Only an assistant message with no tool-call parts counts as a plain answer.
                // Extending or replacing a tool-call message would break its pairing with the
                // following tool result.
                if (candidate != null && candidate.Role == ModelRole.Assistant && candidate.Parts.TrueForAll(part => part.ToolCall == null)) {
                    return candidate;
                }
            }
            return null;
        }

        private void AnswerLocked(string request, string transcript) {
            // The request is added only when it is needed to keep user/assistant alternation. When
            // the tail is already a user message, that message is taken as the request and the
            // request argument is ignored.
            if (this._history.Count == 0 || this._history[this._history.Count - 1].Role == ModelRole.Assistant) {
                this._history.Add(ModelMessage.OfUserText(request));
            }

            this._history.Add(ModelMessage.From(
                ModelRole.Assistant,
                new List<ModelPart> { ModelPart.OfText(transcript) }));
        }

        /// <summary>Forgets the entire conversation so the next turn starts fresh.</summary>
        public void ClearHistory() {
            lock (_lock) {
                this._history.Clear();
                _reasoningAuthor = null;
                _prefix = null;
            }
        }

        /// <summary>
        /// Truncates the conversation history so that it ends immediately before the
        /// user turn at zero-based index <paramref name="userTurnIndex"/>. A "user turn" is a
        /// <see cref="ModelRole.User"/> message that carries text and no tool-result blocks.
        /// Every message at or after the matched turn's user message is removed.
        ///
        /// Pass <c>0</c> to clear the whole history.
        ///
        /// Returns the number of messages removed (zero when no match was found — e.g.
        /// the requested index is past the end of the stored user-turn list).
        /// </summary>
        public int TruncateBeforeUserTurn(int userTurnIndex) {
            if (userTurnIndex < 0) {
                throw new ArgumentOutOfRangeException(nameof(userTurnIndex));
            }
            lock (_lock) {
                // Index 0 always clears everything, even an empty history, and returns the prior
                // count. A positive index that has no match returns 0 and changes nothing.
                if (userTurnIndex == 0) {
                    var priorCount = this._history.Count;
                    this._history.Clear();
                    _reasoningAuthor = null;
                    _prefix = null;
                    // The observation summaries belong to the cleared conversation.
                    this.LastTurnObservationsSummary = null;
                    this.LastTurnObservationsGoal = null;
                    this.PriorGoalObservationsSummary = null;
                    this.PriorGoalObservationsGoal = null;
                    return priorCount;
                }

                var currentTurn = 0;
                for (var i = 0; i < this._history.Count; i++) {
                    var msg = this._history[i];
                    // Tool-result user messages and whitespace-only user messages are skipped, so
                    // the index counts only real user prompts. Example: User(text), Assistant,
                    // User(tool_result), User(text) gives turns 0 and 1, and turn 1 is at index 3.
                    if (!IsUserTextTurn(msg)) {
                        continue;
                    }
                    if (currentTurn == userTurnIndex) {
                        // Everything from the matched user message to the end is removed. Example:
                        // with 10 messages and a match at i = 6, four are removed.
                        var removed = this._history.Count - i;
                        this._history.RemoveRange(i, removed);
                        // The history changed, so the recorded prefix no longer applies.
                        _prefix = null;
                        // Re-paired in case the truncation split a tool exchange.
                        var repaired = ToolPairing.Repair(
                            new List<ModelMessage>(this._history),
                            out _, out _);
                        this._history.Clear();
                        this._history.AddRange(repaired);
                        // The observation summaries belong to the rewound branch.
                        this.LastTurnObservationsSummary = null;
                        this.LastTurnObservationsGoal = null;
                        this.PriorGoalObservationsSummary = null;
                        this.PriorGoalObservationsGoal = null;
                        return removed;
                    }
                    currentTurn++;
                }
                return 0;
            }
        }

        /// <summary>
        /// A "user turn" is a <see cref="ModelRole.User"/> message that conveys actual
        /// user intent — i.e. at least one part with non-whitespace text and zero
        /// tool-result payloads.
        /// </summary>
        private static bool IsUserTextTurn(ModelMessage msg) {
            if (msg.Role != ModelRole.User) {
                return false;
            }
            if (msg.Parts == null) {
                return false;
            }
            var hasText = false;
            foreach (var part in msg.Parts) {
                // A single tool-result part disqualifies the whole message, even when it also
                // carries text.
                if (part.ToolResult != null) {
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(part.Text)) {
                    hasText = true;
                }
            }
            return hasText;
        }

        // ---------------------------------------------------------- known entities / modified features

        /// <summary>Every known entity and its human-friendly description (empty string when no description is known).</summary>
        public IReadOnlyDictionary<string, string> SnapshotKnownEntities() {
            lock (_lock) {
                return new Dictionary<string, string>(_knownEntityValues, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The known entities ordered most-recently-discussed first, capped at
        /// <paramref name="maxCount"/>.
        /// </summary>
        /// <remarks>
        /// <see cref="SnapshotKnownEntities"/> returns an unordered dictionary and is used by
        /// callers that do not care about order.
        /// </remarks>
        public IReadOnlyList<KeyValuePair<string, string>> SnapshotKnownEntitiesMostRecentFirst(int maxCount) {
            if (maxCount <= 0) {
                return Array.Empty<KeyValuePair<string, string>>();
            }

            lock (_lock) {
                var ordered = new List<KeyValuePair<string, string>>(
                    Math.Min(maxCount, _knownEntityOrder.Count));
                // Walks backwards from the tail because the tail holds the most recent entity. The
                // TryGetValue guard skips any key whose description is missing.
                for (var node = _knownEntityOrder.Last;
                     node != null && ordered.Count < maxCount;
                     node = node.Previous) {
                    var identifier = node.Value;
                    if (_knownEntityValues.TryGetValue(identifier, out var description)) {
                        ordered.Add(new KeyValuePair<string, string>(identifier, description));
                    }
                }
                return ordered;
            }
        }

        /// <summary>
        /// Features recently modified by the agent, with the most recent first.
        /// </summary>
        public IReadOnlyCollection<string> SnapshotModifiedFeatures() {
            lock (_lock) {
                var result = new List<string>(_modifiedOrder.Count);
                for (var node = _modifiedOrder.Last; node != null; node = node.Previous) {
                    result.Add(node.Value);
                }
                return result;
            }
        }

        /// <summary>
        /// Remembers a host-provided stable entity. It is deliberately NOT a
        /// <see cref="RegisterModified"/> entry. An entity that is already known is left
        /// untouched; a new one is placed at the least-recent end of the list.
        /// </summary>
        public void RegisterPersistedEntity(string key, string description) {
            if (string.IsNullOrWhiteSpace(key)) {
                return;
            }

            lock (_lock) {
                // Unlike RegisterEntityElement, a known key is neither moved nor has its
                // description overwritten, so a persisted registration never bumps recency.
                if (this._knownEntityNodes.ContainsKey(key)) {
                    return;
                }

                // The cap is checked before inserting, so the count never exceeds
                // MaxKnownEntities. The evicted entry is the least recent one, which is taken from
                // the front.
                if (this._knownEntityValues.Count >= MaxKnownEntities) {
                    // Least-recently-discussed entity goes first; see RegisterModified.
                    var oldest = this._knownEntityOrder.First;
                    if (oldest != null) {
                        this._knownEntityOrder.RemoveFirst();
                        this._knownEntityNodes.Remove(oldest.Value);
                        this._knownEntityValues.Remove(oldest.Value);
                    }
                }

                // AddFirst puts the persisted entity at the least-recent end, so it is the first
                // candidate for the next eviction. This can be the entity that was just added.
                var node = this._knownEntityOrder.AddFirst(key);
                this._knownEntityNodes[key] = node;
                this._knownEntityValues[key] = description;
            }
        }

        /// <summary>
        /// Records features the agent has just touched. The list is capped; the oldest entries
        /// are evicted first when the cap is reached.
        /// </summary>
        public void RegisterModified(params string[] identifiers) {
            if (identifiers == null) {
                return;
            }

            lock (_lock) {
                foreach (var raw in identifiers) {
                    if (string.IsNullOrWhiteSpace(raw)) {
                        continue;
                    }

                    // A repeated identifier, including one repeated within the same call, only
                    // moves to the most-recent end and never takes a second slot.
                    if (this._modifiedNodes.TryGetValue(raw, out var existing)) {
                        this._modifiedOrder.Remove(existing);
                        this._modifiedOrder.AddLast(existing);
                        continue;
                    }

                    if (this._modifiedNodes.Count >= MaxModifiedEntries) {
                        var oldest = this._modifiedOrder.First;
                        if (oldest != null) {
                            this._modifiedOrder.RemoveFirst();
                            this._modifiedNodes.Remove(oldest.Value);
                        }
                    }

                    this._modifiedNodes[raw] = this._modifiedOrder.AddLast(raw);
                }
            }
        }

        /// <summary>
        /// Extracts known entities from a raw native tool result and registers them in the
        /// memory.
        /// </summary>
        public void RegisterFromToolResult(string toolResultJson) {
            if (string.IsNullOrWhiteSpace(toolResultJson)) {
                return;
            }

            // Only JsonException is caught. Other failures propagate to the caller.
            try {
                using var document = JsonDocument.Parse(toolResultJson);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) {
                    return;
                }

                // Error envelopes never contribute entities.
                if (root.TryGetProperty("error", out _)) {
                    return;
                }

                var contentRoot = root;
                // A "vellafen" envelope is unwrapped to its object "payload". The marker property's
                // value is not inspected, only its presence.
                if (root.TryGetProperty("vellafen", out _)
                    && root.TryGetProperty("payload", out var payloadProbe)
                    && payloadProbe.ValueKind == JsonValueKind.Object) {
                    contentRoot = payloadProbe;
                }

                // "items" takes priority over "matches". A root that has neither is treated as a
                // single entity.
                if (TryArray(contentRoot, "items", out var items)
                    || TryArray(contentRoot, "matches", out items)) {
                    foreach (var item in items.EnumerateArray()) {
                        RegisterEntityElement(item);
                    }
                } else {
                    RegisterEntityElement(contentRoot);
                }
            } catch (JsonException) {
                // Best-effort extraction; partial or unexpected content is simply ignored.
            }
        }

        /// <summary>Resets the whole memory at once, equivalent to discarding the conversation.</summary>
        public void Reset() {
            lock (_lock) {
                this._history.Clear();
                _reasoningAuthor = null;
                _prefix = null;
                this._knownEntityOrder.Clear();
                this._knownEntityNodes.Clear();
                this._knownEntityValues.Clear();
                this._modifiedOrder.Clear();
                this._modifiedNodes.Clear();
                this.LastTurnObservationsSummary = null;
                this.LastTurnObservationsGoal = null;
                this.PriorGoalObservationsSummary = null;
                this.PriorGoalObservationsGoal = null;
            }
        }

        /// <summary>Counts the user text turns in the stored history.</summary>
        public int CountUserTextTurns() {
            lock (_lock) {
                var count = 0;
                foreach (var msg in this._history) {
                    if (IsUserTextTurn(msg)) {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Forgets just the known-entity list.
        /// </summary>
        public void ClearKnownEntities() {
            lock (_lock) {
                this._knownEntityOrder.Clear();
                this._knownEntityNodes.Clear();
                this._knownEntityValues.Clear();
            }
        }

        /// <summary>Forgets just the modified-features list.</summary>
        public void ClearModifiedFeatures() {
            lock (_lock) {
                this._modifiedOrder.Clear();
                this._modifiedNodes.Clear();
            }
        }

        // ---------------------------------------------------------- superseded observations

        /// <summary>
        /// A notice telling the model which of the stored history's own earlier tool results
        /// have been overtaken by the model's current state.
        /// </summary>
        internal ModelPart SupersededReadsNotice(
            Guid currentModelEpoch, long currentChatEpoch, long currentDocRevision) {
            lock (_lock) {
                return SupersededReads.SinceTheyWereRead(
                    _history,
                    (toolName, json) => CurrentStateSupersededIt(
                        toolName, json, currentModelEpoch, currentChatEpoch, currentDocRevision));
            }
        }

        // A result is stale when its epoch stamp no longer matches: document-state reads are
        // judged against the model epoch and document revision, goal-scoped ones against the
        // chat epoch.
        private static bool CurrentStateSupersededIt(
            string toolName, string json,
            Guid currentModelEpoch, long currentChatEpoch, long currentDocRevision) {
            var docState = AgentToolRegistry.IsDocStateCacheable(toolName);
            var goalScoped = AgentToolRegistry.IsGoalScoped(toolName);
            return (docState && VellafenToolResultEpoch.IsDocStatePayloadStale(json, currentModelEpoch, currentDocRevision))
                || (goalScoped && VellafenToolResultEpoch.IsStaticPayloadStale(json, currentChatEpoch));
        }

        // --------------------------------------------------- registration extraction helpers

        private static bool TryArray(JsonElement root, string name, out JsonElement value) {
            if (root.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array) {
                value = arr;
                return true;
            }

            value = default;
            return false;
        }

        private void RegisterEntityElement(JsonElement item) {
            if (item.ValueKind != JsonValueKind.Object) {
                return;
            }

            var id = ReadString(item, "pid")
                     ?? ReadString(item, "id")
                     ?? ReadString(item, "stableId");
            var name = ReadString(item, "name");
            var type = ReadString(item, "type") ?? ReadString(item, "nodeType");

            // The id properties are tried in order pid, id, stableId. When none is present, the
            // name is used as the key, so two unnamed-id entities with the same name collapse into
            // one entry.
            var key = !string.IsNullOrWhiteSpace(id) ? id : name;
            if (string.IsNullOrWhiteSpace(key)) {
                return;
            }

            // Example: name "Boss1" with type "Extrude" gives "Boss1 (Extrude)". With no name the
            // type alone is used, and with neither the description is "".
            var description = !string.IsNullOrWhiteSpace(name)
                ? string.IsNullOrWhiteSpace(type) ? name : $"{name} ({type})"
                : type ?? "";

            // The lock is taken per element, so a multi-item result is not registered atomically.
            lock (_lock) {
                if (this._knownEntityNodes.TryGetValue(key, out var existing)) {
                    this._knownEntityOrder.Remove(existing);
                    // A re-mentioned entity moves to the most-recent end and its description is
                    // refreshed from the latest result.
                    this._knownEntityOrder.AddLast(existing);
                    this._knownEntityValues[key] = description;
                    return;
                }

                if (this._knownEntityValues.Count >= MaxKnownEntities) {
                    // Least-recently-discussed entity goes first; see RegisterModified.
                    var oldest = this._knownEntityOrder.First;
                    if (oldest != null) {
                        this._knownEntityOrder.RemoveFirst();
                        this._knownEntityNodes.Remove(oldest.Value);
                        this._knownEntityValues.Remove(oldest.Value);
                    }
                }

                var node = this._knownEntityOrder.AddLast(key);
                this._knownEntityNodes[key] = node;
                this._knownEntityValues[key] = description;
            }
        }

        private static string ReadString(JsonElement obj, string property) {
            if (!obj.TryGetProperty(property, out var value)) {
                return null;
            }

            if (value.ValueKind != JsonValueKind.String) {
                return null;
            }

            var text = value.GetString();
            // Whitespace-only strings become null, so the ?? fallbacks in RegisterEntityElement
            // move on to the next property name.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }
}
