using System.Globalization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What changed on a drawing's page between two measurements of it: the views,
/// dimensions and notes that moved or changed, the ones that are gone, and
/// whether the sheet, the title block or the tables changed.
/// </summary>
public sealed class DrawingLayoutDelta
{
    /// <summary>
    /// Positions are rounded to this many decimals before they are compared, so a
    /// value read back with floating-point noise does not count as a change.
    /// </summary>
    private const int Decimals = 5;

    /// <summary>
    /// True when there was no earlier measurement to compare against.
    /// </summary>
    public bool IsWholeSheet { get; init; }

    /// <summary>
    /// The views present in both measurements with the same fingerprint.
    /// </summary>
    public int UnchangedViews { get; init; }

    /// <summary>See <see cref="UnchangedViews"/>.</summary>
    public int UnchangedDimensions { get; init; }

    /// <summary>See <see cref="UnchangedViews"/>.</summary>
    public int UnchangedNotes { get; init; }

    /// <summary>
    /// Whether the sheet's own properties changed: name, size, scale, projection
    /// and format template.
    /// </summary>
    public bool SheetChanged { get; init; }

    /// <summary>
    /// Whether any title block field changed its name or value.
    /// </summary>
    public bool TitleBlockChanged { get; init; }

    /// <summary>
    /// Whether any table changed its type, row count, position or extent.
    /// </summary>
    public bool TablesChanged { get; init; }

    /// <summary>
    /// A first measurement never counts as nothing moved, since IsWholeSheet makes this false.
    /// </summary>
    public bool NothingMoved => !IsWholeSheet && !SheetChanged && !TitleBlockChanged && !TablesChanged
        && ChangedViews.Count == 0 && ChangedDimensions.Count == 0
        && ChangedNotes.Count == 0 && Gone.Count == 0;

    /// <summary>
    /// Defaults to one shared empty set, so an instance that was never compared reports no changes.
    /// </summary>
    public IReadOnlySet<string> ChangedViews { get; init; } = Empty;
    public IReadOnlySet<string> ChangedDimensions { get; init; } = Empty;
    public IReadOnlySet<string> ChangedNotes { get; init; } = Empty;

    /// <summary>What the earlier measurement held and the later one no longer does.</summary>
    public IReadOnlyList<string> Gone { get; init; } = [];

    /// <summary>
    /// Compares two snapshots of the same drawing. <paramref name="previous"/> is null on
    /// the first iteration, where there is nothing to have moved and the whole-sheet flag
    /// is what says so.
    /// </summary>
    public static DrawingLayoutDelta Between(
        DrawingLayoutSnapshot? previous,
        DrawingLayoutSnapshot current)
        => Between(previous, current, static _ => true);

    /// <summary>
    /// Whether nothing changed between the two snapshots, leaving out notes that
    /// SolidWorks placed itself.
    /// </summary>
    public static bool NothingTheEditsMoved(DrawingLayoutSnapshot? previous, DrawingLayoutSnapshot current)
        => Between(previous, current, static note => !note.IsPlacedBySolidWorks()).NothingMoved;

    /// <summary>Compares only the notes <paramref name="counted"/> lets through — how the
    /// question above is answered without duplicating the comparison.</summary>
    private static DrawingLayoutDelta Between(
        DrawingLayoutSnapshot? previous,
        DrawingLayoutSnapshot current,
        Func<NoteLayoutInfo, bool> counted)
    {
        // Only current is required; a null previous is the first iteration rather than an error.
        ArgumentNullException.ThrowIfNull(current);
        if (previous is null)
        {
            return new DrawingLayoutDelta { IsWholeSheet = true };
        }

        // Filled by all three comparisons in turn, so views are listed before dimensions and
        // notes.
        var gone = new List<string>();
        // ToDictionary throws on two views whose names differ only in case, where dimensions and
        // notes let the later one win.
        var views = Compare(
            previous.Views.ToDictionary(ViewKey, ViewFingerprint, StringComparer.OrdinalIgnoreCase),
            current.Views.ToDictionary(ViewKey, ViewFingerprint, StringComparer.OrdinalIgnoreCase),
            "view", gone);
        var dimensions = Compare(
            Fingerprints(previous.Dimensions, DimensionKey, DimensionFingerprint),
            Fingerprints(current.Dimensions, DimensionKey, DimensionFingerprint),
            "dimension", gone);

        // The filter runs before keys are assigned, so fallback indices count only the notes let
        // through and may shift when an excluded note comes or goes.
        var notes = Compare(
            Fingerprints(previous.Notes.Where(counted), NoteKey, NoteFingerprint),
            Fingerprints(current.Notes.Where(counted), NoteKey, NoteFingerprint),
            "note", gone);

        return new DrawingLayoutDelta
        {
            ChangedViews = views.Changed,
            ChangedDimensions = dimensions.Changed,
            ChangedNotes = notes.Changed,
            Gone = gone,
            UnchangedViews = views.Unchanged,
            UnchangedDimensions = dimensions.Unchanged,
            UnchangedNotes = notes.Unchanged,
            SheetChanged = SheetFingerprint(previous.Sheet) != SheetFingerprint(current.Sheet),
            TitleBlockChanged = TitleBlockFingerprint(previous) != TitleBlockFingerprint(current),
            TablesChanged = TablesFingerprint(previous) != TablesFingerprint(current),
        };
    }

