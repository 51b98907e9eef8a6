// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swTableColumnTypes_e
{
    swBomTableColumnType_ComponentReference = 0,
    swBomTableColumnType_CutListProperties = 1,
    swBomTableColumnType_Equation = 2,
    swBomTableColumnType_ItemNumber = 3,
    swBomTableColumnType_PartNumber = 4,
    swBomTableColumnType_Quantity = 5,
    swBomTableColumnType_ToolboxProperty = 6,
    swBomTableColumnType_UnitOfMeasure = 7,
}
