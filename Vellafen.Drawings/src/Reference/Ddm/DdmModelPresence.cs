using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>Whether the views of a read drawing were read with the models they draw.</summary>
public static class DdmModelPresence
{
    /// <summary>
    /// The name of the first view that draws a model and was read while that model was not
    /// loaded, so nothing it measures was read; null where every such view had its model.
    /// </summary>
    public static string? ViewReadWithoutItsModel(DrawingDocumentModel document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document.Views.FirstOrDefault(view => view.RefModel is not null && view.ModelUnloaded == true)?.Name;
    }
}
