namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>
/// The outcome of one fillet group: either built or refused by the host, with the
/// group's unselectable edges in both cases.
/// </summary>
internal abstract record FilletGroupAttempt(
    IReadOnlyList<UnselectableFilletEdge> Unselectable)
{
    /// <summary>
    /// A group the host built: the feature's current name and the edge count of its
    /// current Edges container, recorded after the build.
    /// </summary>
    internal sealed record Built(
        string FeatureName,
        int EdgeCount,
        IReadOnlyList<UnselectableFilletEdge> Unselectable)
        : FilletGroupAttempt(Unselectable);

    /// <summary>
    /// A group the host refused, with the host's report verbatim.
    /// <see cref="Unselectable"/> rides in both cases.
    /// </summary>
    internal sealed record Refused(
        string SolidWorksReport,
        IReadOnlyList<UnselectableFilletEdge> Unselectable)
        : FilletGroupAttempt(Unselectable);
}
