using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// The notice that travels with a conversation once earlier document-state
    /// reads no longer describe the model, so they stop being taken as current values.
    /// </summary>
    /// <remarks>
    /// Each notice remembers the reads it named, so a later notice never names
    /// the same read again.
    /// </remarks>
    internal static class SupersededReads
    {
        internal const string Heading = "[READS SUPERSEDED]";

        private const string Consequence =
            "treat them as the shape and identity of what was there, not as current values. Re-read only what your next decision depends on.";

        /// <summary>Decides whether a past read, by tool name and payload, is retracted.</summary>
        internal delegate bool Supersedes(string toolName, string payloadJson);

        private static readonly Supersedes EveryDocStateRead = static (toolName, _) => AgentToolRegistry.IsDocStateCacheable(toolName);

        /// <summary>
        /// The notice retracting the past reads a change to the model supersedes,
        /// or null when there is none left to name.
        /// </summary>
        public static ModelPart? SinceTheyWereRead(IReadOnlyList<ModelMessage> conversation, Supersedes supersedes)
            => Notice(conversation, supersedes, static reads => "The model has changed since " + reads + " earlier in this conversation were taken, so ");

        /// <summary>
        /// Retracts every past document-state read after the live document was
        /// changed outside the run, or null when there is none left to name.
        /// </summary>
        public static ModelPart? AfterAnOutsideChange(IReadOnlyList<ModelMessage> conversation, string reason)
            => Notice(conversation, EveryDocStateRead, reads => $"The document changed outside this run ({reason}) after {reads} above were taken, so ");

        /// <summary>
        /// Returns null when every superseded read has already been named, so the same notice is
        /// not repeated.
        /// </summary>
        private static ModelPart? Notice(IReadOnlyList<ModelMessage> conversation, Supersedes supersedes, Func<string, string> opening)
        {
            var reads = ReadsNoNoticeNamed(conversation, supersedes);
            if (reads.Count == 0)
            {
                return null;
            }

            var notice = ModelPart.OfText($"{Heading}\n{opening(Describe(reads))}{Consequence}");
            // The ids are recorded against this exact part object; a copied or rebuilt part would
            // lose them and its reads would be named again.
            CallsNamedBy.Add(notice, reads.Select(static read => read.ToolCallId).ToHashSet(StringComparer.Ordinal));
            return notice;
        }

        /// <summary>
        /// Example: two get_x reads and one get_y read become "the 2 get_x reads, the get_y read".
        /// </summary>
        private static string Describe(IReadOnlyList<Read> reads)
            => string.Join(", ", reads
                .GroupBy(static read => read.ToolName, StringComparer.Ordinal)
                .Select(static group => group.Count() == 1
                    ? "the " + group.Key + " read"
                    : $"the {group.Count()} {group.Key} reads"));

        /// <summary>A past read: the tool call it answered and the tool's name.</summary>
        private readonly record struct Read(string ToolCallId, string ToolName);

        /// <summary>
        /// The read calls named by any notice already in the conversation, so
        /// they are not noticed again.
        /// </summary>
        private static HashSet<string> CallsNamedIn(IReadOnlyList<ModelMessage> conversation)
        {
            var named = new HashSet<string>(StringComparer.Ordinal);

            // Messages with no parts are treated as empty rather than failing.
            foreach (var part in conversation.SelectMany(static message => message.Parts ?? new List<ModelPart>()))
            {
                if (CallsNamedBy.TryGetValue(part, out var calls))
                {
                    named.UnionWith(calls);
                }
            }

            return named;
        }

        private static List<Read> ReadsNoNoticeNamed(IReadOnlyList<ModelMessage> conversation, Supersedes supersedes)
        {
            var alreadyNamed = CallsNamedIn(conversation);
            var reads = new List<Read>();

            // Only an assistant message immediately followed by the user message that carries the
            // tool results is a call and its results; the bound stops one short so index + 1 is valid.
            for (var index = 0; index < conversation.Count - 1; index++)
            {
                if (conversation[index].Role != ModelRole.Assistant || conversation[index + 1].Role != ModelRole.User)
                {
                    continue;
                }

                var names = CallNames(conversation[index].Parts);
                foreach (var part in conversation[index + 1].Parts ?? new List<ModelPart>())
                {
                    // Results already named, or whose call id has no named call in the preceding
                    // assistant message, are skipped.
                    if (part.ToolResult is not { } result
                        || alreadyNamed.Contains(result.ToolCallId)
                        || !names.TryGetValue(result.ToolCallId, out var toolName))
                    {
                        continue;
                    }

                    var payloadJson = FirstJsonPayload(result);
                    // A result with no recognizable payload is never offered to the predicate and
                    // so is never retracted.
                    if (payloadJson is not null && supersedes(toolName, payloadJson))
                    {
                        reads.Add(new Read(result.ToolCallId, toolName));
                    }
                }
            }

            return reads;
        }

        private static Dictionary<string, string> CallNames(List<ModelPart> parts)
        {
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var call in (parts ?? new List<ModelPart>()).Select(static part => part.ToolCall).OfType<ModelToolCall>())
            {
                // Calls missing an id or name are ignored; a repeated id keeps the last name seen.
                if (!string.IsNullOrWhiteSpace(call.ToolCallId) && !string.IsNullOrWhiteSpace(call.Name))
                {
                    names[call.ToolCallId] = call.Name;
                }
            }

            return names;
        }

        /// <summary>
        /// The first payload of a result: a JSON part, normalized, or else a text
        /// part that looks like a stamped payload.
        /// </summary>
        private static string? FirstJsonPayload(ModelToolResult result)
        {
            // Parts are tried in order and the first usable one wins, whether JSON or stamped
            // text.
            foreach (var part in result.Parts)
            {
                if (part.Json is not null)
                {
                    var normalized = ModelJson.Normalized(part.Json);
                    if (normalized is not null)
                    {
                        return normalized.ToJsonString();
                    }
                }

                if (VellafenStampWireKeys.LooksLikeAStampedPayload(part.Text))
                {
                    return part.Text;
                }
            }

            return null;
        }

        // Keyed in a weak table, so a notice's named calls live only as long as the notice part.
        private static readonly ConditionalWeakTable<ModelPart, HashSet<string>> CallsNamedBy = new();
    }
}
