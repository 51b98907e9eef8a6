using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Gives every sheet of a drawing the title block, not only the sheet that was in front
/// when the document was saved.
///
/// <para>
/// Every sheet is attended to. This includes the case where the sheets cannot be read. See
/// <see cref="EverySheetInFront.Each"/>, which also explains why the walk always returns to
/// the sheet in front. Sheets that cannot be reached are reported as warnings.
/// </para>
/// </summary>
internal static class EverySheetsTitleBlock
{
    /// <summary>
    /// Writes the resolved UDF values into the title block of every sheet. It then normalizes
    /// the weight cells on each sheet.
    /// </summary>
    /// <returns>
    /// The Format Cell names reported by each sheet, with duplicates across sheets removed
    /// (ignoring case).
    /// </returns>
    public static IReadOnlyList<string> Bind(
        IModelDoc2 drawingModelDoc,
        IReadOnlyList<KeyValuePair<string, string>> written,
        List<string> warnings)
    {
        // Collected over all sheets because each sheet's format reports its own cells; a name
        // found on two sheets appears twice until the Distinct below.
        var leftAsTheFormatDrawsThem = new List<string>();
        OnEverySheet(drawingModelDoc, warnings, () =>
        {
            leftAsTheFormatDrawsThem.AddRange(
                TitleBlockWriter.BindFormatCellsTo(drawingModelDoc, written, warnings));
            TitleBlockWriter.NormalizeWeightCells(drawingModelDoc, warnings);
        });

        // Case is ignored so that "Weight" on one sheet and "WEIGHT" on another are reported once.
        return leftAsTheFormatDrawsThem.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Fits the text on every sheet to the cell it sits in. The refits are summed over all
    /// sheets, and the overruns are collected across sheets with duplicates removed.
    /// </summary>
    public static TitleBlockTextFitter.Fit Fit(IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        var refitted = 0;
        var overruns = new List<string>();
        OnEverySheet(drawingModelDoc, warnings, () =>
        {
            var fit = TitleBlockTextFitter.Apply(drawingModelDoc, warnings);
            // Summed, so refits of 2 and 3 on two sheets give 5; the overruns are merged instead,
            // since the same cell name can overrun on several sheets.
            refitted += fit.Refitted;
            overruns.AddRange(fit.Overruns);
        });

        return new TitleBlockTextFitter.Fit(
            refitted,
            overruns.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    private static void OnEverySheet(
        IModelDoc2 drawingModelDoc,
        List<string> warnings,
        Action onTheSheetInFront)
    {
        // A document that is not a drawing has no sheets to walk, so the work runs once with no
        // warning.
        if (drawingModelDoc is not IDrawingDoc drawing)
        {
            onTheSheetInFront();
            return;
        }

        // The sheet name is dropped because the writers act on whatever sheet is in front of the
        // model document.
        var visit = EverySheetInFront.Each(drawing, _ => onTheSheetInFront());

        if (visit.OnlyTheFrontBecause is { } why)
        {
            warnings.Add($"title block: only the sheet in front was filled in and fitted, because {why}");
        }

        foreach (var unreached in visit.Unreached)
        {
            // Each unreached sheet gets its own warning, so one bad sheet does not hide the
            // others.
            warnings.Add(
                $"title block: sheet '{unreached.Sheet}' could not be brought to the front " +
                $"({unreached.Why}), so its title block was left as its format draws it");
        }

        if (visit.NotBackInFront is { } stranded)
        {
            // Reported separately because the document may now be saved with a different sheet in
            // front.
            warnings.Add($"title block: sheet '{stranded.Sheet}' could not be brought back to the front ({stranded.Why})");
        }
    }
}
