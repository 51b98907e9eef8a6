namespace Vellafen.Drawings.Families;

/// <summary>
/// The names a drawing's drafting standard is given, and what a family table is
/// called when nothing names one it has been given.
/// </summary>
public static class FamilyNames
{
    /// <summary>
    /// These spellings are what Canonical returns. Comparison ignores case, so "iso" or " Iso "
    /// both resolve to "ISO".
    /// </summary>
    public const string Asme = "ASME";
    public const string Iso = "ISO";
    public const string Din = "DIN";
    public const string Jis = "JIS";
    public const string Gb = "GB";

    /// <summary>
    /// What a family table is called when neither the file it is drawn beside nor
    /// anything else names a drafting standard.
    /// </summary>
    public const string Default = Asme;

    /// <summary>
    /// The known family name matching the given standard, ignoring case and
    /// surrounding spaces; <see cref="Default"/> when none matches.
    /// </summary>
    public static string Canonical(string? draftingStandard)
    {
        // Null reads as empty and surrounding spaces are dropped before matching.
        var named = (draftingStandard ?? "").Trim();
        // Any unmatched name, including an empty one, falls back to Default rather than failing.
        return All.FirstOrDefault(name => string.Equals(name, named, StringComparison.OrdinalIgnoreCase))
            ?? Default;
    }

    /// <summary>
    /// Every family name a drafting standard resolves to.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Asme, Iso, Din, Jis, Gb };
}
