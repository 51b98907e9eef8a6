namespace Vellafen.Shared;

/// <summary>
/// Enforces the wire contract that every message carrying tool calls is immediately followed by a
/// message carrying exactly those tool results, with no interleaved User or System messages between
/// the pair.
///
/// Parts are never repaired in place. A call whose answer is gone cannot recover that answer, and a
/// fabricated answer would be worse than an honest one.
/// </summary>
public static class ToolCallPairing
{
    /// <summary>
    /// What stands in for a result whose call is still present but whose result is gone. Names the
    /// situation so the model re-runs the call instead of treating the failure as a fact about the
    /// world.
    /// </summary>
    public const string MissingResultText =
        "Not executed — this call's result is no longer part of the conversation.";

    /// <summary>Prefix for a result whose call is no longer present.</summary>
    public const string StrandedResultPrefix =
        "Result of an earlier tool call that is no longer part of the conversation: ";

    /// <summary>
    /// The caveat that accompanies <see cref="StrandedResultPrefix"/> when a stranded result could not be
    /// reduced to text alone. Reduction keeps the text and drops the rest, so the dropped image or
    /// document blocks are named here.
    /// </summary>
    public static string BinaryPiecesNote(int pieces) =>
        " It also carried " + pieces + " image or document block(s) that cannot be re-stated as text — read or " +
        "capture them again if your next decision depends on what they showed.";

    /// <summary>Counts how far parts deviate from the pairing wire contract.</summary>
    public readonly record struct PairingReport(int UnansweredCalls, int OrphanResults, int BlankIds)
    {
        /// <summary>True when every message carries the contract's shape.</summary>
        public bool IsIntact => UnansweredCalls == 0 && OrphanResults == 0 && BlankIds == 0;
    }

    /// <summary>
    /// Measures parts against the pairing wire contract, without repairing anything.
    /// </summary>
    public static PairingReport Diagnose(IReadOnlyList<ModelMessage> messages)
    {
        if (messages == null || messages.Count == 0) return default;
        int calls = 0, orphans = 0, blank = 0;
        for (int i = 0; i < messages.Count; i++)
        {
            var call = new List<string>();
            // A null message or null part list counts as having no parts.
            foreach (var p in messages[i]?.Parts ?? new List<ModelPart>())
            {
                if (p?.ToolCall is { } tc)
                {
                    // A blank id is counted once, here, and is never looked for in the
                    // neighbouring messages.
                    if (string.IsNullOrEmpty(tc.ToolCallId)) blank++;
                    else call.Add(tc.ToolCallId!);
                }
                else if (p?.ToolResult is { } rr)
                {
                    if (string.IsNullOrEmpty(rr.ToolCallId)) blank++;
                }
            }
            // Only the very next message can answer a call; a result two messages later still
            // counts the call as unanswered.
            var next = ResultIdsIn(i + 1 < messages.Count ? messages[i + 1] : null);
            foreach (var id in call) if (!next.Contains(id)) calls++;
            var prev = CallIdsIn(i > 0 ? messages[i - 1] : null);
            // A result counts as an orphan when the message just before it lacks the matching
            // call, even if that call sits in the same message as the result.
            foreach (var id in ResultIdsIn(messages[i])) if (!prev.Contains(id)) orphans++;
        }
        return new PairingReport(calls, orphans, blank);
    }

