using System.Threading.Channels;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// Joins consecutive queued token events of one stream into a single post, so a sustained stream does not cost one
/// WebView message per delta.
internal static class AgentDeltaBatch
{
    const string DeltaKey = "delta";
    const string SequenceKey = "sequence";
    /// Upper bound on how many queued deltas are joined into one post.
    internal const int MaxDeltasPerMessage = 32;

    /// <summary>
    /// Deltas join only when both of these keys match, compared as strings; a key missing on both
    /// sides matches.
    /// </summary>
    static readonly string[] StreamKeys = { "step", "round" };

    /// Only the text STREAMS batch. A phase, a tool call, a plan must still land when it happened.
    internal static bool Streams(string eventType)
        => eventType == "agent-token" || eventType == "agent-thinking";

    /// HEAD pulls NEXT only if the two agree on everything EXCEPT the text they carry -- same lane, same place in it.
    internal static bool Follows(JObject head, JObject next)
    {
        // Keys are compared by their string forms.
        foreach (var key in StreamKeys)
            if (head[key]?.ToString() != next[key]?.ToString())
                return false;

        return true;
    }

    internal static void Append(JObject head, JObject next)
    {
        // Concatenates text in queue order; a missing delta on either side contributes an empty
        // string.
        head[DeltaKey] = head[DeltaKey]?.ToString() + next[DeltaKey]?.ToString();
        // The merged post carries the last merged event's sequence, so sequences on the wire stay
        // increasing.
        head[SequenceKey] = next[SequenceKey];
    }

    /// Takes the backlog of `eventType` that actually exists, IN ORDER, and stops at the first thing that is not a next one.
    /// Reading is `TryPeek` THEN `TryRead`, so only an item that was TAKEN is added -- never one that was merely seen.
    internal static JObject DrainBacklogInto(string eventType, JObject head, ChannelReader<(string Type, JObject Payload)> queued)
    {
        // At most 32 further deltas are joined, so one post holds up to 33 fragments.
        for (var taken = 0; taken < MaxDeltasPerMessage; taken++)
        {
            if (!queued.TryPeek(out var candidate) || candidate.Type != eventType || !Follows(head, candidate.Payload))
                return head;

            // Peek confirms the candidate follows; if the read then fails, the item is neither
            // lost nor duplicated.
            if (!queued.TryRead(out candidate))
                return head;

            Append(head, candidate.Payload);
        }

        return head;
    }
}
