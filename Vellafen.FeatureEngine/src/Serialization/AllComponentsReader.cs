using System.Text.Json;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// The <c>allComponents</c> flag a batch entry may carry — "every instance of the same part".
///
/// <para>
/// The reader accepts the camelCase spelling plus the snake_case and natural-language spellings
/// in use across clients; the first of them that holds a readable boolean decides the flag.
/// </para>
/// </summary>
public static class AllComponentsReader
{
    /// <summary>
    /// The flag as the caller wrote it. Absent, malformed or false is <c>false</c>.
    /// </summary>
    public static bool Read(JsonElement root)
    {
        // A non-object root, including an array or null, has no keys and reads as false.
        if (root.ValueKind != JsonValueKind.Object) return false;

        // Properties are scanned in document order, so the first alias whose value reads as a
        // boolean decides, even if a later one disagrees.
        foreach (var p in root.EnumerateObject())
        {
            // An alias whose value is not readable is skipped rather than refused, letting a later
            // alias still decide.
            if (IsKey(p.Name) && JsonScalarReader.TryReadBool(p.Value, out var on))
                return on;
        }
        return false;
    }

    /// <summary>
    /// Matching ignores case, so "AllParts" and "allparts" both count.
    /// </summary>
    private static bool IsKey(string key) =>
        key.Equals("allComponents", StringComparison.OrdinalIgnoreCase)   // camelCase (canonical)
        || key.Equals("all_components", StringComparison.OrdinalIgnoreCase)
        // natural-language layers:
        || key.Equals("everyComponent", StringComparison.OrdinalIgnoreCase)
        || key.Equals("allParts", StringComparison.OrdinalIgnoreCase)
        || key.Equals("all_parts", StringComparison.OrdinalIgnoreCase);
}
