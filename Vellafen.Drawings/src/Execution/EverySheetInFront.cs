using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Runs a piece of work on every sheet of a drawing. Each sheet is brought to the front
/// before the work runs on it.
///
/// <para>
/// The sheet that was in front is brought back to the front afterwards. This also happens
/// when the work throws. When the sheets cannot be listed, the work runs once on the sheet
/// in front. See <see cref="Each"/>.
/// </para>
/// </summary>
public static class EverySheetInFront
{
    // Each reason is meaningful alone: a caller's warning reads "only the sheet in front is
    // filled in ... because <why>", and two reasons for the same inability to enumerate would
    // say it twice.
    private const string SheetListUnread = "the sheet list could not be read";
    private const string FrontUnnamed = "the sheet in front could not be named, so it could not be brought back";

    /// <summary>
    /// Runs <paramref name="onTheSheetInFront"/> on every sheet.
    /// <para>
    /// Each sheet is brought to the front before the work runs on it. The sheet that was in
    /// front is brought back afterwards. When the sheet list is empty or unreadable, or the
    /// sheet in front has no readable name, the work runs once on the sheet in front.
    /// </para>
    /// </summary>
    public static Visit Each(IDrawingDoc drawing, Action<string?> onTheSheetInFront)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(onTheSheetInFront);

        // Read before the walk starts, because this is the sheet the finally block brings back to
        // the front.
        var front = DrawingSheetEditOps.CurrentSheetName(drawing);
        var sheets = DrawingSheetEditOps.SheetNames(drawing);

        // A null front alone forces the single run: without its name the walk could not bring it
        // back afterwards.
        if (sheets is null || sheets.Count == 0 || front is null)
        {
            onTheSheetInFront(front);
            // An empty list and an unreadable list give the same reason, since both leave the walk
            // with nothing to step through.
            var why = sheets is null || sheets.Count == 0 ? SheetListUnread : FrontUnnamed;
            return new Visit(why, front, Array.Empty<Unreached>(), null);
        }

        var unreached = new List<Unreached>();
        Unreached? notBackInFront = null;
        try
        {
            foreach (var sheet in sheets)
            {
                // A sheet that cannot be brought forward is skipped, not retried, so the work
                // never runs on whatever sheet happens to be in front instead.
                if (BroughtToFront(drawing, sheet) is { } why)
                {
                    unreached.Add(new Unreached(sheet, why));
                    continue;
                }

                onTheSheetInFront(sheet);
            }
        }
        finally
        {
            // An exception out of the work on the last sheet would leave the document on that
            // sheet, which is then the one the caller saves.
            if (BroughtToFront(drawing, front) is { } why)
            {
                notBackInFront = new Unreached(front, why);
            }
        }

        return new Visit(null, front, unreached, notBackInFront);
    }

    /// <summary>Null when <paramref name="sheet"/> is now in front.</summary>
    private static string? BroughtToFront(IDrawingDoc drawing, string sheet)
    {
        // Skipping the activation when the sheet is already in front saves a COM call; on a
        // one-sheet drawing no activation happens at all.
        if (string.Equals(DrawingSheetEditOps.CurrentSheetName(drawing), sheet, StringComparison.Ordinal))
        {
            return null;
        }

        var activate = ComRead.Attempt("IDrawingDoc.ActivateSheet", () => drawing.ActivateSheet(sheet));
        // A true return from ActivateSheet is not taken on trust: the current name is read again
        // to confirm the switch.
        return activate.Value
            && string.Equals(DrawingSheetEditOps.CurrentSheetName(drawing), sheet, StringComparison.Ordinal)
            ? null
            : activate.WhyFalse();
    }

    /// <summary><paramref name="Sheet"/> could not be brought to the front, because <paramref name="Why"/>.</summary>
    public sealed record Unreached(string Sheet, string Why);

    /// <summary>
    /// How the walk over the drawing's sheets turned out: whether every sheet was attended to,
    /// and which was the sheet in front.
    /// <para>
    /// When the sheet list or the name of the sheet in front cannot be read, the work runs
    /// once on the sheet in front.
    /// </para>
    /// </summary>
    /// <param name="OnlyTheFrontBecause">
    /// Why only the sheet in front was attended to, or null when every sheet was visited.
    /// </param>
    /// <param name="Front">The sheet that was in front, and the one the walk ends on.</param>
    /// <param name="Unreached">Sheets that could not be brought to the front, each with its reason.</param>
    /// <param name="NotBackInFront">Why <paramref name="Front"/> could not be brought back to the front.</param>
    public sealed record Visit(
        string? OnlyTheFrontBecause,
        string? Front,
        IReadOnlyList<Unreached> Unreached,
        Unreached? NotBackInFront);
}
