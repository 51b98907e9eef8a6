namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The SolidWorks application bound to the current thread, and the documents opened on that
/// thread during a checkpoint pass.
/// </summary>
public static class SwApplicationContext
{
    /// <summary>
    /// Ambient rather than passed, and thread-static so each thread sees the application it bound.
    /// </summary>
    [ThreadStatic]
    private static SolidWorks.Interop.sldworks.ISldWorks? _current;

    /// <summary>
    /// Sets only the calling thread's slot; other threads keep whatever they bound, or null.
    /// </summary>
    internal static void Set(SolidWorks.Interop.sldworks.ISldWorks app) => _current = app;

    public static SolidWorks.Interop.sldworks.ISldWorks? Current => _current;

    /// <summary>
    /// Documents opened during a checkpoint pass. Null outside a pass, which makes
    /// RegisterJustInTimeCheckpoint a no-op.
    /// </summary>
    [ThreadStatic]
    private static System.Collections.Generic.List<BuildCheckpoint>? _justInTimeCheckpoints;

    /// <summary>Opens the collection for one checkpoint pass. Exactly paired with DrainJustInTimeCheckpoints.</summary>
    internal static void BeginJustInTimeCheckpoints() => _justInTimeCheckpoints = [];

    /// <summary>
    /// Records a checkpoint for an opened document. Safe to call outside a checkpoint pass,
    /// where it does nothing.
    /// </summary>
    public static void RegisterJustInTimeCheckpoint(SolidWorks.Interop.sldworks.IModelDoc2? openedDoc)
    {
        // Read once into a local so the check and the add act on the same list.
        var list = _justInTimeCheckpoints;
        if (list is null || openedDoc is null) return;

        try
        {
            list.Add(new BuildCheckpoint(openedDoc));
        }
        catch
        {
            // The checkpoint is an observation taken after the primary work has already
            // succeeded; it must never be the thing that throws.
        }
    }

    internal static System.Collections.Generic.IReadOnlyList<BuildCheckpoint> DrainJustInTimeCheckpoints()
    {
        // Clearing the field ends the pass, so later registrations on this thread are ignored
        // until the next Begin.
        var list = _justInTimeCheckpoints;
        _justInTimeCheckpoints = null;
        // Draining without a pass returns an empty list instead of null.
        return list ?? [];
    }
}
