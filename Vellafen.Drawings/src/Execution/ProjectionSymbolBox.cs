namespace Vellafen.Drawings.Execution;

using System.Collections.Generic;

/// <summary>The 2D footprint of a projection symbol, in the symbol's local space.</summary>
/// <remarks>
/// <para>
/// <see cref="MissingEdges"/> lists the edges that are not drawn; <see cref="EdgeStyleFrom"/> is the line whose display style the drawn edges take.
/// </para>
/// </remarks>
public sealed record ProjectionSymbolBox(
    double Left,
    double Bottom,
    double Right,
    double Top,
    IReadOnlyList<FormatLine> MissingEdges,
    FormatLine EdgeStyleFrom)
{
    /// <summary>The width of the footprint.</summary>
    public double Width => Right - Left;

    /// <summary>The height of the footprint.</summary>
    public double Height => Top - Bottom;

    /// <summary>The x of the footprint's centre.</summary>
    public double CentreX => (Left + Right) / 2.0;

    /// <summary>The y of the footprint's centre.</summary>
    public double CentreY => (Bottom + Top) / 2.0;

    /// <summary>The footprint as an extent: left, bottom, right, top.</summary>
    public double[] Extent => [Left, Bottom, Right, Top];
}
