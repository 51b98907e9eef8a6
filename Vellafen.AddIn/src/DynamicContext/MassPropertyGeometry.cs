using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Mass properties as SolidWorks computed them, with the bounding box converted to
/// millimetres for display.
/// </summary>
internal sealed record MassPropertyGeometry(
    double? MassKg,
    double? VolumeMm3,
    string? MaterialName,
    int? SolidBodyCount,
    double[]? BoxMetres)
{
    /// <summary>
    /// Public serialization keys. A dictionary-keyed downstream plan can reference these as
    /// literal strings, so they stay stable.
    /// </summary>
    internal const string ExtentsMmKey = "boundingBoxMm";
    /// <summary>
    /// Renaming any of these breaks plans that look the values up by literal key.
    /// </summary>
    internal const string MinMmKey = "boundingBoxMinMm";
    internal const string MaxMmKey = "boundingBoxMaxMm";
    internal const string MassKgKey = "massKg";
    internal const string VolumeMm3Key = "volumeMm3";
    internal const string MaterialNameKey = "materialName";
    internal const string SolidBodyCountKey = "solidBodyCount";

    // ── Derived values ───────────────────────────────────────────────────

    /// <summary>The metre box read once, after its length check.</summary>
    private double[]? Box => BoxMetres is { Length: >= 6 } b ? b : null;

    // Metres from the API, millimetres for the operator. The single place that converts.
    private static double Mm(double metres) => MeasurementPrecision.LengthMmFromMeters(metres);

    /// <summary>Overall extents X,Y,Z, from the corners. Independent of their order.</summary>
    public double[]? ExtentsMm => Box is { } b
        ? new[] { Mm(Math.Abs(b[3] - b[0])), Mm(Math.Abs(b[4] - b[1])), Mm(Math.Abs(b[5] - b[2])) }
        : null;

    /// <summary>The first corner of the box, in millimetres.</summary>
    public double[]? MinMm => Box is { } b ? new[] { Mm(b[0]), Mm(b[1]), Mm(b[2]) } : null;

    /// <summary>
    /// The second corner, in millimetres. Like MinMm it copies the corner as stored, so on a box
    /// given with reversed corners it can be below the first.
    /// </summary>
    public double[]? MaxMm => Box is { } b ? new[] { Mm(b[3]), Mm(b[4]), Mm(b[5]) } : null;

    /// <summary>
    /// The keys for one record. <c>null</c> entries are omitted rather than rejected:
    /// bounds can be absent while mass is known, and a key with no value asserts nothing.
    /// </summary>
    public Dictionary<string, object?> Block()
    {
        // Insertion order is extents, corners, mass, volume, material, body count; every key is
        // optional.
        var block = new Dictionary<string, object?>();
        Add(block, ExtentsMmKey, ExtentsMm);
        Add(block, MinMmKey, MinMm);
        Add(block, MaxMmKey, MaxMm);
        Add(block, MassKgKey, MassKg);
        Add(block, VolumeMm3Key, VolumeMm3);
        Add(block, MaterialNameKey, MaterialName);
        Add(block, SolidBodyCountKey, SolidBodyCount);
        return block;
    }

    /// <summary>Copies the block's entries into a flat payload.</summary>
    public void WriteTo(IDictionary<string, object?> payload)
    {
        // Overwrites existing payload keys of the same name and never removes keys that the block
        // omits.
        foreach (var entry in Block())
            payload[entry.Key] = entry.Value;
    }

    /// <summary>
    /// Bridges to the collector's parsed envelope. Returns <c>null</c> when nothing is known.
    /// </summary>
    public ParametricEnvelope? Envelope()
    {
        // With a box such as (0,0,0,0.1,0.02,0.005) m, min is (0,0,0) and max is (100,20,5) mm,
        // giving a six-value box in min-then-max order.
        var min = MinMm;
        var max = MaxMm;
        double[]? box = min is not null && max is not null
            ? new[] { min[0], min[1], min[2], max[0], max[1], max[2] }
            : null;

        // Null only when every field is unknown; a known mass alone still produces an envelope
        // with a null box.
        return box is null && MaterialName is null && SolidBodyCount is null
               && MassKg is null && VolumeMm3 is null
            ? null
            : new ParametricEnvelope(box, VolumeMm3, MassKg, MaterialName, SolidBodyCount);
    }

    private static void Add(IDictionary<string, object?> into, string key, object? value)
    {
        // A zero mass or a zero body count is kept; only null is dropped.
        if (value is not null)
            into[key] = value;
    }
}
