using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Utils;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Utilities;

/// <summary>
/// The id a document is indexed under, stable across sessions because it comes from the saved
/// path: the file name without extension plus a short hash of the lower-cased full path (two
/// files of one name in different folders get different ids).
/// </summary>
public static class DocumentIdUtility
{
    /// <summary>Null for an unsaved document (no path) or when the path cannot be read.</summary>
    public static string? ComputeDocumentId(IModelDoc2? doc, ILogger? logger = null)
    {
        if (doc == null)
        {
            return null;
        }
        string? path;
        try
        {
            path = doc.GetPathName();
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "[DocumentId] Could not read the document path");
            return null;
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        return Path.GetFileNameWithoutExtension(path) + "_" + HashUtils.ComputeHashPrefix(path!.ToLowerInvariant(), 8);
    }
}
