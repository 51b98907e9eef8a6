using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.ComponentMove;

/// <summary>
/// One <c>move_component</c> call, in metres and radians: a relative translation, a turn about an
/// axis through a pivot, and/or an absolute position for the component's origin.
/// </summary>
public sealed class ComponentMoveSpec
{
    public string ComponentPath { get; init; } = "";
    public double DeltaXMeters { get; init; }
    public double DeltaYMeters { get; init; }
    public double DeltaZMeters { get; init; }

    /// <summary>The unit axis of the turn, in assembly space.</summary>
    public Vec3 RotationAxis { get; init; }
    public double RotationRadians { get; init; }

    /// <summary>The point the turn is about; null turns the component about its own origin.</summary>
    public Vec3? PivotMeters { get; init; }

    /// <summary>Where the component's origin is sent; null leaves the position to the delta.</summary>
    public Vec3? PositionMeters { get; init; }

    public bool HasTranslation => DeltaXMeters != 0 || DeltaYMeters != 0 || DeltaZMeters != 0 || PositionMeters is not null;
    public bool HasRotation => RotationRadians != 0;
}
