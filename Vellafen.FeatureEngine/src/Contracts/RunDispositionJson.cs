/*
 * Pulls the run disposition back out of serialized result JSON. It falls back to
 * RunDisposition.ToolOutcome for blank text, a non-object root, a missing "disposition" property
 * or malformed JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Contracts;

public static class RunDispositionJson
{
    public const string PropertyName = "disposition";

    public static RunDisposition Read(string? resultJson)
    {
        if (string.IsNullOrWhiteSpace(resultJson))
            return RunDisposition.ToolOutcome;

        try
        {
            using JsonDocument document = JsonDocument.Parse(resultJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(PropertyName, out JsonElement value))
            {
                return RunDisposition.ToolOutcome;
            }

            // Uses default serializer options, so a value it cannot convert raises JsonException
            // and also yields ToolOutcome.
            return JsonSerializer.Deserialize<RunDisposition>(value.GetRawText());
        }
        catch (JsonException)
        {
            return RunDisposition.ToolOutcome;
        }
    }
}
