namespace Vellafen.AddIn.Core.DynamicContext;

using Vellafen.FeatureEngine.Base;

/// <summary>
/// Approximate target-environment positions in <b>model metres</b>, one per axis, each optional.
/// </summary>
/// <remarks>
/// An omitted axis is unconstrained. The tolerance defaults to 5 mm.
/// </remarks>
internal readonly record struct ApproximatePositionFilter(
    double? XMeters, double? YMeters, double? ZMeters, double ToleranceMeters) {
    /// <summary>
    /// The keys are in millimetres, but every stored value is in metres; From converts each one on
    /// read.
    /// </summary>
    internal const string XKey = "approximateXMm";
    internal const string YKey = "approximateYMm";
    internal const string ZKey = "approximateZMm";
    internal const string ToleranceKey = "toleranceMm";

    /// <summary>
    /// Whether any axis was named, so that the filter narrows anything at all.
    /// </summary>
    internal bool NarrowsAnything => XMeters != null || YMeters != null || ZMeters != null;

    /// <summary>
    /// Reads <c>approximateXMm</c> / <c>approximateYMm</c> / <c>approximateZMm</c> / <c>toleranceMm</c>
    /// and converts to metres.
    /// </summary>
    internal static ApproximatePositionFilter From(IReadOnlyDictionary<string, object> input) =>
        new(AxisMeters(input, XKey), AxisMeters(input, YKey), AxisMeters(input, ZKey),
            UnitConvert.MmToMeters(ToolInputReader.GetNullableDouble(input, ToleranceKey) ?? ProbeLimits.ApproximateMatchToleranceMm));

    /// <summary>
    /// Is the position within tolerance on <b>every axis the caller named</b> — an omitted
    /// axis is unconstrained, not wrong.
    /// </summary>
    internal bool Accepts(double xMeters, double yMeters, double zMeters) =>
        WithinTolerance(xMeters, XMeters) && WithinTolerance(yMeters, YMeters)
        && WithinTolerance(zMeters, ZMeters);

    /// <summary>
    /// The squared distance from the anchor, summing only the named axes, in model-metres².
    /// </summary>
    internal double DistanceSquaredFrom(double xMeters, double yMeters, double zMeters) =>
        AxisOffsetSquared(xMeters, XMeters) + AxisOffsetSquared(yMeters, YMeters)
        + AxisOffsetSquared(zMeters, ZMeters);

    /// <summary>
    /// An unnamed axis always passes, and a distance exactly equal to the tolerance is accepted.
    /// </summary>
    private bool WithinTolerance(double meters, double? wanted) =>
        wanted is not { } value || Math.Abs(meters - value) <= ToleranceMeters;

    /// <summary>
    /// An unnamed axis adds nothing to the distance. For example, with only X named at 0.010 m, a
    /// point at x = 0.013 gives 0.000009 m², whatever its Y and Z are.
    /// </summary>
    private static double AxisOffsetSquared(double meters, double? wanted) {
        if (wanted is not { } value)
            return 0;
        var difference = meters - value;
        return difference * difference;
    }

    private static double? AxisMeters(IReadOnlyDictionary<string, object> input, string key) =>
        ToolInputReader.GetNullableDouble(input, key) is { } mm ? UnitConvert.MmToMeters(mm) : null;
}
