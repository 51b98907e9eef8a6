/*
 * Holds one fillet feature's settings in init-only properties. Edges are EdgeReference records,
 * Shape is an optional FilletShape from the feature engine, and VariableRadiusPoint entries each
 * pair a parameter with a radius.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

using System.Collections.Generic;
using Vellafen.FeatureEngine.Operations.FilletEdit;

public sealed class FilletParameters
{
    public int? FilletType { get; init; }
    /// <summary>
    /// Nullable yet defaulted to empty, so it is null only when a caller sets null explicitly.
    /// </summary>
    public string? FilletTypeName { get; init; } = "";
    public double DefaultRadiusMeters { get; init; }
    public FilletShape? Shape { get; init; }
    public bool? TangentPropagation { get; init; }
    public int ItemCount { get; init; }
    public bool? PropagateToTangentFaces { get; init; }
    public bool? CurvatureContinuous { get; init; }
    public bool? AsymmetricFillet { get; init; }
    public double? Radius2Meters { get; init; }
    public int? OverflowType { get; init; }
    public List<EdgeReference>? Edges { get; init; }
    public List<VariableRadiusPoint>? VariableRadiusPoints { get; init; }
}

public sealed class VariableRadiusPoint
{
    public double Parameter { get; init; }
    public double RadiusMeters { get; init; }
    public double[]? Point { get; init; }
}
