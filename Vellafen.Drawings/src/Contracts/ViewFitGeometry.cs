using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The shape of a view as the sheet holds it: its outline
/// <c>[left, bottom, right, top]</c> and the sheet's own size
/// <c>[width, height]</c>.
/// </summary>
public sealed record ViewOnPaper([property: JsonPropertyName("outlineM")] double[] OutlineM,
    [property: JsonPropertyName("paperM")] double[] PaperM)
{
    /// <summary>
    /// Two thousandths of a unit, read as 2 mm since every measure here is in metres.
    /// </summary>
    private const double Tolerance = 0.002;

    /// <param name="outlineM">The view's outline <c>[left, bottom, right, top]</c>.</param>
    /// <param name="paperWidthM">The sheet's own width, where a sheet is open.</param>
    /// <param name="paperHeightM">The sheet's own height, where a sheet is open.</param>
    public static ViewOnPaper? Of(double[]? outlineM, double? paperWidthM, double? paperHeightM) =>
        outlineM is { Length: >= 4 } && paperWidthM is > 0 && paperHeightM is > 0
            ? new([.. outlineM.Take(4)], [paperWidthM.Value, paperHeightM.Value])
            : null;

    /// <summary>
    /// Whether this view reaches past no paper edge further than
    /// <paramref name="reference"/> does. Where the reference lies wholly off
    /// the paper, so must this view; where only this view does, it fails.
    /// </summary>
    public bool NoFurtherOffThan(ViewOnPaper reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // A parked reference allows only a parked view; a parked view fails against an unparked
        // reference.
        if (reference.IsParked) return IsParked;
        if (IsParked) return false;
        // Compared edge by edge, e.g. a reach of 0.011 on the right passes when the reference
        // reaches 0.010.
        return ReachPastEdges.Zip(reference.ReachPastEdges).All(edge => edge.First <= edge.Second + Tolerance);
    }

    /// <summary>
    /// How far the outline reaches past each paper edge in order left, bottom,
    /// right, top — negative where it did not reach.
    /// </summary>
    private double[] ReachPastEdges =>
    [
        -OutlineM[0], -OutlineM[1], OutlineM[2] - PaperM[0], OutlineM[3] - PaperM[1],
    ];

    /// <summary>
    /// Whether the view lies wholly off the paper on some side.
    /// </summary>
    private bool IsParked =>
        OutlineM[0] >= PaperM[0] - Tolerance || OutlineM[1] >= PaperM[1] - Tolerance ||
        OutlineM[2] <= Tolerance || OutlineM[3] <= Tolerance;
}

/// <summary>
/// Which overall sizes of a view are dimensioned.
/// </summary>
public sealed record ViewOverallSize
{
    [JsonPropertyName("horizontal")] public bool Horizontal { get; init; }
    [JsonPropertyName("vertical")] public bool Vertical { get; init; }
}
