using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The add-in's ask of the server to read one learned drawing's sheet afresh: which reading it is, what this
/// machine's record of the drawing holds (its structure, its model's summary, its renders), and the language
/// to answer in.
/// </summary>
public sealed class ReextractionRequest
{
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; init; } = "";

    /// <summary>The sheet the reading is of; null for a reading of the whole drawing.</summary>
    [JsonPropertyName("sheet")] public string? Sheet { get; init; }

    /// <summary>The model that made the reading being replaced.</summary>
    [JsonPropertyName("model")] public string? Model { get; init; }

    [JsonPropertyName("recordSha256")] public string? RecordSha256 { get; init; }

    [JsonPropertyName("referenceName")] public string ReferenceName { get; init; } = "";

    [JsonPropertyName("structure")] public DrawingStructure? Structure { get; init; }

    [JsonPropertyName("modelSummary")] public JsonObject? ModelSummary { get; init; }

    /// <summary>What the images are, in the order they are sent.</summary>
    [JsonPropertyName("described")] public string? Described { get; init; }

    [JsonPropertyName("language")] public string Language { get; init; } = "en";

    /// <summary>The sheet's renders, base64-encoded.</summary>
    [JsonPropertyName("images")] public List<string> Images { get; init; } = [];
}

/// <summary>
/// The pictures of a reference handed to a vision call: the leading overview images of the first sheet, then
/// the close-ups cut from it and the other sheets whole.
/// </summary>
/// <param name="Pngs">The images, in the order they are sent.</param>
/// <param name="ExpiringContributions">How many leading images are overviews of the whole first sheet; zero when
/// every image is a whole sheet.</param>
public sealed record ReferenceImages(IReadOnlyList<byte[]> Pngs, int ExpiringContributions)
{
    /// <summary>What the images are, for the model; null when there are none.</summary>
    public string? Described => Pngs.Count == 0
        ? null
        : ExpiringContributions <= 0
            ? $"The {Pngs.Count} image(s) are the drawing's sheets, each whole, in order."
            : $"Image(s) 1 to {ExpiringContributions} show the whole first sheet; the next image(s) are close-ups of its views "
              + "and title block, and any image after them is another sheet, whole.";
}
