using System;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The outcome of validating the contour of one sketch.
/// </summary>
public sealed class ContourValidationResult
{
    public bool Closed { get; init; }

    public int PathEntityCount { get; init; }

    /// <summary>
    /// Closed shapes in the same sketch.
    /// </summary>
    public int ClosedShapeCount { get; init; }

    /// <summary>
    /// How many separate contours the sketch's path entities form.
    /// </summary>
    public int ContourCount { get; init; }

    /// <summary>
    /// The places where a contour fails to join up into one chain.
    /// </summary>
    public IReadOnlyList<ContourGap> Gaps { get; init; } = Array.Empty<ContourGap>();

    /// <summary>
    /// Which rule the contour failed, when it failed one.
    /// </summary>
    public ContourRejection Rejection { get; init; }

    /// <summary>
    /// Human-readable text; not parsed elsewhere in these files.
    /// </summary>
    public string Summary { get; init; } = "";
}
