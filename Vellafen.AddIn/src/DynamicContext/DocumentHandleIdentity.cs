namespace Vellafen.AddIn.Core.DynamicContext;

// A document's handle is keyed on whatever live object its host answers with during an active-document probe,
// and COM can reuse that object's address once the original is gone. The stored record is the
// corroboration that the object still holds the document the handle was minted for: a match on path
// when both sides have one, a path on one side only counting as a different document, else a match
// on case-insensitive display name.
internal static class DocumentHandleIdentity
{
    // True when `storedPath`/`storedName` describe a document the live object `livePath`/`liveName`
    // does not, i.e. the native identity was reused for something else.
    public static bool PointerWasReused(string storedPath, string storedName, string livePath, string liveName)
    {
        // When both sides have a path, the path alone decides; the names are not consulted.
        if (HasText(storedPath) && HasText(livePath)) return !Same(storedPath, livePath);
        // A path on one side only counts as a different document, e.g. a saved file against an
        // unsaved new one at the same address.
        if (HasText(storedPath) != HasText(livePath)) return true;
        // With neither path, a missing name on either side is not evidence of reuse, so the
        // pointer is kept.
        return HasText(storedName) && HasText(liveName) && !Same(storedName, liveName);
    }

    private static bool HasText(string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Trimming and ignoring case make "Part1 " and "part1" one document.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
