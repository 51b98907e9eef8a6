using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.SolidWorksAutomation;

/// <summary>
/// Every open SolidWorks document that has unsaved work, and whether the walk that found them
/// completed.
/// </summary>
/// <remarks>
/// The walk is <see cref="OpenDocuments.Walk"/>. A walk that stopped short, or a document whose
/// state could not be read, leaves the state incomplete, so it never reports an all-clear.
/// </remarks>
public readonly record struct OpenDocumentSaveState(
    IReadOnlyList<UnsavedDocument> Documents, bool WalkCompleted)
{
    /// <summary>The title recorded for an open document whose save state could not be read.</summary>
    public const string UnreadableTitle = "an open document whose save state could not be read";

    /// <summary>The idle case: nothing unsaved, and the walk completed.</summary>
    public static OpenDocumentSaveState NothingUnsaved { get; } = new([], WalkCompleted: true);

    /// <summary>The state a read that never completed answers with: incomplete, so a surface treats it as unasked.</summary>
    public static OpenDocumentSaveState Unreadable { get; } = new([], WalkCompleted: false);

    /// <summary>The budget for a read on SolidWorks's thread.</summary>
    public static readonly TimeSpan ReadBudget = TimeSpan.FromSeconds(5);

    /// <summary>The labels of the documents that have unsaved work. Empty is "safe to close or exit".</summary>
    public IReadOnlyList<string> Unsaved => Documents.Select(document => document.Label).ToList();

    /// <summary>
    /// The walk of open documents, logging when it could not complete.
    /// </summary>
    public static OpenDocumentWalk Walk(ISldWorks? swApp)
    {
        // OpenDocuments.Walk may stop partway; the documents it reached are still returned, and
        // Completed=false is what later withholds the all-clear.
        var walk = OpenDocuments.Walk(swApp);
        if (!walk.Completed)
            Logger.Debug("[OpenDocumentSaveState] could not walk the open documents: " + walk.Failure);
        return walk;
    }

    /// <summary>
    /// <paramref name="read"/> on SolidWorks's thread, within <paramref name="budget"/>. A read that times
    /// out or fails answers <see cref="Unreadable"/>.
    /// </summary>
    public static OpenDocumentSaveState ReadWithin(ISolidWorksThreadDispatcher? solidWorksThread,
        Func<OpenDocumentSaveState> read, TimeSpan budget)
    {
        try
        {
            // The read runs on SolidWorks's thread; a timeout leaves no value, so the result falls
            // through to Unreadable rather than to a partial state.
            var attempt = solidWorksThread.TryInvoke(read, budget);
            if (!attempt.TimedOut)
                return attempt.Value;

            Logger.Warn($"[OpenDocumentSaveState] SolidWorks did not answer the unsaved-work read within {budget.TotalSeconds:F0}s; " +
                        "treating its open documents as possibly unsaved.");
        }
        catch (Exception ex)
        {
            Logger.Warn("[OpenDocumentSaveState] the unsaved-work read failed (" + ex.Message +
                        "); treating the open documents as possibly unsaved.");
        }
        // Both a timeout and a thrown failure land here, so a caller never sees an all-clear from
        // a read that did not finish.
        return Unreadable;
    }

    /// <summary>
    /// Every open document and whether each has unsaved work, reading SolidWorks once per document.
    /// Runs on SolidWorks's thread.
    /// </summary>
    public static OpenDocumentSaveState Read(ISldWorks? swApp)
    {
        // No application means nothing could be asked, which is different from nothing being open;
        // NothingUnsaved would wrongly claim all-clear.
        if (swApp is null) return Unreadable;

        var walk = Walk(swApp);
        var snapshots = new List<OpenDocumentSnapshot>(walk.Documents.Count);
        foreach (var doc in walk.Documents)
            snapshots.Add(Snapshot(doc));

        // Snapshot catches its own failures, so one bad document yields an unreadable snapshot
        // instead of aborting the walk of the rest.
        return Assess(snapshots, walk.Completed);
    }

    /// <summary>
    /// The save verdict these snapshots earn, free of SolidWorks. A component of an unsaved document
    /// that is itself open, and not already reported, is listed under its holder's label.
    /// </summary>
    public static OpenDocumentSaveState Assess(IReadOnlyList<OpenDocumentSnapshot> openDocuments, bool walkCompleted)
    {
        var unsaved = new List<UnsavedDocument>();
        // Paths compare case-insensitively, so "C:\A.sldprt" and "c:\a.SLDPRT" count as one
        // document and are reported once.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var saveableAtPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var document in openDocuments)
        {
            // Only documents with unsaved work are reported directly; saved ones appear only if a
            // dirty holder references them.
            if (!document.NeedsSave) continue;
            unsaved.Add(new UnsavedDocument(document.Title, document.Path));

            // One report per document.
            reported.Add(IdentityOf(document));

            // A document with no path has never been saved, so it is identified by title only and
            // cannot match a component path.
            if (!string.IsNullOrWhiteSpace(document.Path)) saveableAtPath.Add(document.Path);
        }

        // A second pass is needed so that every directly unsaved path is known before components
        // are considered; a component that is itself dirty is then never listed twice.
        foreach (var document in openDocuments)
            if (document.NeedsSave)
                foreach (var component in document.ComponentPaths)
                    if (!string.IsNullOrWhiteSpace(component) && !saveableAtPath.Contains(component) && reported.Add(component)
                        && OpenDocumentAt(openDocuments, component) is { } loaded)
                        unsaved.Add(new UnsavedDocument(loaded.Title, component,
                            WorkNotOnDisk.LabelOf(document.Title, document.Path)));

        // A document whose state could not be read withholds the all-clear.
        return new OpenDocumentSaveState(unsaved, walkCompleted && EveryStateWasReadable(openDocuments));
    }

    /// <summary>
    /// Every snapshot is checked, including saved ones, because an unreadable one might hide
    /// unsaved work.
    /// </summary>
    private static bool EveryStateWasReadable(IReadOnlyList<OpenDocumentSnapshot> openDocuments)
    {
        foreach (var document in openDocuments)
            if (!document.StateWasReadable) return false;
        return true;
    }

    private static OpenDocumentSnapshot? OpenDocumentAt(IReadOnlyList<OpenDocumentSnapshot> openDocuments, string path)
    {
        foreach (var document in openDocuments)
            if (string.Equals(document.Path, path, StringComparison.OrdinalIgnoreCase))
                return document;
        return null;
    }

    /// <summary>
    /// An unsaved new document has no path, so its title stands in as its identity in the reported
    /// set.
    /// </summary>
    private static string IdentityOf(OpenDocumentSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.Path))
            return snapshot.Path;
        return snapshot.Title;
    }

    private static OpenDocumentSnapshot Snapshot(IModelDoc2 doc)
    {
        // Set before the try so the log and the unreadable snapshot carry a title even when
        // GetTitle itself throws.
        var title = UnreadableTitle;
        try
        {
            title = doc.GetTitle();
            var path = doc.GetPathName();
            var needsSave = WorkNotOnDisk.In(doc);

            // What an unsaved document holds; a saved one contributes no components.
            IReadOnlyList<string> componentPaths;
            // Component paths are read only for dirty documents, which keeps the SolidWorks calls
            // to one walk per document when nothing is unsaved.
            if (needsSave)
                componentPaths = OpenDocuments.ComponentPathsOf(doc);
            else
                componentPaths = [];

            return new OpenDocumentSnapshot(
                title,
                string.IsNullOrWhiteSpace(path) ? null : path,
                needsSave, StateWasReadable: true, componentPaths);
        }
        catch (Exception ex)
        {
            Logger.Debug("[OpenDocumentSaveState] could not read the save state of '" + title + "': " + ex.Message);
            return OpenDocumentSnapshot.Unreadable(title);
        }
    }
}
