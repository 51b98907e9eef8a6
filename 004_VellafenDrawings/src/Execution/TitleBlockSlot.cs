namespace Vellafen.Drawings.Execution;

public enum TitleBlockSlot
{
    None,
    Unknown,
    Weight,
    Date,
    DrawnBy,
    StockSize,
    DrawingNumber,
    Description,
    Revision,
    Material,
    Finish,
    Company,
    UnresolvedField,
    PartNumber,
    OverallSize,
    Unmapped,
    Scale,
    SheetSize,
}
