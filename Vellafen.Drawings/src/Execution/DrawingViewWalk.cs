using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>The views of one sheet, the sheet itself kept apart.</summary>
public sealed record SheetOfViews(IView Sheet, IReadOnlyList<IView> Views);

/// <summary>
/// The views a drawing holds, reached through either of the two APIs SOLIDWORKS offers.
///
/// Both live on <see cref="IDrawingDoc"/>:
/// <c>GetFirstView</c> and <c>IView.GetNextView</c> traverse one chain in display
/// order, which is what this uses when <c>GetViews</c> is unavailable.
///
/// <para><b>Sheets.</b>  In a drawing with several sheets the chain continues
/// across them, so it is split at each sheet view it meets.</para>
/// </summary>
public static class DrawingViewWalk
{
    /// <summary>
    /// Where both walks stop when the host cannot be trusted not to loop forever.
    /// </summary>
    public const int MaxViews = 2000;

    /// <summary>
    /// Not used by the shown methods, whose messages spell this wording out in full.
    /// </summary>
    private const string ActiveSheetOnly = "so only the active sheet's views were read";

    /// <summary>
    /// Groups the drawing's views by sheet.  Uses <c>GetViews</c>, which reports every
    /// sheet; where that is unavailable, splits the single display-order chain at each
    /// sheet it names.
    /// </summary>
    /// <param name="diagnostics">
    /// Records whatever a caller must not mistake for a normal answer.
    /// </param>
    public static IReadOnlyList<SheetOfViews> Sheets(IDrawingDoc drawing, global::System.Collections.Generic.ICollection<string>? diagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(drawing);

        var sheets = new List<SheetOfViews>();
        var counted = 0;
        // Each group starts with its sheet view, so the sheet itself is taken from index zero and
        // skipped in the views.
        foreach (var group in Grouped(drawing, diagnostics))
        {
            var views = new List<IView>();
            foreach (var view in group.Skip(1))
            {
                // Only non-sheet views count towards the guard; past it, the sheet reached so far
                // is kept with the views gathered before the cut, and later sheets are dropped.
                if (++counted > MaxViews)
                {
                    diagnostics?.Add($"view walk stopped at the {MaxViews}-view guard — the drawing was read only in part");
                    sheets.Add(new SheetOfViews(group[0], views));
                    return sheets;
                }

                views.Add(view);
            }

            sheets.Add(new SheetOfViews(group[0], views));
        }

        return sheets;
    }

    /// <summary>Every view on every sheet, sheets included.</summary>
    public static IEnumerable<IView> ViewsOnEverySheet(IDrawingDoc drawing, global::System.Collections.Generic.ICollection<string>? diagnostics = null) =>
        Sheets(drawing, diagnostics).SelectMany(sheet => sheet.Views.Prepend(sheet.Sheet));

    /// <summary>
    /// Every view on the <i>active</i> sheet, sheet first.
    /// </summary>
    public static IReadOnlyList<IView> ViewsOnCurrentSheet(IDrawingDoc drawing, global::System.Collections.Generic.ICollection<string>? diagnostics = null)
    {
        var chain = Chain(drawing, diagnostics).ToList();
        // The chain is read once and kept as a list, so the range the scope returns indexes the
        // same views it described.
        var scope = SheetViewScope.ForSheet(Describe(chain, diagnostics), CurrentSheetName(drawing, diagnostics));
        if (scope.Diagnostic is { } reported)
            Record(diagnostics, reported);

        return chain.GetRange(scope.Start, scope.Count);
    }

    /// <summary>
    /// Only the views on the active sheet that show a model — sheet views excluded,
    /// as are views whose type cannot be read.
    /// </summary>
    public static IReadOnlyList<IView> ModelViewsOnCurrentSheet(IDrawingDoc drawing, global::System.Collections.Generic.ICollection<string>? diagnostics = null) =>
        ViewsOnCurrentSheet(drawing, diagnostics).Where(IsModelView).ToList();

    /// <summary>
    /// The active sheet's own sheet view.
    /// </summary>
    /// <remarks>
    /// Found by its view type rather than by index.  <see langword="null"/> only when
    /// the active sheet's views carry no sheet view at all.
    /// </remarks>
    public static IView? SheetView(IDrawingDoc drawing, global::System.Collections.Generic.ICollection<string>? diagnostics = null) =>
        ViewsOnCurrentSheet(drawing, diagnostics).FirstOrDefault(IsSheetView);

    /// <summary>
    /// The model a view on the current sheet reads, in whatever reference form the
    /// host gives — the first model view that names one.
    /// </summary>
    public static string? ReferencedModelPath(IDrawingDoc drawing)
    {
        foreach (var view in ModelViewsOnCurrentSheet(drawing))
        {
            string? path;
            // A view that cannot name its model is passed over in favour of the next one.
            try { path = view.GetReferencedModelName(); }
            catch { continue; }

            if (!string.IsNullOrWhiteSpace(path)) return path;
        }

        return null;
    }

    private static IEnumerable<IReadOnlyList<IView>> Grouped(IDrawingDoc drawing, ICollection<string>? diagnostics)
    {
        var sheets = EverySheet(drawing, diagnostics);
        // An empty or failed GetViews falls back to the display-order chain, which may reach only
        // the active sheet.
        return sheets is { Count: > 0 } ? sheets : SplitAtEachSheet(Chain(drawing, diagnostics));
    }

