namespace Vellafen.Shared;

/// <summary>
/// The standard that holds a shipped corporation's defaults and templates.
/// </summary>
public static class DrawingDefaultsTemplates
{
    /// <summary>The ID of the standard holding the shipped corporation's defaults and templates.</summary>
    public const string StandardId = "std-defaults-templates";

    /// <summary>
    /// Whether a standard holds the shipped corporation's defaults and templates — the one check every caller asks,
    /// so the ID is never spelt again.
    /// </summary>
    public static bool AreHeldBy(string? standardId)
    {
        // The comparison is ordinal and case-sensitive, and null never matches.
        return string.Equals(standardId, StandardId, System.StringComparison.Ordinal);
    }
}
