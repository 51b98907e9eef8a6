using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What a review changed that it should not have.</summary>
/// <remarks>
/// The drawing is read before and after the review. Every sheet, view, note, dimension, title-block field and table
/// that both reads name by the same single key is compared field by field, and a field that either read could not
/// answer is not compared.
/// </remarks>
internal static class DrawingReviewMutationGuard
{
  /// <summary>How close a dimension's reading must be to what it was to count as unchanged.</summary>
  /// <remarks>
  /// Round trip noise, not tolerance: SolidWorks answers in metres and the specification in millimetres, and a
  /// review that told somebody to change a dimension they had not touched because it came back 0.02 different would
  /// spend its credibility on a number the person could not see.
  /// </remarks>
  public const double ReadBackToleranceMm = 0.01;

  /// <summary>
  /// Lists each change as a sentence; an empty list means nothing comparable changed. A field
  /// unreadable in either read, and any item missing from either read or sharing its key, is never
  /// reported.
  /// </summary>
  public static IReadOnlyList<string> Changes(DrawingLayoutSnapshot before, DrawingLayoutSnapshot after)
  {
    ArgumentNullException.ThrowIfNull(before);
    ArgumentNullException.ThrowIfNull(after);
    // A different active sheet makes every later comparison pit two sheets against each other, so
    // that change alone is reported.
    if (Readable(before.Sheet.Name) && Readable(after.Sheet.Name) &&
        !string.Equals(before.Sheet.Name, after.Sheet.Name, StringComparison.Ordinal))
      return [$"the active sheet changed from '{before.Sheet.Name}' to '{after.Sheet.Name}'"];
    var changes = new List<string>();

    // The sheet is a single item under a fixed key, so its fields are always compared when both
    // reads have them.
    Compare<SheetLayoutInfo>(changes, "sheet", before, after,
      snapshot => [snapshot.Sheet],
      _ => "sheet",
      (sheet, _) => [Ratio("scale", sheet.ScaleDecimal), new Field("projection", sheet.Projection)]);

    Compare(changes, "view", before, after,
      snapshot => snapshot.Views,
      view => view.Name,
      (view, onSheet) => [Place("centre", view.Center, onSheet), Ratio("scale", view.ScaleDecimal), new Field("type", view.Type)]);

    // Notes SolidWorks places itself are left out, since the review may add or move them without
    // the user's doing.
    Compare(changes, "note", before, after,
      TheUsersNotes,
      note => note.NoteId,
      (note, onSheet) =>
        [new Field("text", TextAnEditCanChange(note)), Place("position", note.Position, onSheet),
         new Field("balloon", note.IsBalloon), new Field("format note", note.IsSheetFormatNote)]);

    // The dimension value takes the read-back tolerance: 25.00 then 25.008 counts as unchanged,
    // 25.00 then 25.02 does not.
    Compare(changes, "dimension", before, after,
      snapshot => snapshot.Dimensions,
      dimension => dimension.DimensionId,
      (dimension, onSheet) =>
        [new Field("text", dimension.Text), Place("position", dimension.Position, onSheet),
         new Field("value", dimension.ValueMm, ReadBackToleranceMm, " mm")]);

    Compare(changes, "title-block field", before, after,
      snapshot => snapshot.TitleBlock,
      field => field.Name,
      (field, _) => [new Field("value", field.Value)]);

    // Tables have no name of their own, so they are keyed by type and order: the second table of
    // one type is that type followed by 2. Adding a table ahead of another of its type shifts the
    // keys after it.
    Compare(changes, "table", before, after, Numbered, table => table.Key, (found, onSheet) =>
      [new Field("rows", found.Table.RowCount), new Field("columns", found.Table.ColumnCount),
       Place("position", found.Table.Position, onSheet)]);

    return changes;
  }

  /// <summary>
  /// Scales are compared as ratios to within a millionth, so 0.5 read back as 0.5000004 stays
  /// unchanged.
  /// </summary>
  private static Field Ratio(string name, double? ratio) => new(name, ratio, 1e-06);

  /// <summary>A position given as a fraction of the sheet, read in millimetres on it when the sheet's size is known.</summary>
  private static Field Place(string name, double[]? normalized, SheetLayoutInfo sheet) =>
    normalized is not { Length: >= 2 } || !(sheet.WidthMetres > 0) || !(sheet.HeightMetres > 0)
      ? new Field(name, normalized)
      : new Field(name,
          new[] { UnitConvert.MetersToMm(normalized[0] * sheet.WidthMetres), UnitConvert.MetersToMm(normalized[1] * sheet.HeightMetres) },
          ReadBackToleranceMm, " mm");

