/*
 * Marks a payload as carrying a host-given design. It turns that mark, or a concept selection,
 * into RequestReading.OfAGivenDesign; otherwise the reading is null.
 */
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Concepts
{
    public static class HostReadingPayload
    {
        private const string DesignGivenKey = "designGivenByTheHost";

        public static void MarkTheDesignGiven(JObject payload)
        {
            payload[DesignGivenKey] = true;
        }

        public static RequestReading ReadingIn(JObject payload)
        {
            return ConceptTurnPayload.IsSelected(payload) || payload?[DesignGivenKey]?.Value<bool?>() == true
                ? RequestReading.OfAGivenDesign
                : null;
        }
    }
}
