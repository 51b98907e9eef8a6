/*
 * Carries one chamfer feature's settings as init-only values, fixed once the object initializer
 * ends; the chamfered geometry is listed through EdgeReference and VertexReference records.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

using System.Collections.Generic;

public sealed class ChamferParameters
{
    public int ChamferType { get; init; }
    public string ChamferTypeName { get; init; } = "";
    public double Distance1Meters { get; init; }
    public double? Distance2Meters { get; init; }
    public double? Distance3Meters { get; init; }
    /// <summary>
    /// Radians and degrees are set separately, and nothing in this class keeps the two in step.
    /// </summary>
    public double? AngleRadians { get; init; }
    public double? AngleDegrees { get; init; }
    public bool FlipDirection { get; init; }
    public int ItemCount { get; init; }
    public bool? TangentPropagation { get; init; }
    public bool? KeepFeatures { get; init; }
    public List<EdgeReference>? Edges { get; init; }
    public List<VertexReference>? Vertices { get; init; }
}