  /// <summary>
  /// Only keys present once in both reads are compared. Fields pair by position, so both reads must
  /// list the same fields in the same order.
  /// </summary>
  private static void Compare<T>(List<string> changes, string kind, DrawingLayoutSnapshot before, DrawingLayoutSnapshot after,
    Func<DrawingLayoutSnapshot, IEnumerable<T>> itemsOf, Func<T, string?> keyOf,
    Func<T, SheetLayoutInfo, IReadOnlyList<Field>> fieldsOf)
  {
    var afterByKey = ByKey(itemsOf(after), keyOf);
    foreach (var (key, was) in ByKey(itemsOf(before), keyOf))
    {
      if (!afterByKey.TryGetValue(key, out var now)) continue;
      foreach (var (then, current) in fieldsOf(was, before.Sheet).Zip(fieldsOf(now, after.Sheet)))
        if (Readable(then.Value) && Readable(current.Value) && !Same(then.Value, current.Value, then.Tolerance))
          changes.Add($"{kind} '{key}' {then.Name} changed from {Said(then)} to {Said(current)}");
    }
  }

  /// <summary>The items whose key is readable and names only one of them.</summary>
  private static Dictionary<string, T> ByKey<T>(IEnumerable<T> items, Func<T, string?> keyOf) =>
    items.Select(item => (Key: keyOf(item), Item: item))
      .Where(entry => Readable(entry.Key))
      .GroupBy(entry => entry.Key ?? "", StringComparer.Ordinal)
      .Where(group => group.Count() == 1)
      .ToDictionary(group => group.Key, group => group.Single().Item, StringComparer.Ordinal);

  /// <summary>Tables keyed by their type and their place among the tables of that type.</summary>
  private static IEnumerable<(string Key, TableLayoutInfo Table)> Numbered(DrawingLayoutSnapshot snapshot) =>
    snapshot.Tables
      .GroupBy(table => table.Type, StringComparer.Ordinal)
      .SelectMany(group => group.Select((table, index) =>
        (string.Create(CultureInfo.InvariantCulture, $"{group.Key} {index + 1}"), table)));

  /// <summary>
  /// Null or blank text, which a read gives when it could not answer, is not a value to compare.
  /// </summary>
  private static bool Readable(object? value) => value switch
  {
    null => false,
    string text => !string.IsNullOrWhiteSpace(text),
    _ => true,
  };

  /// <summary>The notes SolidWorks did not place itself.</summary>
  private static IEnumerable<NoteLayoutInfo> TheUsersNotes(DrawingLayoutSnapshot snapshot) =>
    snapshot.Notes.Where(note => !note.IsPlacedBySolidWorks());

  /// <summary>A note's text, or nothing for a sheet format note.</summary>
  private static string? TextAnEditCanChange(NoteLayoutInfo note) =>
    note.IsSheetFormatNote == true ? null : note.Text;

  /// <summary>
  /// Points of different length always differ; other values, numbers with a unit among them, match
  /// only when equal.
  /// </summary>
  private static bool Same(object? was, object? now, double tolerance) => (was, now) switch
  {
    (double[] wasPoint, double[] nowPoint) => wasPoint.Length == nowPoint.Length &&
      wasPoint.Zip(nowPoint).All(pair => Math.Abs(pair.First - pair.Second) <= tolerance),
    (double wasValue, double nowValue) => Math.Abs(wasValue - nowValue) <= tolerance,
    _ => Equals(was, now),
  };

  /// <summary>
  /// Formats with the invariant culture so the transcript reads the same on every machine; points
  /// keep at most three decimals.
  /// </summary>
  private static string Said(Field field) => field.Value switch
  {
    double[] values => "(" + string.Join(", ", values.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture))) + ")" + field.Unit,
    IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) + field.Unit,
    _ => $"'{field.Value}'",
  };

  /// <summary>
  /// The tolerance applies only to numbers and points; a unit, when given, follows the value.
  /// </summary>
  private sealed record Field(string Name, object? Value, double Tolerance = 0, string Unit = "");
}
