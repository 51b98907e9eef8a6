/*
 * Ranks label-text sources by a fixed preference order, and records which source and property a
 * label's text came from.
 */
namespace Vellafen.Drawings.Learning;
public static class LabelTextSources
{
    public static int Rank(string source)
    {
        int index = Array.IndexOf(Preference, source);
        // Unlisted sources rank after all listed ones: "literal" ranks 3, while any other string
        // ranks 4.
        return index < 0 ? Preference.Length : index;
    }

    private static readonly string[] Preference = ["component_description", "cutlist_description", "custom_property", "literal"];
}

public sealed record LabelTextOrigin(string Source, string? Property)
{
    public bool IsLiteral => string.Equals(Source, "literal", StringComparison.Ordinal);
    public static readonly LabelTextOrigin Unmatched = new("literal", null);
}
