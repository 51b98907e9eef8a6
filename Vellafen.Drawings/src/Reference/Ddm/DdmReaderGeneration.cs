namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// One generation of the runtime's own reader, in the order its generations were built: the
/// generation it stamps and the read families added in it.
/// </summary>
public sealed record DdmReaderGeneration(string Version, IReadOnlyList<string> Added);

/// <summary>
/// The reader generations and the families each one added.
/// </summary>
public static class DdmReaderGenerations
{
    /// <summary>
    /// A payload captured without a generation stamp is treated as the first generation.
    /// </summary>
    private const int Unstamped = 0;
    /// <summary>
    /// Returned by IndexOf for a version not in All; LackedBy then reports nothing lacking rather
    /// than guessing.
    /// </summary>
    private const int NotListed = -1;

    /// <summary>
    /// Every family the peer lacks because its reader predates it: the union of the families
    /// every generation after its own added. An unknown generation lacks none.
    /// </summary>
    public static IReadOnlyList<string> LackedBy(string version)
    {
        // A blank stamp counts as ddm-1.0, so it lacks every family added later: for example, all
        // five families from ddm-1.1 and ddm-1.2.
        int index = string.IsNullOrWhiteSpace(version) ? Unstamped : IndexOf(version);
        return index == NotListed
            ? Array.Empty<string>()
            : All.Skip(index + 1).SelectMany(generation => generation.Added).ToList();
    }

    /// <summary>The families the peer lacks that are among <see cref="DdmReadFamilies.ReadByTheReplica"/>.</summary>
    public static IReadOnlyList<string> ReplicaLacks(string version) =>
        LackedBy(version).Where(DdmReadFamilies.ReadByTheReplica.Contains).ToList();

    /// <summary>
    /// Exact ordinal match, so "DDM-1.1" or "ddm-1.1 " is not listed and lacks nothing.
    /// </summary>
    private static int IndexOf(string version)
    {
        for (var i = 0; i < All.Count; i += 1)
        {
            if (string.Equals(All[i].Version, version, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return NotListed;
    }

    /// <summary>
    /// Generation 2 (ddm-1.1) added the lazy reads the replica performs: view bodies, sketch
    /// blocks and hole callout definitions.
    /// Generation 3 (ddm-1.2) added ordinate bases and the current layer.
    /// </summary>
    public static IReadOnlyList<DdmReaderGeneration> All { get; } =
    [
        new("ddm-1.0", Array.Empty<string>()),
        new("ddm-1.1", [DdmReadFamilies.ViewBodies, DdmReadFamilies.SketchBlocks, DdmReadFamilies.HoleCalloutDefinitions]),
        new("ddm-1.2", [DdmReadFamilies.OrdinateBases, DdmReadFamilies.CurrentLayer]),
    ];
}
