namespace Vellafen.Drawings.Execution;

/// <summary>What a sheet-metal drawing lacks: bend lines, and a stated thickness where one is wanted.</summary>
public sealed record SheetMetalShortfall(int BendLinesMissing, int BendLinesTotal, bool ThicknessWanted, bool ThicknessStated)
{
    /// <summary>
    /// The empty value for And: zero counts and false flags leave any other shortfall unchanged.
    /// </summary>
    public static readonly SheetMetalShortfall None = new(0, 0, false, false);

    /// <summary>
    /// Thickness counts as missing only when it is wanted and no part of the combined drawing
    /// stated it.
    /// </summary>
    public bool ThicknessMissing => ThicknessWanted && !ThicknessStated;

    /// <summary>The two shortfalls combined: counts added, wants and statements joined.</summary>
    public SheetMetalShortfall And(SheetMetalShortfall other) =>
        new(
            BendLinesMissing + other.BendLinesMissing,
            BendLinesTotal + other.BendLinesTotal,
            ThicknessWanted || other.ThicknessWanted,
            ThicknessStated || other.ThicknessStated);
}
