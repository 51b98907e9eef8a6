/*
 * Collects whole-number ids from a JSON array or a single scalar through
 * JsonScalarReader.TryReadInt, silently skipping entries that are not integral numbers or numeric
 * strings.
 */
using System.Text.Json;

namespace Vellafen.FeatureEngine.Serialization;

internal static class IntegerList
{
    internal static List<int> Read(JsonElement element)
    {
        var ids = new List<int>();
        Read(element, ids);
        return ids;
    }

    /// <summary>
    /// Appends to the caller's list without clearing it; for example, [1, "2", 3.5] adds 1 and 2,
    /// and 3.5 is dropped.
    /// </summary>
    internal static void Read(JsonElement element, List<int> into)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                if (JsonScalarReader.TryReadInt(item, out var value))
                    into.Add(value);
            }
        }
        else if (JsonScalarReader.TryReadInt(element, out var scalar))
        {
            into.Add(scalar);
        }
    }
}
