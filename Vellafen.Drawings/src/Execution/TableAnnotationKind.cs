using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Maps SolidWorks' table-type enum to a name. Held beside the reader so a unit test can pin the mapping
/// without a live host.
/// </summary>
internal static class TableAnnotationKind
{
    /// <summary>The kind label for a raw table type; "unknown" for a type this map does not name.</summary>
    public static string Of(int rawType)
    {
        // Only the raw values 0 to 4 are named; any other value, including a type added later,
        // reads as "unknown".
        return rawType switch
        {
            2 => "bom",
            3 => "revision",
            0 => "general",
            1 => "hole",
            4 => "weldment",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Reads a recorded <c>swTableAnnotationType_e</c> name back to its kind label. A value that is not one of the
    /// enum's names reports as unknown.
    /// </summary>
    /// <param name="typeName">``TypeName`` as recorded.</param>
    public static string OfRecorded(string typeName) =>
        SwEnumNames.ValueOf<SolidWorks.Interop.swconst.swTableAnnotationType_e>(typeName) is { } rawType
            ? Of(rawType)
            : "unknown";
}
