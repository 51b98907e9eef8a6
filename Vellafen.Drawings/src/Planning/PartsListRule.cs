using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

// How we decide a parts list: which one to put on a drawing, where to put it, and what room
// it takes — together, because each of them is settled by fitting it.
public sealed record PartsListRule(
    PartsListAsked Asked,
    PartsListCorner Home,
    ModelGeometryIndex Geometry,
    IReadOnlyCollection<string> Columns,
    string? DraftingStandard)
{
    // What the policy chooses for this sheet and, when a list is chosen, the room it reserves.
    public PartsListOnSheet On(string sheetSize)
    {
        // The fit test is handed to the policy, so each candidate type is measured at this sheet
        // size before it is chosen.
        var choice = AssemblyBomPolicy.Choose(Asked, Geometry, sheetSize, type => Fits(type, sheetSize));
        return new PartsListOnSheet(
            choice.Type,
            choice.Unfit,
            choice.Type is { } chosen
                ? BomFootprint.ReserveAt(Home, Geometry, chosen, Columns, sheetSize, DraftingStandard)
                : null);
    }

    /// <summary>
    /// The first rung of the ladder on which the policy picks a list; null when no rung can carry
    /// one.
    /// </summary>
    public string? SmallestSheetFrom(string sheetSize) => SheetGeometry.LadderFor(sheetSize)
        .FirstOrDefault(rung => On(rung).Type is not null);

    // A list type fits if, drawn from Home at that size, it stays legible on the sheet.
    private bool Fits(string? type, string sheetSize) =>
        BomFootprint.FitsAtLegibleText(Home, Geometry, type, Columns, sheetSize, DraftingStandard);
}
