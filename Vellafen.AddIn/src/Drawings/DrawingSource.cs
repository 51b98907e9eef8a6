using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Whether the drawings pane should show the standard window at all: for an open
/// drawing document, or for attachments that carry an image or a native drawing.
/// </summary>
internal static class DrawingSource
{
    /// <summary>Whether the attachments include an image.</summary>
    public static bool CarriesAPicture(JObject payload) =>
        Attached(payload).Any(item => (item["contentType"]?.ToString() ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether any attachment is a native drawing.</summary>
    private static bool CarriesADrawing(JObject payload) =>
        Attached(payload).Any(item => DrawingReferenceKinds.IsNativeDrawing(item["fileName"]?.ToString()));

    /// <summary>
    /// Whether a standard could conceivably assess what is in hand.
    /// </summary>
    public static bool InHand(string activeDocType, JObject payload) =>
        VellafenDocTypes.Is(activeDocType, "Drawing") || CarriesAPicture(payload) || CarriesADrawing(payload);

    /// <summary>
    /// A null payload or a missing or non-array "attachments" is treated as no attachments.
    /// </summary>
    private static IEnumerable<JToken> Attached(JObject payload) =>
        payload?["attachments"] as JArray ?? Enumerable.Empty<JToken>();
}
