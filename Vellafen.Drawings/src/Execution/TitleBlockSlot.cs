namespace Vellafen.Drawings.Execution;

/// <summary>
/// The title-block field a property name or caption stands for. <see cref="Unknown"/> (also named
/// None, Unmapped and UnresolvedField) is what a name that maps to no field gets.
/// </summary>
public enum TitleBlockSlot
{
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
    PartNumber,
    OverallSize,
    Scale,
    SheetSize,
    None = Unknown,
    Unmapped = Unknown,
    UnresolvedField = Unknown,
}
