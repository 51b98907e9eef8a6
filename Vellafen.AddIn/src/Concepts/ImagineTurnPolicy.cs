using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn.Core.Concepts
{
    /// <summary>
    /// Decides the imagine-mode route into a concept set.
    /// </summary>
    public static class ImagineTurnPolicy
    {
        /// <summary>
        /// Whether an <c>imagine</c> turn opens on a concept set: it is not a selection click, and
        /// the mode ownership reads the request as one that opens concepts.
        /// </summary>
        public static bool ShouldProposeConcepts(
            string wireMode, JObject payload, RequestReading reading)
        {
            // A selection click carries a chosen concept, so proposing a fresh set would discard
            // that choice; it goes to building instead.
            return TurnExecutionPolicy.IsMode(wireMode, "imagine")
                   && !ConceptTurnPayload.IsSelected(payload)
                   && ModeOwnership.OpensConcepts(wireMode, reading);
        }
    }
}
