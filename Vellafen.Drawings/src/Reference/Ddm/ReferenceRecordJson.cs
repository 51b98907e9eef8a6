using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>The JSON of a reference record as it is written beside its drawing.</summary>
public static class ReferenceRecordJson
{
    /// <summary>
    /// Camel-case names, as the record's own named members use; nulls are left out, so a member
    /// absent from a saved record reads back at its default. Text keeps its characters unescaped,
    /// like the document model's own JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The record's JSON.</summary>
    public static string Serialize(ReferenceRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return JsonSerializer.Serialize(record, Options);
    }

    /// <summary>The record a JSON text holds; a text that holds none throws.</summary>
    public static ReferenceRecord Deserialize(string json) =>
        JsonSerializer.Deserialize<ReferenceRecord>(json, Options)
        ?? throw new InvalidOperationException("the reference record JSON did not deserialize");
}