    static HashSet<string> ResultIdsIn(ModelMessage? message)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in message?.Parts ?? new List<ModelPart>())
            if (p?.ToolResult is { ToolCallId: { Length: > 0 } id }) ids.Add(id);
        return ids;
    }

    static HashSet<string> CallIdsIn(ModelMessage? message)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in message?.Parts ?? new List<ModelPart>())
            if (p?.ToolCall is { ToolCallId: { Length: > 0 } id }) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// Rebuilds a message list so every message carrying a tool call is immediately followed —
    /// possibly through parts of the same message — by a message carrying every one of its results.
    ///
    /// Works on copies. The caller's messages and their part lists are not mutated.
    /// </summary>
    public static List<ModelMessage> Normalized(IReadOnlyList<ModelMessage> messages) =>
        Normalized(messages, out _, out _);

    /// <summary>
    /// Counts what the rebuild could not pair, for the diagnostics the senders log.
    /// </summary>
    public static List<ModelMessage> Normalized(IReadOnlyList<ModelMessage> messages, out int synthesized, out int stranded)
    {
        synthesized = 0;
        stranded = 0;
        if (messages == null || messages.Count == 0) return [];

        // A shallow copy: TakeResultFor replaces entries of this list, never entries of the
        // caller's list.
        var work = new List<ModelMessage>(messages);
        var result = new List<ModelMessage>(work.Count + 1);
        var pending = new List<string>();

        for (int i = 0; i < work.Count; i++)
        {
            var message = work[i];
            if (message == null) continue;

            var parts = new List<ModelPart>((message.Parts?.Count ?? 0) + pending.Count);
            bool carriedResult = false;
            foreach (var part in message.Parts ?? new List<ModelPart>())
            {
                if (part == null) continue;
                if (part.ToolResult is { } res)
                {
                    carriedResult = true;
                    if (string.IsNullOrEmpty(res.ToolCallId))
                    {
                        // Nothing to match against.
                        continue;
                    }
                    // Remove drops only the first matching id, so a duplicate result for an
                    // already answered call is stranded.
                    if (pending.Remove(res.ToolCallId))
                    {
                        parts.Add(part);
                        continue;
                    }
                    // No pending call for it. The text survives as a statement of consequence;
                    // the binary pieces of the result do not.
                    parts.Add(AsPlainText(res));
                    stranded++;
                    continue;
                }
                parts.Add(part);
            }

            // Results that never arrived close the turn themselves — before any authored text.
            if (pending.Count > 0)
            {
                var results = new List<ModelPart>(pending.Count);
                foreach (var id in pending)
                {
                    // Prefer the result from a later turn: moving it here keeps it next to its call
                    // instead of synthesising a substitute.
                    var later = TakeResultFor(work, i + 1, id);
                    if (later != null) results.Add(later);
                    else
                    {
                        results.AddRange(MissingResultParts(new[] { id }));
                        synthesized++;
                    }
                }
                pending.Clear();
                // A non-Assistant message takes the results at its front; an Assistant message
                // cannot carry them, so a separate User message is placed before it.
                if (IsUser(message))
                    parts.InsertRange(0, results);
                else
                    result.Add(ModelMessage.From(ModelRole.User, results));
            }

            // Calls are read from the rebuilt parts, so a call in a User or System message also
            // becomes pending.
            foreach (var part in parts)
                if (part.ToolCall is { ToolCallId.Length: > 0 } call) pending.Add(call.ToolCallId!);

            // No empty messages: a serializer or parser may reject content with nothing in it.
            if (parts.Count > 0)
                result.Add(ModelMessage.From(message.Role, parts));
            else if (!carriedResult && (message.Parts?.Count ?? 0) > 0)
                result.Add(message);
        }

        // Calls in the last message get synthesized results in a closing User message.
        if (pending.Count > 0)
        {
            result.Add(ModelMessage.From(ModelRole.User, MissingResultParts(pending)));
            synthesized += pending.Count;
        }
        return result;
    }

    /// <summary>
    /// Every non-Assistant role, System included, counts as user-side here.
    /// </summary>
    static bool IsUser(ModelMessage message) => message.Role != ModelRole.Assistant;

    static ModelPart? TakeResultFor(List<ModelMessage> work, int from, string toolCallId)
    {
        for (int j = from; j < work.Count; j++)
        {
            var parts = work[j]?.Parts;
            if (parts == null || parts.Count == 0) continue;
            int at = parts.FindIndex(part => part?.ToolResult is { } res
                && string.Equals(res.ToolCallId, toolCallId, StringComparison.Ordinal));
            if (at < 0) continue;
            var found = parts[at];
            var remaining = new List<ModelPart>(parts);
            remaining.RemoveAt(at);
            // The later message is replaced with a copy, leaving the caller's part list untouched.
            work[j] = ModelMessage.From(work[j].Role, remaining);
            return found;
        }
        return null;
    }

    static ModelPart AsPlainText(ModelToolResult stranded)
    {
        // The tool's answer, reduced to its non-file parts; file parts are only counted.
        var kept = new List<ModelPart>();
        int resources = 0;
        foreach (var part in stranded.Parts ?? new List<ModelPart>())
        {
            // A file part adds one to the count that BinaryPiecesNote reports.
            if (part.File != null) resources++;
            else kept.Add(part);
        }
        return ModelPart.OfText(
            StrandedResultPrefix
            + ModelFacingToolWire.ToolResult(ModelJson.ToolResultToJsonString(kept))
            + (resources > 0 ? BinaryPiecesNote(resources) : string.Empty));
    }

    static List<ModelPart> MissingResultParts(IReadOnlyList<string> toolCallIds)
    {
        var parts = new List<ModelPart>(toolCallIds.Count);
        foreach (var id in toolCallIds)
        {
            parts.Add(ModelPart.OfToolResult(new ModelToolResult
            {
                ToolCallId = id,
                Status = ModelToolResultStatus.Error,
                Parts = [ModelPart.OfText(MissingResultText)],
            }));
        }
        return parts;
    }
}
