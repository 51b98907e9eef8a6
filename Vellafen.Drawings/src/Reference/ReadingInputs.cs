namespace Vellafen.Drawings.Reference;

using System.Collections.Generic;
using Vellafen.Drawings.Contracts;

/// <summary>
/// What one reading production hands to each <see cref="PatternReading"/>.
/// </summary>
/// <param name="Structure">The structure the productions read.</param>
/// <param name="Ruling">The sheet format's ruling, or null when the file named none.</param>
/// <param name="FilledTitleBlockFields">The names of the title-block fields the file filled.</param>
/// <remarks>
/// Everything a reading production needs rides on these inputs and nowhere else, which keeps the
/// productions deterministic.
/// </remarks>
public sealed record ReadingInputs(
    DrawingStructure Structure,
    Ddm.FormatRuling? Ruling,
    IReadOnlyList<string> FilledTitleBlockFields);
