/*
 * Sorts process snapshots into two lists by whether each has a visible window, and returns them in
 * an OrphanClassification whose flags report whether either list is non-empty.
 */
namespace Vellafen.UpdateLauncher;

internal sealed class OrphanClassification
{
    public OrphanClassification(
        IReadOnlyList<SolidWorksProcessSnapshot> orphans,
        IReadOnlyList<SolidWorksProcessSnapshot> realWindows)
    {
        Orphans = orphans;
        RealWindows = realWindows;
    }

    public IReadOnlyList<SolidWorksProcessSnapshot> Orphans { get; }
    public IReadOnlyList<SolidWorksProcessSnapshot> RealWindows { get; }
    public bool HasOrphans => Orphans.Count > 0;
    public bool HasRealWindow => RealWindows.Count > 0;
}

internal static class SolidWorksProcessClassifier
{
    public static OrphanClassification Classify(IReadOnlyList<SolidWorksProcessSnapshot> processes)
    {
        var orphans = new List<SolidWorksProcessSnapshot>();
        var real = new List<SolidWorksProcessSnapshot>();
        // A null input gives a classification with two empty lists, so both flags are false.
        if (processes is not null)
        {
            foreach (SolidWorksProcessSnapshot p in processes)
            {
                // Any snapshot without a visible window counts as an orphan, and input order is
                // kept within each list.
                if (p.HasVisibleWindow)
                    real.Add(p);
                else
                    orphans.Add(p);
            }
        }
        return new OrphanClassification(orphans, real);
    }
}
