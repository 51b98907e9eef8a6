namespace Vellafen.AddIn.Core.DynamicContext
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using Vellafen.Shared;

    /// <summary>
    /// Collapses parts of the conversation that are certain to be dead weight
    /// before it goes to a new model call:
    /// <list type="bullet">
    /// <item><description>A byte-identical repeat of a read-only tool result
    /// that already answered this conversation word for word.</description></item>
    /// <item><description>A <c>postMutationVerification</c> dump whose document
    /// a later dump in the same conversation has measured again.</description></item>
    /// <item><description>A host instruction block re-sent under the same
    /// heading; only one copy stays live.</description></item>
    /// </list>
    /// Only tool results and injected text are rewritten; the calls recorded in
    /// assistant history are left alone, so a call and its answer keep matching.
    /// </summary>
    internal static class StaleProbeResultDeduplicator
    {
        /// <summary>
        /// The smallest payload or block body worth collapsing.
        /// </summary>
        private const int MinSupersedableChars = 512;

        /// <summary>
        /// A payload already holding this text is a stub from an earlier pass and is never keyed,
        /// so a stub is not collapsed again.
        /// </summary>
        private const string SupersededMarker = "\"superseded\":true";

        private const string VerificationKey = "postMutationVerification";
        private const string VerificationProbesKey = "probes";
        private const string CollapsedNote =
            "collapsed — a later change has been verified since, so these readings describe a model state that " +
            "no longer exists. Probe again if you need them.";

        /// <summary>
        /// Marks a block body that has already been collapsed.
        /// </summary>
        private const string CollapsedInjectionMarker = "[collapsed —";

        /// <summary>
        /// Used for copies older than the live one, which the live copy replaces.
        /// </summary>
        private const string SupersededByNewerCopyNote =
            "[collapsed — the host re-sent this block later in this conversation and that newer copy is the live " +
            "one. Read the latest copy; this one describes a state the run has moved past.]";

        /// <summary>
        /// Used for copies newer than the live one, which repeat its body exactly.
        /// </summary>
        private const string UnchangedFromEarlierCopyNote =
            "[collapsed — word for word what the copy earlier in this conversation already says, so it was not " +
            "sent a second time. That earlier copy still stands.]";

        /// <summary>The separator the host joins a document's blocks with.</summary>
        private const string ParagraphSeparator = "\n\n";

        /// <summary>
        /// Enabled unless <c>VELLAFEN_AGENT_PROBE_DEDUP</c> is set to a falsy value.
        /// </summary>
        public static bool IsEnabled() =>
            !EnvFlags.IsFalsy(Environment.GetEnvironmentVariable("VELLAFEN_AGENT_PROBE_DEDUP")?.Trim());

        /// <summary>
        /// Collapses every tool result in <paramref name="pending"/> whose tool
        /// and payload already appear in <paramref name="history"/> or earlier in
        /// <paramref name="pending"/>. The dedup key is the tool name plus the
        /// payload; the call id is ignored.
        /// </summary>
        /// <param name="history">Retained conversation history.</param>
        /// <param name="pending">The results about to be sent.</param>
        /// <param name="probesAGateIsWaitingOn">Tools whose results are never collapsed.</param>
        /// <returns>How many results were collapsed.</returns>
        public static int SupersedeDuplicateProbeResults(
            IReadOnlyList<ModelMessage> history,
            IList<ModelPart> pending,
            IReadOnlyCollection<string>? probesAGateIsWaitingOn = null)
        {
            // Nothing to compare against or nothing to rewrite.
            if (history == null || pending == null || pending.Count == 0)
            {
                return 0;
            }

            // Results are matched to their tool only through call ids in assistant history; with
            // no recorded calls no result can be keyed.
            Dictionary<string, string> toolUseIdToName = BuildToolUseIdToName(history);
            if (toolUseIdToName.Count == 0)
            {
                return 0;
            }

            // Gate tool names match ignoring case; tool names as keys are compared ordinally
            // elsewhere.
            IReadOnlySet<string>? awaited = probesAGateIsWaitingOn is { Count: > 0 }
                ? new HashSet<string>(probesAGateIsWaitingOn, StringComparer.OrdinalIgnoreCase).ToReadOnlySet()
                : null;

            // Keys are the tool name plus the full payload, so the set compares payloads character
            // for character.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int superseded;

            // History only seeds the set; its results are never rewritten here.
            foreach (ModelMessage message in history)
            {
                if (message.Role != ModelRole.User || message.Parts == null)
                {
                    continue;
                }

                foreach (ModelPart part in message.Parts)
                {
                    string? key = DedupKey(part, toolUseIdToName, awaited);
                    if (key != null)
                    {
                        seen.Add(key);
                    }
                }
            }

            superseded = 0;
            foreach (ModelPart part in pending)
            {
                string? key = DedupKey(part, toolUseIdToName, awaited);
                // Add returns true for a first sighting, which stays in full; only a later
                // identical copy falls through to be stubbed.
                if (key == null || seen.Add(key))
                {
                    continue;
                }

                // Only the result's parts are swapped; the call id stays, so the result still
                // answers its recorded call.
                part.ToolResult!.Parts = new List<ModelPart>
                {
                    new ModelPart { Json = SupersededPayload }
                };
                superseded++;
            }

            return superseded;
        }

        private static string? DedupKey(
            ModelPart block,
            IReadOnlyDictionary<string, string> idToName,
            IReadOnlySet<string>? awaited)
        {
            ModelToolResult? result = block?.ToolResult;
            if (result == null || string.IsNullOrWhiteSpace(result.ToolCallId))
            {
                return null;
            }

            // A result whose call is not in assistant history cannot be named, so it is left
            // alone.
            if (!idToName.TryGetValue(result.ToolCallId!, out string? toolName))
            {
                return null;
            }

            // A result a gate is still waiting on must reach the model in full.
            if (awaited != null && awaited.Contains(toolName))
            {
                return null;
            }

            return TryBuildDedupKey(result, toolName);
        }

        /// <summary>
        /// Maps each tool call id in assistant history to the tool it called.
        /// </summary>
        private static Dictionary<string, string> BuildToolUseIdToName(IReadOnlyList<ModelMessage> messages)
        {
            var toolUseIdToName = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (ModelMessage message in messages)
            {
                if (message.Role != ModelRole.Assistant || message.Parts == null)
                {
                    continue;
                }

                foreach (ModelPart part in message.Parts)
                {
                    ModelToolCall? call = part.ToolCall;
                    if (call != null &&
                        !string.IsNullOrWhiteSpace(call.ToolCallId) &&
                        !string.IsNullOrWhiteSpace(call.Name))
                    {
                        toolUseIdToName[call.ToolCallId] = call.Name;
                    }
                }
            }

            return toolUseIdToName;
        }

        /// <summary>
        /// The key of a doc-state-cacheable result large enough to collapse, or
        /// null when the result must stay as it is.
        /// </summary>
        private static string? TryBuildDedupKey(ModelToolResult tr, string toolName)
        {
            // Only tools whose result depends solely on document state can repeat verbatim with
            // the same meaning.
            if (!AgentToolRegistry.IsDocStateCacheable(toolName))
            {
                return null;
            }

            string? payload = ExtractPayloadText(tr);
            // Results carrying captures, short results and existing stubs are never keyed.
            if (payload == null ||
                ToolResultRetentionPolicy.CarriesCaptures(payload) ||
                payload.Length < MinSupersedableChars ||
                payload.Contains(SupersededMarker, StringComparison.Ordinal))
            {
                return null;
            }

            // The unit separator keeps the tool name from running into the payload, so "ab"+"c"
            // and "a"+"bc" give different keys.
            return toolName + "\u001F" + payload;
        }

        /// <summary>
        /// The first non-empty text part of a result, else its JSON form unless empty.
        /// </summary>
        private static string? ExtractPayloadText(ModelToolResult tr)
        {
            if (tr.Parts == null)
            {
                return null;
            }

            foreach (ModelPart part in tr.Parts)
            {
                // An empty text part is skipped rather than taken as the payload.
                if (!string.IsNullOrEmpty(part.Text))
                {
                    return part.Text;
                }
            }

            string json = OpenAiModelMessageConverter.ToolResultToJsonString(tr);
            // An empty object yields no key, so empty results never count as duplicates.
            if (!string.IsNullOrEmpty(json) && json != "{}")
            {
                return json;
            }

            return null;
        }

        /// <summary>
        /// Supersedes verification dumps whose document a later dump in the same
        /// conversation has measured again: their probe readings are replaced by
        /// a note, the receipt stays. Only dumps at or after
        /// <paramref name="firstFreelyRewritableIndex"/> are rewritten.
        /// </summary>
        /// <param name="messages">The conversation being serialized.</param>
        /// <param name="firstFreelyRewritableIndex">
        /// The first message index this pass is allowed to rewrite.
        /// </param>
        /// <returns>How many dumps were superseded.</returns>
        public static int SupersedeStaleVerificationDumps(IList<ModelMessage> messages, int firstFreelyRewritableIndex)
        {
            if (messages == null || messages.Count < 2)
            {
                return 0;
            }

            var carriers = new List<VerificationCarrier>();
            // Kept parallel to carriers; a dump before the rewritable index still counts as a
            // later measurement but is never itself rewritten.
            var eligible = new List<bool>();

            for (int i = 0; i < messages.Count; i++)
            {
                ModelMessage message = messages[i];
                if (message.Role != ModelRole.User || message.Parts == null)
                {
                    continue;
                }

                foreach (ModelPart part in message.Parts)
                {
                    ModelToolResult? result = part.ToolResult;
                    if (result == null ||
                        TryReadCarrier(result) is not VerificationCarrier carrier)
                    {
                        continue;
                    }

                    carriers.Add(carrier);
                    eligible.Add(i >= firstFreelyRewritableIndex);
                }
            }

            int superseded = 0;

            // The last carrier has nothing after it, so it is never superseded.
            for (int k = 0; k < carriers.Count - 1; k++)
            {
                if (eligible[k] && SupersededByALaterCarrier(carriers, k) && TrimVerificationProbes(carriers[k]))
                {
                    superseded++;
                }
            }

            return superseded;
        }

        /// <summary>
        /// True when a later carrier names the same document as the one at
        /// <paramref name="index"/>.
        /// </summary>
        private static bool SupersededByALaterCarrier(List<VerificationCarrier> carriers, int index)
        {
            for (int k = index + 1; k < carriers.Count; k++)
            {
                // A carrier naming no document may still match, depending on NamesTheSameDocument.
                if (ProbeDocumentIdentity.NamesTheSameDocument(carriers[k].Document, carriers[index].Document))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads <paramref name="tr"/> as a carrier of host verification
        /// readings — an object whose <c>postMutationVerification</c> holds a
        /// <c>probes</c> object — or <c>null</c> if it is not one.
        /// </summary>
        private static VerificationCarrier? TryReadCarrier(ModelToolResult tr)
        {
            string payloadJson = ModelJson.ToolResultToJsonString(tr.Parts);
            // A cheap substring test avoids parsing payloads that cannot be carriers.
            if (payloadJson == null || !payloadJson.Contains(VerificationKey, StringComparison.Ordinal))
            {
                return null;
            }

            try
            {
                if (JsonNode.Parse(payloadJson) is JsonObject root &&
                    root[VerificationKey] is JsonObject verification &&
                    verification[VerificationProbesKey] is JsonObject)
                {
                    return new VerificationCarrier(tr, root, verification);
                }
            }
            catch (JsonException)
            {
                // Not parseable as a JSON object — not a carrier.
            }

            return null;
        }

        /// <summary>
        /// Replaces the probe readings on a carrier with one line saying why
        /// they are gone, leaving the receipt untouched, and writes the payload
        /// back. False when the rewritten payload does not parse, in which case
        /// the result is left as it stands.
        /// </summary>
        private static bool TrimVerificationProbes(VerificationCarrier carrier)
        {
            // The receipt beside the readings is not touched; only the probes object is replaced
            // by a string.
            carrier.Verification[VerificationProbesKey] = CollapsedNote;
            // Round-tripping through the tool-argument parser checks the rewritten payload before
            // it replaces the original parts.
            JsonNode reparsed = ModelJson.ParseToolArguments(carrier.Root.ToJsonString(), out string error);
            if (error != null)
            {
                return false;
            }

            carrier.Block.Parts = new List<ModelPart> { new ModelPart { Json = reparsed } };
            return true;
        }

        /// <summary>
        /// Collapses host instruction blocks that were sent more than once under
        /// the same heading. One copy per heading stays live (see
        /// <see cref="LiveCopyIndex"/>); every other copy keeps its heading and
        /// gets a one-line note in place of its body.
        /// </summary>
        /// <param name="messages">The conversation being serialized.</param>
        /// <param name="turnStartMessageCount">Messages below this index are never rewritten.</param>
        /// <param name="firstFreelyRewritableIndex">
        /// The first message index this pass is allowed to rewrite.
        /// </param>
        /// <returns>How many blocks were collapsed.</returns>
        public static int SupersedeStaleHostInjections(
            IList<ModelMessage> messages,
            int turnStartMessageCount,
            int firstFreelyRewritableIndex)
        {
            if (messages == null || messages.Count < 2)
            {
                return 0;
            }

            // Messages before either bound are not rewritten, so only blocks at or after the later
            // of the two are classified.
            int classifyFrom = System.Math.Max(turnStartMessageCount, firstFreelyRewritableIndex);
            List<HostInjection> injections = ReadHostInjections(messages, classifyFrom);
            // A single injection can still hold repeated headings, but fewer than two injections
            // is treated as nothing to do.
            if (injections.Count < 2)
            {
                return 0;
            }

            // Copies are grouped by exact heading text, in conversation order, so the last entry
            // is the newest copy.
            var occurrences = new Dictionary<string, List<InjectedBlock>>(StringComparer.Ordinal);
            foreach (HostInjection injection in injections)
            {
                foreach (InjectedBlock block in ReadSupersedableBlocks(injection))
                {
                    if (!occurrences.TryGetValue(block.Heading, out List<InjectedBlock>? copies))
                    {
                        occurrences[block.Heading] = copies = new List<InjectedBlock>();
                    }
                    copies.Add(block);
                }
            }

            int collapsed = 0;
            foreach (List<InjectedBlock> copies in occurrences.Values)
            {
                if (copies.Count < 2)
                {
                    continue;
                }

                int keep = LiveCopyIndex(copies);
                for (int duplicate = 0; duplicate < copies.Count; duplicate++)
                {
                    if (duplicate == keep)
                    {
                        continue;
                    }

                    Collapse(
                        copies[duplicate],
                        duplicate < keep
                            ? SupersededByNewerCopyNote
                            : UnchangedFromEarlierCopyNote);
                    collapsed++;
                }
            }

            // Rewrite each touched message once, from its edited paragraphs.
            foreach (HostInjection injection in injections)
            {
                // Messages without a collapsed block keep their original part untouched.
                if (injection.Collapsed)
                {
                    // Paragraphs are rejoined with the separator they were split on; CRLF line
                    // endings come back as LF.
                    injection.Content[0] = new ModelPart { Text = string.Join(ParagraphSeparator, injection.Paragraphs) };
                }
            }
            return collapsed;
        }

        /// <summary>
        /// The position of the copy that stays live: the earliest copy whose body
        /// equals the newest one, or the newest copy when none does.
        /// </summary>
        private static int LiveCopyIndex(List<InjectedBlock> copies)
        {
            // For bodies A, B, A the first copy stays live and the newer identical copy is
            // collapsed, which keeps the earlier text in place.
            int last = copies.Count - 1;
            string liveBody = copies[last].Body;

            for (int i = 0; i < last; i++)
            {
                if (string.Equals(copies[i].Body, liveBody, StringComparison.Ordinal))
                {
                    return i; // the earliest identical copy stays live
                }
            }

            return last;
        }

        private static void Collapse(InjectedBlock block, string note)
        {
            // The heading line is kept so the model can still see what the collapsed block was.
            block.Injection.Paragraphs[block.ParagraphIndex] = block.Heading + "\n" + note;
            block.Injection.Collapsed = true;
        }

        /// <summary>
        /// The single-part text user messages that directly follow a message
        /// carrying tool traffic, split into paragraphs.
        /// </summary>
        private static List<HostInjection> ReadHostInjections(IList<ModelMessage> messages, int turnStartMessageCount)
        {
            var injections = new List<HostInjection>();

            // Starts at 1 at the least, because each candidate is checked against the message
            // before it.
            for (int messageIndex = Math.Max(1, turnStartMessageCount); messageIndex < messages.Count; messageIndex++)
            {
                ModelMessage message = messages[messageIndex];
                if (message == null || message.Role != ModelRole.User)
                {
                    continue;
                }

                // Only single-part text messages count as host injections; mixed messages are
                // never split here.
                if (message.Parts?.Count == 1)
                {
                    string text = message.Parts[0].Text;
                    if (text != null && text.Length > 0 && CarriesToolTraffic(messages[messageIndex - 1]))
                    {
                        injections.Add(new HostInjection(message.Parts, SplitParagraphs(text)));
                    }
                }
            }

            return injections;
        }

        /// <summary>True when any part of the message is a tool call or a tool result.</summary>
        private static bool CarriesToolTraffic(ModelMessage message)
        {
            if (message?.Parts == null)
            {
                return false;
            }

            foreach (ModelPart part in message.Parts)
            {
                if (part.ToolResult != null || part.ToolCall != null)
                {
                    return true;
                }
            }

            return false;
        }

        private static List<string> SplitParagraphs(string text)
        {
            // CRLF is normalized first so a CRLF blank line also separates paragraphs.
            return new List<string>(text.Replace("\r\n", "\n").Split(ParagraphSeparator, StringSplitOptions.None));
        }

        /// <summary>
        /// Yields each paragraph as a heading line plus body, when the body is
        /// long enough to collapse and has not been collapsed already.
        /// </summary>
        private static IEnumerable<InjectedBlock> ReadSupersedableBlocks(HostInjection injection)
        {
            for (int lineIndex = 0; lineIndex < injection.Paragraphs.Count; lineIndex++)
            {
                string paragraph = injection.Paragraphs[lineIndex];
                int newline = paragraph.IndexOf('\n');
                // A paragraph with no newline, or one starting with a newline, has no heading line
                // and is skipped.
                if (newline <= 0)
                {
                    continue;
                }

                string body = paragraph.Substring(newline + 1);
                // Bodies under the minimum or already carrying a collapse note are skipped, so
                // running the pass again changes nothing.
                if (body.Length < MinSupersedableChars || body.Contains(CollapsedInjectionMarker, StringComparison.Ordinal))
                {
                    continue;
                }

                yield return new InjectedBlock(injection, lineIndex, paragraph.Substring(0, newline), body);
            }
        }

        /// <summary>
        /// Serialized form of the stub that replaces a duplicate probe result.
        /// </summary>
        private static readonly JsonNode? SupersededPayload = ModelJson.From(new
        {
            superseded = true,
            reason = "duplicate_probe",
            retry =
                "You already called this tool with these arguments and its FULL result is still in this " +
                "conversation — this copy is byte-for-byte identical to that one, down to the document " +
                "revision it was read at, so the model has not changed between them. Scroll back and read " +
                "the earlier result. Do NOT call this tool again with these arguments: the answer cannot " +
                "differ, and every repeat spends one of this turn's rounds for nothing. If the earlier " +
                "result does not hold what you need, call a different tool or change the arguments."
        });

        /// <summary>
        /// Holds the parsed root and its verification object so the probes can be replaced in place
        /// and written back to Block.
        /// </summary>
        private readonly record struct VerificationCarrier(ModelToolResult Block, JsonObject Root, JsonObject Verification)
        {
            /// <summary>
            /// The document the receipt says this dump was measured on, or null when
            /// it names none.
            /// </summary>
            internal string? Document =>
                (Root["mutationReceipt"] as JsonObject)?["TargetDocument"] is JsonValue v && v.TryGetValue<string>(out var d)
                    ? d
                    : null;
        }

        private sealed class HostInjection
        {
            public HostInjection(IList<ModelPart> content, List<string> paragraphs)
            {
                Content = content;
                Paragraphs = paragraphs;
            }

            public IList<ModelPart> Content { get; }

            public List<string> Paragraphs { get; }

            public bool Collapsed { get; set; }
        }

        private readonly record struct InjectedBlock(HostInjection Injection, int ParagraphIndex, string Heading, string Body);
    }
}
