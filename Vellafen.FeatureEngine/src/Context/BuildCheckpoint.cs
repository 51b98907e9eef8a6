using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The feature names one document held when the checkpoint was taken. Features added since are
/// what a revert deletes, newest first.
/// </summary>
public sealed class BuildCheckpoint
{
    private readonly HashSet<string> _atCapture;

    public BuildCheckpoint(IModelDoc2 document)
    {
        Document = document;
        _atCapture = new HashSet<string>(FeatureNames(document), StringComparer.OrdinalIgnoreCase);
    }

    public IModelDoc2 Document { get; }

    public bool HasNewFeatures => AddedFeatureNamesOrEmpty().Count > 0;

    /// <summary>Features in the tree now that were not there at capture, in tree order.</summary>
    public IReadOnlyList<string> AddedFeatureNames() =>
        FeatureNames(Document).Where(name => !_atCapture.Contains(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>As <see cref="AddedFeatureNames"/>, but a document that cannot be read adds nothing.</summary>
    public IReadOnlyList<string> AddedFeatureNamesOrEmpty()
    {
        try { return AddedFeatureNames(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Deletes the added features, newest first, except those kept for repair; returns the names
    /// that are gone afterwards.
    /// </summary>
    public IReadOnlyList<string> RevertTo(IReadOnlyCollection<string> retainedForRepair)
    {
        var added = AddedFeatureNames();
        foreach (var name in added.Reverse())
        {
            if (retainedForRepair.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            if (FeatureNames(Document).Contains(name, StringComparer.OrdinalIgnoreCase))
                FeatureErrorScanner.TryDeleteFeatureByName(Document, name, AbsorbedSubFeatures.Keep);
        }
        var remaining = new HashSet<string>(FeatureNames(Document), StringComparer.OrdinalIgnoreCase);
        return added.Where(name => !remaining.Contains(name)).ToList();
    }

    private static List<string> FeatureNames(IModelDoc2 doc)
    {
        FeatureTreeNameIndex.Build(doc, out var names);
        return names;
    }
}
