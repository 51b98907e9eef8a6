using System;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.SolidWorksAutomation;

/// <summary>
/// Captures the active document's selection before a feature is built and puts it back afterwards,
/// covering both restore paths: failure unwinding (dispose without <see cref="Suppress"/>) and an
/// explicit <see cref="Restore"/>.
/// </summary>
/// <remarks>
/// Feature tools clear and re-seed the selection as execution input, and any of them can fail
/// partway, leaving the user with nothing selected. Disposing puts the captured selection back
/// according to the chosen <see cref="SelectionRestorePolicy"/>.
/// </remarks>
public sealed class SelectionPreserver : IDisposable
{
    private const string LogPrefix = "[SelectionPreserver]";

    private readonly Vellafen.FeatureEngine.Context.MarkedSelectionSnapshot _snapshot;
    private readonly SelectionRestorePolicy _policy;
    private bool _disposed;

    private SelectionPreserver(Vellafen.FeatureEngine.Context.MarkedSelectionSnapshot snapshot, SelectionRestorePolicy policy)
    {
        _snapshot = snapshot;
        _policy = policy;
    }

    /// <summary>How many selected objects were captured - zero when the doc had nothing selected.</summary>
    public int SavedCount => _snapshot.Count;

    /// <summary>
    /// Marks the doc's current selection ahead of feature execution. Selection faults are logged
    /// rather than swallowed.
    /// </summary>
    public static SelectionPreserver Capture(IModelDoc2 doc, SelectionRestorePolicy policy = SelectionRestorePolicy.IfChanged)
        => new(Vellafen.FeatureEngine.Context.MarkedSelectionSnapshot.CaptureWithPersistentIds(doc, Log), policy);

    /// <summary>
    /// Reinstates the marked selection.
    /// </summary>
    public void Restore() => _snapshot.Restore();

    /// <summary>
    /// Releases the snapshot without restoring it, for the success path after
    /// <see cref="Restore"/>.
    /// </summary>
    public void Suppress() => _disposed = true;

    public void Dispose()
    {
        // Suppress sets this flag, so a suppressed preserver never restores on dispose; a second
        // Dispose is likewise a no-op.
        if (_disposed) return;
        _disposed = true;

        // Any policy other than IfCleared falls back to IfChanged, the default chosen in Capture.
        if (_policy == SelectionRestorePolicy.IfCleared)
            _snapshot.PutBackIfCleared();
        else
            _snapshot.PutBackIfChanged();
    }

    /// <summary>
    /// Passed to the snapshot as its fault sink, so selection faults are logged here under this
    /// class's prefix.
    /// </summary>
    private static void Log(Vellafen.FeatureEngine.Context.SelectionFault fault)
    {
        // A selection that fails to come back is the one of these worth the Error level.
        if (fault.Stage == Vellafen.FeatureEngine.Context.SelectionStage.PutBack)
            Utils.Logger.Error($"{LogPrefix} {fault}");
        else
            Utils.Logger.Warn($"{LogPrefix} {fault}");
    }
}
