// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swGtolGeomCharSymbol_e
{
    swGcsANG = 0,
    swGcsCIRCRUNOUT = 1,
    swGcsCONC = 2,
    swGcsCYL = 3,
    swGcsFLAT = 4,
    swGcsLINEPROF = 5,
    swGcsNONE = 6,
    swGcsPARALLEL = 7,
    swGcsPERP = 8,
    swGcsPOSITION = 9,
    swGcsROUND = 10,
    swGcsSTRAIGHT = 11,
    swGcsSURFPROF = 12,
    swGcsSYMMETRY = 13,
    swGcsTOTALRUNOUT = 14,
}
