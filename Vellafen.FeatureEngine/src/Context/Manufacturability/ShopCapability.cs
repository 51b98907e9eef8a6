namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// A milling machine's axis count and travel volume — one row of the shop's
/// "available machines" list.
/// </summary>
public sealed record Machine(string Name, int Axes, double TravelXMm, double TravelYMm, double TravelZMm)
{
    /// <summary>The three travel ranges sorted ascending: (minor, middle, major).</summary>
    public double[] TravelSorted => new[] { TravelXMm, TravelYMm, TravelZMm }
        .OrderBy(t => t)
        .ToArray();
}

/// <summary>
/// A cutting tool — one row of the shop's "available tools" list.
/// </summary>
/// <param name="Name">Tool name.</param>
/// <param name="DiameterMm">Tool diameter, mm; the rigidity limit is derived from it.</param>
/// <param name="ReachMm">
/// The listed unconditional reach, mm; <c>null</c> for a tool with no listed reach.
/// </param>
/// <param name="MaxLengthToDiameterRatio">
/// Optional per-tool rigidity ceiling as a non-dimensional length-to-diameter ratio; when
/// absent, the shop-wide default ratio passed to <see cref="UsableDepthMm"/> and
/// <see cref="LimitName"/> applies.
/// </param>
public sealed record CuttingTool(
    string Name,
    double DiameterMm,
    double? ReachMm,
    double? MaxLengthToDiameterRatio = null)
{
    /// <summary>The tool's radius (<see cref="DiameterMm"/> / 2).</summary>
    public double RadiusMm => DiameterMm / 2.0;

    /// <summary>
    /// Effective usable depth: the smaller of <see cref="ReachMm"/> and the rigidity limit
    /// (the tool's own ratio, else <paramref name="shopDefaultRatio"/>, times
    /// <see cref="DiameterMm"/>; a non-positive ratio gives no rigidity limit). Null when
    /// neither term is present.
    /// </summary>
    public double? UsableDepthMm(double? shopDefaultRatio)
    {
        // A tool's own ratio always wins over the shop default, even when the tool's ratio is
        // non-positive, which then turns the limit off instead of falling back.
        var ratio = MaxLengthToDiameterRatio ?? shopDefaultRatio;
        // A zero, negative or absent ratio means no rigidity limit rather than a zero-depth one;
        // for example, L/D 4 on a 6 mm tool gives 24 mm.
        var rigidLimitMm = ratio is > 0 ? ratio * DiameterMm : (double?)null;
        return (ReachMm, rigidLimitMm) switch
        {
            ({ } reach, { } rigid) => Math.Min(reach, rigid),
            ({ } reach, null) => reach,
            (null, { } rigid) => rigid,
            _ => null,
        };
    }

    /// <summary>
    /// A short human-readable name for which term determines <see cref="UsableDepthMm"/>:
    /// the rigidity limit when it is the only term or strictly shorter than the reach, the
    /// listed reach otherwise, and "nothing" when neither term is present.
    /// </summary>
    public string LimitName(double? shopDefaultRatio)
    {
        // This must derive the ratio exactly as UsableDepthMm does, or the name reported would not
        // match the depth actually used.
        var ratio = MaxLengthToDiameterRatio ?? shopDefaultRatio;
        var rigidLimitMm = ratio is > 0 ? ratio * DiameterMm : (double?)null;
        // On a tie between rigidity and reach, "listed reach" is named; rigidity is named only
        // when strictly shorter, so 24 mm rigid against 30 mm reach names rigidity.
        return (ReachMm, rigidLimitMm) switch
        {
            ({ } reach, { } rigid) when rigid < reach => $"rigidity at L/D {ratio:F1}",
            ({ } _, { } _) => "listed reach",
            ({ } _, null) => "listed reach",
            (null, { } _) => $"rigidity at L/D {ratio:F1}",
            _ => "nothing",
        };
    }
}

/// <summary>
/// The shop's available machines and cutting tools, with an optional shop-wide default
/// length-to-diameter ratio for tools that carry none of their own.
/// </summary>
public sealed record ShopCapability(
    IReadOnlyList<Machine> Machines,
    IReadOnlyList<CuttingTool> Tools,
    double? DefaultMaxLengthToDiameterRatio = null)
{
    /// <summary>The highest axis count among available machines.</summary>
    public int MaxAxes => Machines.Count == 0 ? 0 : Machines.Max(m => m.Axes);

    /// <summary>The smallest-diameter available tool.</summary>
    public CuttingTool? SmallestTool => Tools.Count == 0 ? null : Tools.OrderBy(t => t.DiameterMm).First();
}
