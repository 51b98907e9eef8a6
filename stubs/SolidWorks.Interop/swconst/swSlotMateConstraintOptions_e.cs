// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swSlotMateConstraintOptions_e
{
    swSlotMateConstraintCentered = 0,
    swSlotMateConstraintDistance = 1,
    swSlotMateConstraintOption_DistanceAlongSlot = swSlotMateConstraintDistance,
    swSlotMateConstraint_DistanceAlongSlot = swSlotMateConstraintDistance,
    swSlotMateConstraintFree = 2,
    swSlotMateConstraintOption_Free = swSlotMateConstraintFree,
    swSlotMateConstraintPercent = 3,
    swSlotMateConstraintOption_PercentAlongSlot = swSlotMateConstraintPercent,
    swSlotMateConstraint_PercentAlongSlot = swSlotMateConstraintPercent,
}
