// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swMateType_e
{
    swMateANGLE = 0,
    swMateCAMFOLLOWER = 1,
    swMateCOINCIDENT = 2,
    swMateCONCENTRIC = 3,
    swMateDISTANCE = 4,
    swMateGEAR = 5,
    swMateHINGE = 6,
    swMateLINEARCOUPLER = 7,
    swMateLOCK = 8,
    swMatePARALLEL = 9,
    swMatePERPENDICULAR = 10,
    swMatePROFILECENTER = 11,
    swMateRACKPINION = 12,
    swMateRACK_PINION = swMateRACKPINION,
    swMateSCREW = 13,
    swMateSLOT = 14,
    swMateSYMMETRIC = 15,
    swMateTANGENT = 16,
    swMateUNIVERSALJOINT = 17,
    swMateWIDTH = 18,
}
