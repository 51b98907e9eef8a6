using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// The user's yes-or-no answer to the host's "save the assembly again
    /// before I render?" question, carried on the next turn's request under
    /// the <see cref="BridgeEnvelope.Payload"/> key <c>assemblySave</c>.
    /// </summary>
    /// <remarks>
    /// The assembly's path rides beside the answer so the host can resolve the
    /// document by path. An answer with no usable path or no boolean answer
    /// reads as <see cref="AssemblySaveAnswer.NotAsked"/>, which asks again
    /// rather than guessing a target.
    /// </remarks>
    internal static class AssemblySaveAnswers
    {
        private const string PathKey = "path";
        private const string SaveKey = "save";
        private const string OpenedWithoutKey = "openedWithout";

        public static void Record(PendingDrawingConsent.AssemblySave pending, bool save)
        {
            // Writes onto the pending envelope's own payload, creating it when absent, and
            // overwrites any earlier answer.
            BridgeEnvelope envelope = pending.Envelope;
            (envelope.Payload ??= new JObject())["assemblySave"] = new JObject
            {
                [PathKey] = pending.AssemblyPath,
                [SaveKey] = save,
                // Carried so the answering render can name the parts that stayed unrendered.
                [OpenedWithoutKey] = TurnMissingParts.Written(pending.WithoutParts?.Missing ?? MissingParts.None),
            };
        }

        /// <summary>
        /// Reads the carried answer off <paramref name="envelope"/>'s payload.
        /// <see cref="AssemblySaveAnswer.NotAsked"/> when the envelope carries
        /// no recognizable answer, no usable path along with it, or no payload
        /// at all.
        /// </summary>
        public static AssemblySaveAnswer For(BridgeEnvelope? envelope)
        {
            // A missing payload, a non-object answer, or a null or empty path all read as not
            // asked.
            if (envelope?.Payload?["assemblySave"] is not JObject answer || answer[PathKey]?.ToString() is not { Length: > 0 } assemblyPath)
            {
                return AssemblySaveAnswer.NotAsked;
            }
            // Only a real JSON boolean counts; the string "true" or the number 1 is rejected
            // rather than coerced.
            if (answer[SaveKey] is not JValue flag || flag.Type != JTokenType.Boolean || flag.Value is not bool save)
            {
                return AssemblySaveAnswer.NotAsked;
            }
            AssemblySaveAnswer read = save
                ? new AssemblySaveAnswer.Save(assemblyPath)
                : new AssemblySaveAnswer.DontSave(assemblyPath);
            // Missing parts are read only after both the path and the answer are valid; they never
            // cause a not-asked result.
            read = read with { OpenedWithout = TurnMissingParts.Read(answer[OpenedWithoutKey]) };
            return read;
        }
    }
}