    private static List<IReadOnlyList<IView>> SplitAtEachSheet(IEnumerable<IView> chain)
    {
        var sheets = new List<IReadOnlyList<IView>>();
        List<IView>? current = null;
        foreach (var view in chain)
        {
            // Views met before the first sheet view have no group and are dropped.
            if (IsSheetView(view)) sheets.Add(current = []);
            current?.Add(view);
        }

        return sheets;
    }

    private static List<IReadOnlyList<IView>>? EverySheet(IDrawingDoc drawing, ICollection<string>? diagnostics)
    {
        object raw;
        try { raw = drawing.GetViews(); }
        catch (Exception ex)
        {
            Record(diagnostics, $"GetViews failed ({ex.GetType().Name}), so only the active sheet's views were read");
            return null;
        }

        // Groups that are empty or do not open with a sheet view are discarded, so every group
        // kept has its sheet at index zero.
        var sheets = (raw as object[] ?? []).Select(sheet => (sheet as object[] ?? []).OfType<IView>().ToList())
            .Where(group => group.Count > 0 && IsSheetView(group[0]))
            .Select(group => (IReadOnlyList<IView>)group).ToList();
        if (sheets.Count == 0)
            Record(diagnostics, "GetViews named no sheet, so only the active sheet's views were read");

        return sheets;
    }

    private static IEnumerable<IView> Chain(IDrawingDoc drawing, ICollection<string>? diagnostics)
    {
        ArgumentNullException.ThrowIfNull(drawing);

        object? view = First(drawing, diagnostics);
        var walked = 0;

        while (view is IView current)
        {
            // Counts before yielding, so at most MaxViews views come out even if the host's chain
            // loops.
            if (walked++ >= MaxViews)
            {
                diagnostics?.Add($"view walk stopped at the {MaxViews}-view guard — the drawing was read only in part");
                yield break;
            }

            yield return current;
            view = Next(current, diagnostics);
        }
    }

    /// <summary>
    /// The chain as the pure seam sees it — sheet membership and the sheet's own
    /// name, with nothing of <see cref="IView"/> attached.
    /// </summary>
    private static List<SheetViewScope.ChainEntry> Describe(IReadOnlyList<IView> chain, ICollection<string>? diagnostics)
    {
        var described = new List<SheetViewScope.ChainEntry>(chain.Count);
        foreach (var view in chain)
        {
            var sheet = IsSheetView(view);
            // Only sheet views are named, because the scope needs just their names to find the
            // active sheet.
            described.Add(new(sheet, sheet ? SheetNameOf(view, diagnostics) : null));
        }

        return described;
    }

    /// <summary>
    /// <see langword="null"/> where the host cannot name the sheet — recorded as a
    /// diagnostic.
    /// </summary>
    private static string? SheetNameOf(IView sheetView, ICollection<string>? diagnostics)
    {
        try { return sheetView.GetName2(); }
        catch (Exception ex)
        {
            Record(diagnostics, $"a sheet in the view chain could not be named ({ex.GetType().Name}) — the active sheet cannot be told apart from the others");
            return null;
        }
    }

    /// <summary>
    /// Adds the message unless the same sentence is already there.
    /// </summary>
    private static void Record(ICollection<string>? diagnostics, string message)
    {
        // Repeated failures, such as one per unnamed sheet, are reported once; the guard and
        // view-read messages bypass this and may repeat.
        if (diagnostics is not null && !diagnostics.Contains(message)) diagnostics.Add(message);
    }

    /// <summary>
    /// The sheet the drawing has open, by name — <see langword="null"/> where the
    /// host will not say.
    /// </summary>
    private static string? CurrentSheetName(IDrawingDoc drawing, ICollection<string>? diagnostics)
    {
        try { return (drawing.GetCurrentSheet() as ISheet)?.GetName(); }
        catch (Exception ex)
        {
            Record(diagnostics, $"GetCurrentSheet failed: {ex.GetType().Name}");
            return null;
        }
    }

    private static int? TypeOf(IView view)
    {
        try { return view.Type; }
        catch { return null; }
    }

    private static bool IsModelView(IView view) =>
        TypeOf(view) is { } type && type != (int)swDrawingViewTypes_e.swDrawingSheet;

    /// <summary>
    /// A view whose type cannot be read does not count as a sheet.
    /// </summary>
    private static bool IsSheetView(IView view) => TypeOf(view) == (int)swDrawingViewTypes_e.swDrawingSheet;

    private static object? First(IDrawingDoc drawing, ICollection<string>? diagnostics)
    {
        // Never rethrown: a failure here is answered with a diagnostic.
        try { return drawing.GetFirstView(); }
        catch (Exception ex) { diagnostics?.Add($"GetFirstView failed: {ex.GetType().Name}"); return null; }
    }

    /// <summary>
    /// A failed step ends the chain at that view, and the views already walked are kept.
    /// </summary>
    private static object? Next(IView view, ICollection<string>? diagnostics)
    {
        try { return view.GetNextView(); }
        catch (Exception ex) { diagnostics?.Add($"GetNextView failed: {ex.GetType().Name}"); return null; }
    }
}
