/*
 * Assembly mate kinds, the standard ones first, then mechanical kinds such as Hinge, Gear and
 * Screw.
 */
namespace Vellafen.FeatureEngine.Context;

public enum MateKind
{
    Concentric, Coincident, Parallel, Distance, Perpendicular, Angle,
    Tangent, Lock, Width, Symmetric, ProfileCenter,
    Hinge, Slot, CamFollower, Gear, RackPinion, Screw, UniversalJoint,
    LinearCoupler
}
