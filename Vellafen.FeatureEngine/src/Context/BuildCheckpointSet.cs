using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Checkpoints of every document a run touches: the active one at capture and any covered later.
/// </summary>
public sealed class BuildCheckpointSet
{
    private readonly List<BuildCheckpoint> _checkpoints = new();

    public IReadOnlyList<BuildCheckpoint> Checkpoints => _checkpoints;

    /// <summary>Takes a checkpoint of <paramref name="doc"/>, or of the active document when none is given.</summary>
    public static BuildCheckpointSet Capture(ISldWorks swApp, IModelDoc2? doc)
    {
        var set = new BuildCheckpointSet();
        var target = doc ?? swApp?.ActiveDoc as IModelDoc2;
        if (target != null)
            set.CoverAlso(target);
        return set;
    }

    /// <summary>Adds a checkpoint of a document not yet covered; one already covered keeps its first.</summary>
    public void CoverAlso(IModelDoc2 doc)
    {
        if (_checkpoints.Any(c => ReferenceEquals(c.Document, doc))) return;
        _checkpoints.Add(new BuildCheckpoint(doc));
    }

    public IReadOnlyList<string> AddedFeatureNames() =>
        _checkpoints.SelectMany(c => c.AddedFeatureNamesOrEmpty()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public IReadOnlyList<string> RevertAll()
    {
        var reverted = new List<string>();
        foreach (var checkpoint in _checkpoints)
        {
            try { reverted.AddRange(checkpoint.RevertTo(Array.Empty<string>())); }
            catch { }
        }
        return reverted;
    }
}
