using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The nominal diameter and the number of co-located circular edges of one
/// view that share it, for the cylindrical-datum leader text.
/// </summary>
public readonly record struct CircularEdgeGroup(double DiameterMm, int Count);

/// <summary>
/// A circular edge met while grouping: the entity, its diameter and its normal.
/// </summary>
internal readonly record struct SeenCircle(object Entity, double DiameterMm, Vellafen.FeatureEngine.Context.Vec3 Normal);
