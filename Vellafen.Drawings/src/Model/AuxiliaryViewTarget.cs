using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// The direction an AuxiliaryView looks in: perpendicular to a face the six
/// principal projections all see at an angle.
/// </summary>
public sealed record AuxiliaryViewTarget(
    DirectionXyz FaceNormal,
    PointMm CenterMm,
    double AreaMm2,
    string Reason);
