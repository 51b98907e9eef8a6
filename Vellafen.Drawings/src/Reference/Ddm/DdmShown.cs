/*
 * Decides whether a dimension, note or symbol is shown, giving the reason it is not or null when
 * it is, and each Shows overload is true exactly when the matching Why returns null.
 */
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

public static class DdmShown
{
    public static DdmUnshown? Why(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        return Why(dimension.Visible, dimension.IsDangling, dimension.DisplayData);
    }

    public static DdmUnshown? Why(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        return Why(note.Visible, note.IsDangling, note.DisplayData);
    }

    public static DdmUnshown? Why(this IDdmShown symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return Why(symbol.Visible, dangling: null, drawn: null);
    }

    public static bool Shows(DdmDimension dimension) => Why(dimension) is null;

    public static bool Shows(IDdmShown symbol) => Why(symbol) is null;

    public static bool Shows(DdmNote note) => Why(note) is null;

    /// <summary>
    /// Hidden is checked first. Dangling counts only when display data exists and holds no texts,
    /// lines, arrowheads, arcs or polylines; symbols pass neither, so only "hidden" hides them.
    /// </summary>
    static DdmUnshown? Why(string visible, bool? dangling, DdmDisplayData? drawn)
    {
        // Ordinal, so "Hidden" in another case does not hide.
        if (string.Equals(visible, "hidden", StringComparison.Ordinal))
        {
            return DdmUnshown.Hidden;
        }

        if (dangling is true && drawn is not null && NothingIn(drawn))
        {
            return DdmUnshown.DanglingWithNothingDrawn;
        }

        return null;
    }

    static bool NothingIn(DdmDisplayData drawn)
        => drawn.Texts.Count is 0
            && drawn.Lines.Count is 0
            && drawn.Arrowheads.Count is 0
            && drawn.Arcs.Count is 0
            && drawn.Polylines.Count is 0;
}
