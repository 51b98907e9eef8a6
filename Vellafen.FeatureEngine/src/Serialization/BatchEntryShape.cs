using System.Text.Json;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// The shape every batch entry must have before its fields can mean anything: one object carrying
/// the entry's own keys.
///
/// <para>
/// An entry that is not an object is refused rather than read as if its fields were absent, so a
/// misplaced array, scalar or <c>null</c> never passes silently.
/// </para>
/// </summary>
public static class BatchEntryShape
{
    /// <summary>
    /// The shape rule for one entry: <see langword="null"/> when the entry is an object.
    ///
    /// <para>
    /// The label is the entry's list name and position, so a failed batch names <i>which</i> entry
    /// to change.
    /// </para>
    /// </summary>
    public static BatchEntryViolation? Violation(JsonElement entry, string listName, int index)
    {
        // Only an object passes; an array, scalar, null or undefined entry is refused.
        if (entry.ValueKind == JsonValueKind.Object) return null;

        // The label uses the same "list[index]" form as BatchEntryErrors.Label without an
        // identity.
        return new BatchEntryViolation(
            $"{listName}[{index}]",
            $"expected an object carrying its own fields, got {Describe(entry)}.");
    }

    /// <summary>
    /// What a non-object entry IS, so a caller can tell a nested array from a value in the wrong place.
    /// </summary>
    private static string Describe(JsonElement entry) => entry.ValueKind switch
    {
        JsonValueKind.Array => "a nested array",
        JsonValueKind.Undefined or JsonValueKind.Null => "null",
        _                   => "the bare value " + entry.GetRawText(),
    };
}
