using System;
using System.Collections.Generic;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which stretch of the drawing's view chain belongs to one sheet: the sheet's own view and the
/// views after it, up to the next sheet. Pure logic over the chain as
/// <see cref="DrawingViewWalk"/> describes it.
/// </summary>
internal static class SheetViewScope
{
    /// <summary>One link of the chain: whether it is a sheet, and a sheet's name.</summary>
    public readonly record struct ChainEntry(bool IsSheet, string? SheetName);

    /// <summary>The stretch found — a start index and count — and what a caller must know about how it was found.</summary>
    public readonly record struct Scope(int Start, int Count, string? Diagnostic);

    /// <summary>
    /// The stretch of <paramref name="sheetName"/>. A chain with no sheet in it is taken whole; a sheet
    /// that cannot be named or found gives the first sheet's stretch, with a diagnostic when the chain
    /// holds other sheets it could have been.
    /// </summary>
    public static Scope ForSheet(IReadOnlyList<ChainEntry> chain, string? sheetName)
    {
        var sheets = new List<int>();
        for (int index = 0; index < chain.Count; index++)
        {
            if (chain[index].IsSheet) sheets.Add(index);
        }
        if (sheets.Count == 0) return new Scope(0, chain.Count, null);

        int found = sheetName is null
            ? -1
            : sheets.FindIndex(at => string.Equals(chain[at].SheetName, sheetName, StringComparison.OrdinalIgnoreCase));
        string? diagnostic = null;
        if (found < 0)
        {
            found = 0;
            if (sheets.Count > 1)
            {
                diagnostic = sheetName is null
                    ? "the active sheet could not be named, so the views of the first sheet in the chain were read"
                    : $"the active sheet '{sheetName}' is not in the view chain, so the views of the first sheet were read";
            }
        }
        int start = sheets[found];
        int end = found + 1 < sheets.Count ? sheets[found + 1] : chain.Count;
        return new Scope(start, end - start, diagnostic);
    }
}
