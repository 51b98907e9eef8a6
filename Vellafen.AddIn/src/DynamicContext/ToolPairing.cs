using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Compaction-safety classifiers over the message list before anything re-serializes it:
    /// a message can still hold a tool call or result, and re-serializing an unpaired one
    /// verbatim is rejected by the provider. The classifiers read the ToolResult/ToolCall
    /// blocks of each message part.
    /// </summary>
    internal static class ToolPairing
    {
        /// <summary>True when any block of the message is an assistant tool call.</summary>
        internal static bool CarriesToolUse(ModelMessage message)
        {
            // Parts is read directly, so it must not be null even on a message that is not null.
            return message != null && message.Parts.Any(block => block.ToolCall != null);
        }

        /// <summary>
        /// True when any block of the message is a tool result — a user message carrying
        /// <c>{ "type": "tool_result", ... }</c>. Block type match only, never text parsing.
        /// </summary>
        internal static bool CarriesToolResult(ModelMessage message)
        {
            return message != null && message.Parts.Any(block => block.ToolResult != null);
        }

        /// <summary>
        /// True when a message is an ordinary authored turn that can safely become the
        /// summary anchor after compaction: neither assistant tool-calls nor tool_result blocks.
        /// </summary>
        internal static bool IsSafeCompactionAnchor(ModelMessage message)
        {
            return message != null && !CarriesToolUse(message) && !CarriesToolResult(message);
        }

        /// <summary>
        /// The tool-use ids this message's calls carry — the set a following result must
        /// answer. Ids are read from the message's tool-call blocks, never parsed from text;
        /// empty ids are skipped.
        /// </summary>
        internal static IReadOnlyList<string> ToolUseIds(ModelMessage message)
        {
            if (message == null)
            {
                return new List<string>();
            }
            return message.Parts.Select(block => block.ToolCall)
                .OfType<ModelToolCall>()
                .Select(call => call.ToolCallId)
                .Where(id => id.Length > 0)
                .ToList();
        }

        internal static List<ModelMessage> Repair(
            List<ModelMessage> messages, out int synthesized, out int stranded)
        {
            // The pairing rule lives once in the shared kernel (ToolCallPairing).
            return ToolCallPairing.Normalized(messages, out synthesized, out stranded);
        }

        // Repairs the message list before it is sent; any repair is logged as a warning, so
        // nothing is normalized silently.
        internal static List<ModelMessage> RepairForWire(List<ModelMessage> messages)
        {
            // synthesized counts open calls that were given a result; stranded counts results with
            // no call. Both zero means the list came back unchanged.
            var repaired = Repair(messages, out int synthesized, out int stranded);
            if (synthesized == 0 && stranded == 0)
            {
                return repaired;
            }
            Logger.Warn(
                $"[Agent] Tool pairing repaired before send: answered {synthesized} tool_use block(s) the " +
                $"conversation had left open, and re-stated {stranded} result(s) nothing had called for. The array " +
                "reached the wire in a shape the model rejects — compaction or a skipped result severed a pair.");
            return repaired;
        }
    }
}
