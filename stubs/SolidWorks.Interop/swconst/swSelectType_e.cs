// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swSelectType_e
{
    swSelBODYFEATURES = 0,
    swSelEDGES = 1,
    swSelFACES = 2,
    swSelVERTICES = 3,
    swSelCOMPONENTS = 4,
    swSelDATUMAXES = 5,
    swSelDATUMPLANES = 6,
    swSelDATUMPOINTS = 7,
    swSelDETAILCIRCLES = 8,
    swSelSKETCHES = 9,
    swSelDIMENSIONS = 10,
    swSelDRAWINGVIEWS = 11,
    swSelEXTSKETCHPOINTS = 12,
    swSelEXTSKETCHSEGS = 13,
    swSelGTOLS = 14,
    swSelMATES = 15,
    swSelREFCURVES = 16,
    swSelREFSURFACES = 17,
    swSelSKETCHPOINTS = 18,
    swSelSKETCHSEGS = 19,
    swSelSOLIDBODIES = 20,
    swSelSURFACEBODIES = 21,
}
