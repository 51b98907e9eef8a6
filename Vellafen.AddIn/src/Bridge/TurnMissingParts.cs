using System.Linq;
using Vellafen.Drawings.Model;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Writes and reads the `missingParts` field every drawing tool answer carries — the same way
/// <see cref="UpdateApplyResult" /> owns the `update` answer's shape. The two ends are one
/// concept with two concerns: `DrawingTools` and the `list_bom_parts` response build it, and
/// <see cref="SolidworksChatHandler.SendToolResultAsync" /> reads it to both mark the tool card
/// and switch the turn off. Keeping the wire in one place is what stops those two files agreeing
/// only by convention about how a set of file names is spelled.
/// </summary>
internal static class TurnMissingParts
{
    /// <summary>
    /// Records a drawing tool's <paramref name="missing" /> file names on its result payload —
    /// the way <c>UpdateApplyResult</c> reports a refused apply on the `update` answer. One
    /// place owns the field name; both producers write through it.
    /// </summary>
    public static void Record(BridgeEnvelope envelope, MissingParts missing)
    {
        // A result that had no payload gets one created, so recording the field never hits a null.
        envelope.Payload ??= new JObject();
        envelope.Payload["missingParts"] = Written(missing);
    }

    /// <summary>The file names <see cref="Record" /> stored on this result; empty when it stored none.</summary>
    public static MissingParts Of(BridgeEnvelope envelope) =>
        Read(envelope?.Payload?["missingParts"]);

    /// <summary>How a set of missing file names is written into a result payload — <see cref="Read" /> is its inverse.</summary>
    public static JArray Written(MissingParts missing) =>
        new(missing.Files);

    /// <summary>
    /// The inverse of <see cref="Written" />: an absent or non-array value among the shapes a
    /// request may deliver is simply no missing parts.
    /// </summary>
    public static MissingParts Read(JToken written) =>
        written is JArray array
            ? MissingParts.Of(array.Values<string>().OfType<string>())
            : MissingParts.None;
}
