namespace Vellafen.Drawings.Learning;

/// <summary>The miner's options and the constants its pieces share.</summary>
public sealed partial class RuleMiner
{
    /// <summary>The version stamped on every rule set this miner writes.</summary>
    public const string MinerVersion = "miner-1";

    private const double MetresToMm = 1000d;

    /// <summary>A span at or below this many metres runs along no axis (the read's rounding).</summary>
    private const double AxisIsFlat = 1e-6;

    /// <summary>A view whose scale is within this of the sheet's is drawn at the sheet scale.</summary>
    private const double RatioIsTheSheets = 1e-6;

    /// <summary>Entries of a model-to-view transform up to and including its translation (slots 9..11).</summary>
    private const int TransformLength = 12;

    /// <summary>The key a missing type, paper size or variability is counted under.</summary>
    private const string UnknownDimensionType = "unknown";

    /// <summary>The subject of a detail view that enlarges a component rather than a feature.</summary>
    private const string LabelPerComponent = "component";

    /// <summary>What a detail view is placed relative to: its parent view.</summary>
    private const string DetailRelativeTo = "parent";

    private readonly MinerOptions _options;

    public RuleMiner(MinerOptions? options = null) => _options = options ?? MinerOptions.Default;
}
