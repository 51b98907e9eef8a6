namespace Vellafen.Drawings.Contracts;

/// <summary>A model-space point in millimetres.</summary>
public sealed class PointMm
{
    [System.Text.Json.Serialization.JsonPropertyName("x")]
    public double X { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("y")]
    public double Y { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("z")]
    public double Z { get; set; }

    /// <summary>The coordinate on one axis (<see cref="GeometryAxis"/>: 0 = X, 1 = Y, 2 = Z).</summary>
    public double Along(int axis) => axis switch
    {
        0 => X,
        1 => Y,
        2 => Z,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>The point an array [x, y, z] (already in millimetres) gives; null when it holds fewer than three values.</summary>
    public static PointMm? FromArray(double[]? values) =>
        values is { Length: >= 3 } ? new PointMm { X = values[0], Y = values[1], Z = values[2] } : null;
}