    private static (IReadOnlySet<string> Changed, int Unchanged) Compare(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after,
        string kind,
        List<string> gone)
    {
        // Case-insensitive to match the dictionaries it reads from.
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unchanged = 0;

        foreach (var (key, fingerprint) in after)
        {
            // Fingerprints are compared ordinally, so a change of case in a note's text still
            // counts as a change.
            if (before.TryGetValue(key, out var previous) && string.Equals(previous, fingerprint, StringComparison.Ordinal))
            {
                unchanged++;
            }
            else
            {
                // Covers both an item whose fingerprint differs and one that is new, so new items
                // are not told apart from changed ones.
                changed.Add(key);
            }
        }

        foreach (var key in before.Keys)
        {
            if (!after.ContainsKey(key))
            {
                // For example "dimension D1@Drawing View1" or "note note#3".
                gone.Add($"{kind} {key}");
            }
        }

        return (changed.ToReadOnlySet(), unchanged);
    }

    /// <summary>
    /// Keys each item and fingerprints it; the key function also receives the
    /// item's place in the enumeration, for items that carry no id of their own.
    /// </summary>
    private static Dictionary<string, string> Fingerprints<T>(
        IEnumerable<T> items, Func<T, int, string> key, Func<T, string> fingerprint)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        foreach (var item in items)
        {
            var itemKey = key(item, i++);
            // A repeated key overwrites, so only the last item with that key is compared.
            result[itemKey] = fingerprint(item);
        }

        return result;
    }

    private static string ViewKey(ViewLayoutInfo view) => view.Name;

    /// <summary>
    /// Without an id, the key is the owning view plus its place among all dimensions, so inserting
    /// one earlier renames every unnamed dimension after it.
    /// </summary>
    private static string DimensionKey(DimensionLayoutInfo dimension, int index)
        => dimension.DimensionId ?? $"{dimension.OwnerView}#{index}";

    private static string NoteKey(NoteLayoutInfo note, int index) => note.NoteId ?? $"note#{index}";

    private static string ViewFingerprint(ViewLayoutInfo view) => string.Join(
        "|",
        Points(view.Outline),
        Points(view.Center),
        Number(view.ScaleDecimal),
        view.DisplayMode,
        view.SectionLines?.Count.ToString(CultureInfo.InvariantCulture),
        Points(view.AnnotatedOutline),
        view.BaseViewName,
        view.Alignment);

    /// <summary>
    /// A dimension's position, text box, text, value, tolerance type, text angle
    /// and owning view.
    /// </summary>
    private static string DimensionFingerprint(DimensionLayoutInfo dimension) => string.Join(
        "|",
        Points(dimension.Position),
        Points(dimension.TextBox),
        dimension.Text,
        Number(dimension.ValueMm),
        dimension.ToleranceType,
        Number(dimension.TextAngleDegrees),
        dimension.OwnerView);

    /// <summary>
    /// A note's position, extent, text and owning view; its colour is left out.
    /// </summary>
    private static string NoteFingerprint(NoteLayoutInfo note) => string.Join(
        "|",
        Points(note.Position),
        Points(note.Extent),
        note.Text,
        note.OwnerView);

    /// <summary>
    /// The sheet's name, width, height, scale, projection and format template;
    /// an unread sheet fingerprints as empty.
    /// </summary>
    private static string SheetFingerprint(SheetLayoutInfo? sheet) => sheet is null ? ""
        : string.Join("|", sheet.Name, Number(sheet.WidthMetres), Number(sheet.HeightMetres), Number(sheet.ScaleDecimal),
            sheet.Projection, sheet.FormatTemplateName);

    /// <summary>
    /// The title block fields as name=value pairs, in the order the snapshot holds them.
    /// </summary>
    private static string TitleBlockFingerprint(DrawingLayoutSnapshot snapshot)
        => string.Join("|", snapshot.TitleBlock.Select(static field => $"{field.Name}={field.Value}"));

    /// <summary>
    /// Each table's type, row count, position and extent, in the order the snapshot
    /// holds them.
    /// </summary>
    private static string TablesFingerprint(DrawingLayoutSnapshot snapshot)
        => string.Join(
            "|",
            snapshot.Tables.Select(t => $"{t.Type}:{t.RowCount}:{Points(t.Position)}:{Points(t.Extent)}"));

    /// <summary>
    /// Only point arrays are rounded; Number writes values unrounded, so noise in a scale or value
    /// still shows as a change.
    /// </summary>
    private static string Points(double[]? values)
        => values is null ? "" : string.Join(",", values.Select(v => Math.Round(v, Decimals).ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// A missing value writes as empty, so null and a value that was never read look the same.
    /// </summary>
    private static string Number(double? value)
        => value?.ToString(CultureInfo.InvariantCulture) ?? "";

    private static readonly IReadOnlySet<string> Empty = new HashSet<string>(StringComparer.OrdinalIgnoreCase).ToReadOnlySet();
}
