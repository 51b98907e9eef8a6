/*
 * Keeps one process-wide revert checkpoint for a run, tied to an owner document's identity string,
 * plus a list of changes it cannot undo. All of this state is read and written under Gate.
 * BindOwner starts fresh when the owner changes. EnsureStarted and EnsureCovers capture the
 * checkpoint lazily. RevertRun undoes what the checkpoint covers.
 */
namespace Vellafen.FeatureEngine.Context;

public static class RunCheckpointRegistry
{
    private static readonly object Gate = new();
    private static BuildCheckpointSet? _baseline;
    private static string _ownerDocument = "";
    private static List<string> _nonRevertibleChanges = new();

    public static bool IsActive
    {
        get { lock (Gate) return _baseline != null; }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            _baseline = null;
            _ownerDocument = "";
            _nonRevertibleChanges = new List<string>();
        }
    }

    public static void BindOwner(SolidWorks.Interop.sldworks.IModelDoc2 doc)
    {
        var owner = RunDocumentBinding.IdentityOf(doc);
        lock (Gate)
        {
            // Rebinding the same owner (compared case-insensitively) keeps the current checkpoint.
            // A different owner drops both the checkpoint and the recorded changes.
            if (string.Equals(_ownerDocument, owner, StringComparison.OrdinalIgnoreCase))
                return;
            _baseline = null;
            _ownerDocument = owner;
            _nonRevertibleChanges = new List<string>();
        }
    }

    public static void EnsureStarted(Func<BuildCheckpointSet> capture)
    {
        lock (Gate)
        {
            if (_baseline != null) return;
            // If capture throws, _baseline stays null, so a later call tries again.
            try { _baseline = capture(); }
            catch { /* no checkpoint, no safety net */ }
        }
    }

    public static void EnsureCovers(SolidWorks.Interop.sldworks.IModelDoc2? doc, Func<BuildCheckpointSet> capture)
    {
        lock (Gate)
        {
            // Only fills an empty owner and never replaces an existing one, unlike BindOwner.
            if (_ownerDocument.Length == 0)
                _ownerDocument = RunDocumentBinding.IdentityOf(doc);
            if (_baseline == null)
            {
                // A freshly captured checkpoint returns here without calling CoverAlso for doc.
                try { _baseline = capture(); } catch { }
                return;
            }
            if (doc != null)
                _baseline.CoverAlso(doc);
        }
    }

    public static void RecordNonRevertibleChange(string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return;
        lock (Gate)
        {
            // Changes reported before any checkpoint exists are dropped.
            if (_baseline == null) return;
            _nonRevertibleChanges.Add(description);
        }
    }

    public static IReadOnlyList<string> NonRevertibleChanges
    {
        get { lock (Gate) return _nonRevertibleChanges.ToList(); }
    }

    // Returns null when no checkpoint is held (nothing to do).
    public static RunRevertReport? RevertRun()
    {
        BuildCheckpointSet? baseline;
        List<string> notUndoable;
        // The state is copied under the lock, so RevertAll runs without holding Gate.
        lock (Gate)
        {
            baseline = _baseline;
            notUndoable = _nonRevertibleChanges.ToList();
        }
        if (baseline == null) return null;

        var addedAtStart = baseline.AddedFeatureNames();
        var reverted = baseline.RevertAll();
        var couldNotRevert = baseline.AddedFeatureNames();
        // Names still added after RevertAll are the ones that could not be reverted. Only when
        // none remain is the state reset; otherwise the checkpoint is kept for another attempt.
        if (couldNotRevert.Count == 0)
            Reset();
        return new RunRevertReport(addedAtStart, reverted, couldNotRevert, notUndoable);
    }
}

// CouldNotRevert == 0 (and NotUndoable == 0) is the only fully-reverted
// outcome.
public sealed record RunRevertReport(
    IReadOnlyList<string> AddedAtRevertTime,
    IReadOnlyList<string> Reverted,
    IReadOnlyList<string> CouldNotRevert,
    IReadOnlyList<string> NotUndoable);
