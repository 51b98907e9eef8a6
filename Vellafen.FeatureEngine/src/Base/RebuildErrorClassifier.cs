namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Maps a SolidWorks feature type name to where its diagnostic belongs.
/// </summary>
public static class RebuildErrorClassifier
{
    /// <summary>
    /// Classifies by type name. Names starting with <c>Mate</c> are mates; names starting with
    /// <c>ExternalRef</c> or <c>InContextRef</c> are references.
    /// Anything unrecognised is a part feature — the classification that fails a new operation,
    /// so an unknown name must never silently become non-fatal.
    /// </summary>
    public static RebuildErrorOrigin ClassifyOrigin(string? typeName)
    {
        // Null or empty falls through to PartFeature, the fatal class, so a missing name never
        // turns non-fatal.
        if (string.IsNullOrEmpty(typeName)) return RebuildErrorOrigin.PartFeature;
        // The match is a case-insensitive prefix, so any name beginning with "mate" counts as a
        // mate.
        if (typeName.StartsWith("Mate", StringComparison.OrdinalIgnoreCase)) return RebuildErrorOrigin.AssemblyMate;
        if (typeName.StartsWith("ExternalRef", StringComparison.OrdinalIgnoreCase)
            || typeName.StartsWith("InContextRef", StringComparison.OrdinalIgnoreCase))
            return RebuildErrorOrigin.AssemblyRef;
        return RebuildErrorOrigin.PartFeature;
    }
}
