namespace Vellafen.FeatureEngine.Context;

using SolidWorks.Interop.sldworks;

/// <summary>
/// Looks a named feature up in a document by searching the full feature tree
/// (document-level features and their sub-features).
/// </summary>
public static class FeatureLookup
{
    /// <summary>
    /// Searches the full feature tree (document-level + recursive sub-feature walk) for a
    /// feature with this name, case-insensitively — including sketches nested inside an
    /// in-context part (e.g. <c>Part1&lt;N&gt;/Sketch28</c>). Returns <c>null</c> for a
    /// missing document or a blank name.
    /// </summary>
    public static IFeature? ByName(IModelDoc2 doc, string? featureName)
    {
        if (doc is null || featureName is null || string.IsNullOrWhiteSpace(featureName))
        {
            return null;
        }

        // The name is trimmed before it is passed on, since FindByName compares it without trimming
        // and padded names would not match.
        string trimmed = featureName.Trim();
        return FeatureNameSearch.FindByName(doc, trimmed);
    }
}
