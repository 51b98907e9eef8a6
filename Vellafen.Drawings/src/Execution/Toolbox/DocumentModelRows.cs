/*
 * Builds a flat, ordered list of printable rows from a drawing's document model: sheets first,
 * then views, dimensions, notes, tables and title-block fields. Each row carries a kind, a key and
 * named text fields, and every number is turned into culture-invariant text. Missing values become
 * empty strings, so absent data still yields a row with the same fields. Notes and title-block
 * fields are also flagged when their linked text depends on the date.
 */
using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// One row per sheet, view, dimension, note, table and title-block field of a
/// <see cref="DrawingDocumentModel"/>, each value printed invariantly.
/// </summary>
internal static class DocumentModelRows
{
    /// <summary>
    /// The places a value is rounded to.
    /// </summary>
    private const int ValueDecimals = 4;

    public static IReadOnlyList<DocumentModelRow> Of(DrawingDocumentModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Materialising here runs the lazy iterator once. The null check above also fires at call
        // time, not on first enumeration.
        return [.. Build(model)];
    }

    /// <summary>
    /// Rows come out section by section in model order, so the sequence is stable for a given
    /// model.
    /// </summary>
    private static IEnumerable<DocumentModelRow> Build(DrawingDocumentModel model)
    {
        foreach (DdmSheet sheet in model.Sheets)
        {
            yield return Row("sheet", sheet.Id,
                ("paper", sheet.PaperSize),
                ("width", Micrometres(sheet.WidthM)),
                ("height", Micrometres(sheet.HeightM)),
                ("scale", Ratio(sheet.ScaleNumerator, sheet.ScaleDenominator)),
                ("firstAngle", Flag(sheet.FirstAngle)),
                ("format", sheet.SheetFormatName));
        }

        foreach (DdmView view in model.Views)
        {
            yield return Row("view", view.Sheet + "/" + view.Name,
                ("type", view.Type),
                ("orientation", view.OrientationName),
                ("base", view.BaseViewName),
                ("scale", Value(view.ScaleDecimal)),
                ("at", Point(view.PositionM)),
                ("display", view.DisplayMode),
                ("flatPattern", Flag(view.IsFlatPattern)));
        }

        foreach (DdmDimension dimension in model.Dimensions)
        {
            yield return Row("dimension",
                $"{dimension.Sheet}/{dimension.View}/{dimension.Name}",
                ("value", Value(dimension.SystemValueMm)),
                ("text", DdmDimensionText.OwnWords(dimension)),
                ("at", Point(dimension.PositionM)));
        }

        foreach (DdmNote note in model.Notes)
        {
            // The position is part of the key, so two notes in the same view differ only by where
            // they sit.
            yield return Row("note", $"{note.Sheet}/{note.OwnerView}@{Point(note.PositionM)}",
                ("text", note.Text)) with { ReadsTheClock = ClockDrift.IsDateLinked(note.LinkedText) };
        }

        // A table is counted whole; its cell text is not read here.
        foreach (DdmTable table in model.Tables)
        {
            yield return Row("table", $"{table.Sheet}/{table.Type}/{table.Title}",
                ("rows", Count(table.RowCount)),
                ("columns", Count(table.ColumnCount)));
        }

        foreach (DdmTitleBlockCell cell in model.TitleBlock.Cells)
        {
            yield return Row("field", cell.Sheet + "/" + cell.NoteId,
                ("text", cell.Text)) with { ReadsTheClock = ClockDrift.IsDateLinked(cell.LinkedText) };
        }
    }

    /// <summary>
    /// A null key or field value becomes "", so callers never see null text.
    /// </summary>
    private static DocumentModelRow Row(string kind, string key, params (string Name, string Value)[] fields)
        => new(kind, key ?? "", [.. fields.Select(field => new DocumentModelField(field.Name, field.Value ?? ""))]);

    /// <summary>
    /// The ratio comes back as a decimal and prints with the same rounding as Value.
    /// </summary>
    private static string Ratio(double? numerator, double? denominator)
        => Value(SheetGeometry.Ratio(numerator, denominator));

    /// <summary>
    /// Rounds to four places, so 0.123456 prints as "0.1235"; null prints as "".
    /// </summary>
    private static string Value(double? value)
        => value.HasValue ? Math.Round(value.Value, ValueDecimals).ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Micrometres, rounded to a whole number.
    /// </summary>
    private static string Micrometres(double? metres)
        => metres.HasValue ? Math.Round(UnitConvert.MetersToMicrometres(metres.Value)).ToString(CultureInfo.InvariantCulture) : "";

    private static string Count(int value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Three states, so an unknown value stays distinct from false.
    /// </summary>
    private static string Flag(bool? value)
        => value switch
        {
            null => "",
            false => "no",
            true => "yes",
        };

    private static string Point(double[]? metres)
    {
        double[]? point = Supplied.Point(metres);
        // Only the first two coordinates are printed, as x then y.
        return point is null ? "" : Placed(point[0]) + "," + Placed(point[1]);
    }

    /// <summary>
    /// Snaps to the nearest 0.1 mm, and "0.#" drops a trailing zero. For example, 0.01234 m becomes
    /// 12.34 mm, then 123.4 tenths, which rounds to 123 and prints as "12.3". A value of 0.012 m
    /// prints as "12".
    /// </summary>
    private static string Placed(double? metres)
        => metres.HasValue
            ? (Math.Round(UnitConvert.MetersToMm(metres.Value) / 0.1) * 0.1)
                .ToString("0.#", CultureInfo.InvariantCulture)
            : "";
}
