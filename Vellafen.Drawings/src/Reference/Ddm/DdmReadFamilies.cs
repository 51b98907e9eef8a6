namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The families named in a read declaration's <c>ReadFamilies</c>: the lazy reads.
/// </summary>
public static class DdmReadFamilies
{
    /// <summary>
    /// These strings are compared ordinally against the names in a read declaration and in the
    /// reader generations, so changing one breaks both matches.
    /// </summary>
    public const string ViewBodies = "viewBodies";
    public const string SketchBlocks = "sketchBlocks";
    public const string HoleCalloutDefinitions = "holeCalloutDefinitions";
    public const string OrdinateBases = "ordinateBases";
    /// <summary>
    /// Ordinate bases and the current layer are left out of ReadByTheReplica, so ReplicaLacks never
    /// reports them.
    /// </summary>
    public const string CurrentLayer = "currentLayer";

    /// <summary>
    /// The lazy reads the replica's own reader performs.
    /// </summary>
    public static IReadOnlySet<string> ReadByTheReplica { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        ViewBodies,
        SketchBlocks,
        HoleCalloutDefinitions,
    }.ToReadOnlySet();
}
