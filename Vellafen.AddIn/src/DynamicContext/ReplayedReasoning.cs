using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Removes replayed reasoning from a conversation before it is sent.
///
/// Prior reasoning blocks re-enter every request of a tool loop and cost bytes on each
/// round.
///
/// Policy: drop every reasoning part, and drop any message left with no content.
/// </summary>
public static class ReplayedReasoning {
    /// <summary>Is there anything here whose cost this removes?</summary>
    public static bool Carries(ModelMessage message) =>
        message is not null && (message.Parts?.Any(part => part?.Reasoning is not null) ?? false);

    /// <summary>
    /// The same rule, for the request that will actually be SENT.
    /// </summary>
    public static List<ModelMessage> Strip(IEnumerable<ModelMessage> messages) {
        // Returns a new list; messages with reasoning are rebuilt from their other parts and are
        // never edited in place.
        var kept = new List<ModelMessage>();
        foreach (var message in messages) {
            if (message?.Parts is null) {
                // Null messages are dropped; a message with null Parts is kept as is.
                if (message is not null) kept.Add(message);
                continue;
            }
            if (!Carries(message)) {
                kept.Add(message);
                continue;
            }
            var parts = message.Parts.Where(part => part?.Reasoning is null).ToList();
            // The rebuilt message copies only Role and Parts, so other properties are not carried
            // over; a message with only reasoning is dropped.
            if (parts.Count != 0) kept.Add(new ModelMessage { Role = message.Role, Parts = parts });
        }
        return kept;
    }
}
