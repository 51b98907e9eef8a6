using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>The replica through its staging lifecycle, the shared <see cref="DrawingBuildCopy"/> with an open
/// document on top: <see cref="Start"/> brings the copy into existence and holds the document to work on;
/// <see cref="Finish"/> delivers the held document; <see cref="Discard"/> abandons it.</summary>
internal sealed class ReplicaBuild(
    ISldWorks sw,
    DrawingWriter writer,
    DrawingWriteTarget.Generated target)
{
    /// <summary>
    /// Message for Finish or Discard called when Start did not succeed or the copy was already
    /// released.
    /// </summary>
    private const string NothingHeld = "no replica copy is open to be saved over the drawing or discarded";

    /// <summary>The shared build state.</summary>
    internal DrawingBuildCopy Copy { get; } = new(writer, target);
    private IModelDoc2? _document;

    /// <summary>True while a copy is held open — started but not yet delivered or discarded.</summary>
    internal bool Holds => _document is not null;

    /// <summary>Starts the copy for the document and holds the document when that succeeded.</summary>
    internal DrawingSaveResult Start(IModelDoc2 doc)
    {
        var result = Copy.Start(doc);
        if (result.Saved)
        {
            // The document is held only after a successful start, so Holds stays false after a
            // failed one.
            _document = doc;
        }

        return result;
    }

    /// <summary>Delivers the held document through the shared build state and releases it when it was
    /// saved.</summary>
    internal DrawingSaveResult Finish()
    {
        var result = Copy.Deliver(sw, _document ?? throw new InvalidOperationException(NothingHeld));
        if (result.Saved)
        {
            // On a failed delivery the document stays held so it can still be discarded.
            _document = null;
        }

        return result;
    }

    /// <summary>Abandons the held copy through the shared build state.</summary>
    internal string Discard()
    {
        var doc = _document ?? throw new InvalidOperationException(NothingHeld);
        // Released before discarding, so a failing discard leaves nothing held and cannot be
        // retried.
        _document = null;
        return Copy.Discard(sw, doc);
    }
}
