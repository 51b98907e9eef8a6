namespace Vellafen.FeatureEngine.Context;

// A document's path (when saved) and its title without the CAD extension.
public readonly record struct DocumentIdentity(string Path, string TitleKey)
{
    public bool IsKnown => !string.IsNullOrEmpty(Path) || !string.IsNullOrEmpty(TitleKey);

    // Paths decide when both sides have one; otherwise the title keys do.
    public bool Matches(DocumentIdentity other)
    {
        // With a path missing on either side, an empty title key never matches, even another empty
        // one.
        if (string.IsNullOrEmpty(Path) || string.IsNullOrEmpty(other.Path))
            return !string.IsNullOrEmpty(TitleKey)
                && string.Equals(TitleKey, other.TitleKey, StringComparison.OrdinalIgnoreCase);
        return string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);
    }
}
