namespace Vellafen.Drawings.Contracts.Program;

// The tiers of detail an op statement expresses its content in, named once so every reader means the same thing by each name.
public static class OpTiers
{
    // Whether an operand tier names its entity exactly: a geometric reference or a pick.
    public static bool IsExact(OperandTier tier) =>
        tier is OperandTier.Geom or OperandTier.Pick;

    // Whether a placement tier fixes its point exactly: sheet millimetres or a fraction of the sheet.
    public static bool IsExact(PlacementTier tier) =>
        tier is PlacementTier.SheetMm or PlacementTier.Normalized;
}
