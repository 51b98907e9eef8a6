using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// The title-block cells QA is allowed to check — enumerated from the drawn block's own cells.
///
/// Generalized, never a template: no GUID, cell index, slot alias or places layout is named. Each cell
/// is its editable note's 0-based Table index and GUID; the printed text is the truth. A fillable cell
/// is one whose printed text names a single linked property, exactly as the coverage reducer reads a
/// block.
///
/// <para>
/// The earlier enumeration derived "what block we drew" from the style catalog's rejoin. A run whose
/// catalog rejoin produced nothing returned an empty denominator, and an empty denominator is a pass —
/// a blank drawn title block was reported as a passing run, and it outranked the coverage reducer. The
/// printed block is the ground truth, so the enumeration now reads it.
/// </para>
/// </summary>
public static class TitleBlockCells
{
    /// <summary>Repeated values in one cell's footprint carry the planner's <c>#n</c> unique suffix.</summary>
    private const string RepeatMark = "#";
    /// <summary>
    /// Repeat suffixes start at 2: the first cell keeps the bare property name, so the second is
    /// "#2", matching the block's own numbering.
    /// </summary>
    private const int FirstRepeat = 2;

    /// <summary>The sheet's title-block cells, in drawn order.</summary>
    public static IReadOnlyList<TitleBlockCell> Of(DrawingDocumentModel ddm, string sheetId)
    {
        ArgumentNullException.ThrowIfNull(ddm);

        var named = new List<TitleBlockCell>();
        // Sheet ids compare ordinally, so a null or case-differing sheet id matches no cell and
        // yields an empty list.
        foreach (DdmTitleBlockCell cell in ddm.TitleBlock.Cells.Where(cell => string.Equals(cell.Sheet, sheetId, StringComparison.Ordinal)))
        {
            var links = PropertyLinkParser.LinkedCells(cell.LinkedText, cell.Text);
            // A cell whose printed text names no linked property is static text, not a fillable
            // cell, and stays out of the list.
            if (links.Count == 0)
            {
                continue;
            }

            // LinkedCells never mixes bound and blank; every "%<Other>" link in a block is a rename
            // of the same linked property (a <PREFIX><GUID> property rename), so cell 0 names it.
            var property = links[0].PropertyName;
            // A cell whose links are all blank records empty printed text; filled cells keep at
            // most 120 characters of cleaned text.
            var printedText = links.All(link => link.IsBlank) ? "" : PackText.Clean(cell.Text, 120);
            // Unique reads the cells already named, so the first cell linking a property keeps the
            // bare name and later repeats get "#2", "#3".
            named.Add(new TitleBlockCell(Unique(property, named), printedText, property, cell.NoteId));
        }

        return named;
    }

    /// <summary>
    /// The distinct fields a sheet can print: its filled title-block cells' linked properties.
    /// </summary>
    public static IReadOnlyList<string> Filled(DrawingDocumentModel ddm, string? sheetId = null)
    {
        ArgumentNullException.ThrowIfNull(ddm);

        // With no sheet given, fall back to the active sheet, then the first sheet; an empty id
        // matches no cell and yields an empty list.
        var id = sheetId ?? ddm.ActiveSheet ?? ddm.Sheets.FirstOrDefault()?.Id ?? "";
        return Of(ddm, id).Where(cell => cell.PrintsAValue).Select(cell => cell.LinkedProperty)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Same logical field: either name normalizes to a canonical slot key. <c>R1-1</c> resolves
    /// through the normalizer's generic revision family; <c>U1Material</c>, <c>Material</c>, and
    /// <c>Stock</c> all resolve through <see cref="TitleBlockFieldMapper"/>. A delta neither side
    /// recognizes compares verbatim, so an unmapped "%User2" can never false-match "%User6".
    /// </summary>
    public static bool SameField(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        // Strip "#n" first so a repeat like "U1Qty#3" compares as its property "U1Qty".
        var left = Unrepeated(a);
        var right = Unrepeated(b);

        if (TitleBlockFieldNormalizer.CanonicalFieldKey(left) == TitleBlockFieldNormalizer.CanonicalFieldKey(right))
        {
            return true;
        }

        // Unmapped on the left never matches, even when the right is unmapped too; otherwise every
        // unrecognized pair would count as the same field.
        var leftSlot = TitleBlockFieldMapper.Map(left);
        return leftSlot != TitleBlockSlot.Unmapped && leftSlot == TitleBlockFieldMapper.Map(right);
    }

    /// <summary>
    /// The material fields, under every name an authored DDM uses for them —
    /// <c>U{n}Material</c>, <c>Material#{n}</c>, <c>PartNumber#{n}</c>, <c>Stock#{n}</c>.
    /// </summary>
    public static bool IsMaterial(string field) =>
        TitleBlockFieldMapper.Map(field) == TitleBlockSlot.Material;

    /// <summary>The property behind a cell footprint's <c>#n</c> unique suffix; <c>U1Qty#3</c> → <c>U1Qty</c>.</summary>
    public static string Unrepeated(string field)
    {
        var mark = field.LastIndexOf(RepeatMark, StringComparison.Ordinal);
        // mark > 0 keeps a name starting with "#" whole, and a non-numeric tail like "Part#A" is
        // not a repeat suffix.
        return mark > 0 && int.TryParse(field.AsSpan(mark + 1), out _) ? field[..mark] : field;
    }

    /// <summary>
    /// A block may link one property from several cells (its repeats). The second is named
    /// <c>{property}#2</c>, the third <c>#3</c>, and a collision bumps again.
    /// </summary>
    private static string Unique(string property, IReadOnlyCollection<TitleBlockCell> named)
    {
        var name = property;
        var repeat = FirstRepeat;

        // The loop keeps bumping when "{property}#n" is already taken, e.g. by a differently named
        // cell, so every field name on a sheet is distinct ignoring case.
        while (named.Any(cell => string.Equals(cell.Field, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{property}{RepeatMark}{repeat}";
            repeat++;
        }

        return name;
    }
}
