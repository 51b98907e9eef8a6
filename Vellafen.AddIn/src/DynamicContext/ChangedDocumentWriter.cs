using System;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Why a changed document was not written.</summary>
public enum DocumentWriteRefusal
{
    /// <summary>Written where it lives.</summary>
    None,

    /// <summary>No open document has that path.</summary>
    NotOpen,

    /// <summary>The document has no changes to write.</summary>
    Unchanged,

    /// <summary>The save guard refused it (never saved, read-only, protected or not this host's to write).</summary>
    Refused,

    /// <summary>SolidWorks failed the save.</summary>
    Failed,
}

/// <summary>The outcome of writing one changed document: its path, the refusal (None when written) and the save's own outcome.</summary>
public sealed record DocumentWrite(string Path, DocumentWriteRefusal Refusal, string? Detail)
{
    public bool Written => Refusal == DocumentWriteRefusal.None;
}

/// <summary>
/// The one write the agent's save tool makes: the open document at a path, saved in place through
/// <see cref="InPlaceSave"/> when it has changes. Runs on SolidWorks's thread.
/// </summary>
internal static class ChangedDocumentWriter
{
    internal static DocumentWrite Write(InPlaceSave save, ISldWorks app, string path)
    {
        if (app.GetOpenDocumentByName(path) is not IModelDoc2 doc)
            return new DocumentWrite(path, DocumentWriteRefusal.NotOpen, null);

        if (!WorkNotOnDisk.In(doc))
            return new DocumentWrite(path, DocumentWriteRefusal.Unchanged, null);

        var saved = save.Save(app, doc);
        switch (saved)
        {
            case InPlaceSaved.Done done:
                var notices = done.Notices;
                return new DocumentWrite(path, DocumentWriteRefusal.None, notices.Count == 0 ? null : string.Join(" ", notices));
            case InPlaceSaved.Refused refused:
                return new DocumentWrite(path, DocumentWriteRefusal.Refused, refused.Why);
            case InPlaceSaved.NotSaved notSaved:
                Logger.Warn($"[ChangedDocumentWriter] save of '{path}' failed: {notSaved.Why}");
                return new DocumentWrite(path, DocumentWriteRefusal.Failed, notSaved.Why);
            default:
                throw new InvalidOperationException("Unknown save outcome " + saved.GetType().Name);
        }
    }
}
