using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;

/// <summary>
/// Facts about the connected SolidWorks session that the extractors name.
/// </summary>
public static class SolidWorksConnection
{
    /// <summary>
    /// The name of a swDocumentTypes_e value ("Part", "Assembly", "Drawing"; "Unknown" otherwise).
    /// </summary>
    public static string GetDocumentTypeName(int docType)
    {
        DocumentTypeNames.TryGetName(docType, out string name);
        return name;
    }
}
