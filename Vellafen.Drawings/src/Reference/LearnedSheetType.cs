using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// One page a learning knew a drawing by: the view its sheet was shown as, and the sheet itself.
/// </summary>
public sealed record LearnedSheetType(string PartType, LearnedSheet Sheet)
{
    /// <summary>
    /// How a learned sheet is said back to the engineer: what it was and what it showed, in the
    /// words every question and report says them in.
    /// </summary>
    public string Said
        => $"sheet {Sheet.Number} of {Sheet.Of} as the " +
           $"{(RuleScopes.IsExploded(PartType) ? "exploded assembly" : "assembly")}";

    /// <summary>
    /// Two or more of these, said together.
    /// </summary>
    public static string SaidTogether(IEnumerable<LearnedSheetType> sheets)
        => string.Join(" and ", sheets.Select(sheet => sheet.Said));
}
