using Vellafen.Drawings.Contracts.Ddm;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>JSON for diagnostic drawing models.</summary>
public static class DdmJson
{
    /// <summary>
    /// Nulls are left out, so a property absent from a saved file reads back at its default, which
    /// for nullable facts is null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Paths and value text keep their characters unescaped, so the diagnostic
        // file says what was read.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Serialize a DDM for diagnostics.</summary>
    public static string Serialize(DrawingDocumentModel model) => JsonSerializer.Serialize(model, Options);

    /// <summary>Deserialize a DDM.</summary>
    public static DrawingDocumentModel Deserialize(string json) =>
        JsonSerializer.Deserialize<DrawingDocumentModel>(json, Options)
        ?? throw new InvalidOperationException("the DDM JSON did not deserialize");
}
