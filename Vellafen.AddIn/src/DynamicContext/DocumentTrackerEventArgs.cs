using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>A document event the tracker raises: the document's handle, the live document when there still is one, and why.</summary>
public sealed class DocumentTrackerEventArgs : EventArgs
{
    public DocumentTrackerEventArgs(DocHandle handle, IModelDoc2? document, string reason)
    {
        Handle = handle;
        Document = document;
        Reason = reason ?? string.Empty;
    }

    public DocHandle Handle { get; }

    /// <summary>Null for a document already closed.</summary>
    public IModelDoc2? Document { get; }

    public string Reason { get; }
}
