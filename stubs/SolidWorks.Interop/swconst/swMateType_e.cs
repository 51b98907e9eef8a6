// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swMateType_e
{
    swMateCOINCIDENT = 0,
    swMateCONCENTRIC = 1,
    swMatePERPENDICULAR = 2,
    swMatePARALLEL = 3,
    swMateCAMFOLLOWER = 4,
    swMateDISTANCE = 5,
    swMateANGLE = 6,
    swMateGEAR = 7,
    swMateHINGE = 8,
    swMateLINEARCOUPLER = 9,
    swMateLOCK = 10,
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
