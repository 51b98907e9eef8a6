namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

/// <summary>
/// Exposes the single canonical normalization used by all SolidWorks feature lookups.
///
/// This keeps runtime FeatureManager naming aligned with static parser expectations.
/// SolidWorks may render a leading "(-)" marker on some feature display names, while
/// the feature tree stores the unprefixed names we use elsewhere in the extraction pipeline.
/// </summary>
public static class FeatureNameNormalizer
{
    /// <summary>
    /// Null and whitespace both come back as an empty string. Any leading three-character marker of
    /// the form "(x) " is removed, repeatedly, so "(-) (-) Boss" becomes "Boss"; "(-)Boss" without
    /// the space is kept as it is.
    /// </summary>
    public static string Strip(
        string? displayName)
    {
        var result = (displayName ?? string.Empty).Trim();

        // The length check comes first so the indexing below never reads past the end of a short
        // name such as "(-)".
        while (result.Length >= 4
            && result[0] == '('
            && result[2] == ')'
            && result[3] == ' ')
        {
            // TrimStart after each cut lets extra spaces between stacked markers still expose the
            // next marker.
            result = result[4..].TrimStart();
        }

        return result;
    }

    /// <summary>
    /// Decides whether two names denote the same feature after tree-name normalization.
    /// The single equality every feature-name comparison in the extractor uses, so the
    /// "(-)" prefix cannot make two readings of one feature differ.
    /// </summary>
    public static bool SameFeature(string? a, string? b)
        => string.Equals(Strip(a), Strip(b), StringComparison.OrdinalIgnoreCase);
}
