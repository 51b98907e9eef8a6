/*
 * Six roles in a fixed order, and BendLinePosition is the default value.
 */
namespace Vellafen.Drawings.Reference.Ddm;

public enum ReferenceDimensionRole
{
    BendLinePosition,
    Thickness,
    HoleSize,
    Angle,
    Overall,
    Other,
}
