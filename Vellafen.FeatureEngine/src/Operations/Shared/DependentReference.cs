using System.Text.Json;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The reference string a writer should record for one dependency.
/// </summary>
public static class DependentReference
{
    /// <summary>
    /// Whitespace-only and empty text both read as no reference, so a writer never records a blank
    /// dependency.
    /// </summary>
    public static string Read(JsonElement value)
    {
        var text = JsonScalarReader.ReadString(value)?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
