namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The identity of a document in a target reference. A saved document is its path; an unsaved one
/// has no path, so it is named by its title under a prefix no path can start with.
/// </summary>
public static class CadDocumentIdentity
{
    private const string UnsavedPrefix = "unsaved:";

    public static string OfUnsaved(string? title) =>
        UnsavedPrefix + (string.IsNullOrWhiteSpace(title) ? "unknown" : title!.Trim());

    /// <summary>
    /// The name the title bar shows for a document: the file name of a path (no folders), or the
    /// title of an unsaved identity.
    /// </summary>
    public static string DisplayName(string path)
    {
        var trimmed = path.Trim();
        if (trimmed.StartsWith(UnsavedPrefix, StringComparison.Ordinal))
            return trimmed.Substring(UnsavedPrefix.Length);
        var name = Path.GetFileName(trimmed.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }
}
