using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The engineering inputs for the edge-sharpness predicate — normal deviation (the angle
/// between the two faces an edge bounds), the edge's own length, its curve classification,
/// and whether either adjacent face is curved.
///
/// <para>
/// Named fields instead of loose positional parameters: two of them share a type
/// (<c>LengthMm</c>, <c>NormalDeviationDeg</c>), so a transposed pair would otherwise compile
/// and misclassify.
/// </para>
/// </summary>
/// <param name="NormalDeviationDeg">
/// Angle between the two faces the edge bounds, in degrees (0 = coplanar,
/// 90 = perpendicular). <c>null</c> when the geometry could not be evaluated.
/// </param>
/// <param name="LengthMm">The edge's length in millimetres; <c>null</c> when unknown.</param>
/// <param name="EdgeType"><c>"Line"</c>, <c>"Arc"</c>, etc.; <c>null</c> when unknown.</param>
/// <param name="TouchesCurvedFace">True when either adjacent face is non-planar; <c>null</c> when unknown.</param>
public readonly record struct EdgeSharpnessInputs(
    double? NormalDeviationDeg,
    double? LengthMm,
    string? EdgeType,
    bool? TouchesCurvedFace);
