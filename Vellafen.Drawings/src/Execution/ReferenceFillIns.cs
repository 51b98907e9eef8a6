using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Works out what a replay writes into the reference cells of a sheet's title block: which
/// cells carry a fill-in, which property each one is linked to, and what text stays beside the
/// link. A cell is classified from its linked text, its printed text and whether it is a
/// title-block field. It is then named from the caption printed on its line or above it in its
/// column, or from the property its own printed reference names.
/// </summary>
public static class ReferenceFillIns
{
    /// <summary>
    /// The caption a title-block cell that no caption names is recorded under, followed by its
    /// running number.
    /// </summary>
    public const string UnlabelledField = "Title block field";

    /// <summary>A fill-in with nothing to say where a link goes.</summary>
    public const string Blank = "";

    /// <summary>
    /// Appended to a date cell's caption where the caption does not itself name a date.
    /// </summary>
    private const string DateSuffix = " DATE";

    /// <summary>
    /// A quote inside a label marks it as link text rather than a caption.
    /// </summary>
    private const char LinkQuote = '"';

    /// <summary>What captions a value at its end - "FINISHED WEIGHT:".</summary>
    private const char CaptionMark = ':';

    /// <summary>
    /// The fewest characters a reference value needs before it counts as evidence for a literal
    /// cell, so that a short number does not match by chance.
    /// </summary>
    private const int DistinctiveValueChars = 3;

    /// <summary>A single link.</summary>
    private const int OneLink = 1;

    /// <summary>
    /// Whether a replay clears the linked notes and fills in their cells: every replay except an
    /// exact one.
    /// </summary>
    public static bool AreClearedOn(DrawingPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.Program?.Replay is not { Exact: true };
    }

    /// <summary>
    /// Whether the notes are cleared on a sheet that comes from a customer template.
    /// </summary>
    public static bool AreSampledOnTheTemplate(DrawingPlan plan)
    {
        return AreClearedOn(plan)
               && string.Equals(plan.Meta.TemplateSource, "customer_template", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a cell reading <paramref name="field"/> is left for sign-off - no value, nothing
    /// relinked - on a replay that clears the notes: an approval's own signature and date, as
    /// <see cref="TitleBlockFieldNormalizer.IsApprovalSignoffField"/> describes.
    /// </summary>
    public static bool LeavesForSignOff(DrawingPlan plan, string field)
    {
        return AreClearedOn(plan) && TitleBlockFieldNormalizer.IsApprovalSignoffField(field);
    }

    /// <summary>
    /// The fill-ins one contract's cells owe, given the values <paramref name="referenceValues"/>
    /// says each property read.
    /// </summary>
    public static IReadOnlyList<FillIn> Of(
        IReadOnlyList<FormatCell> cells,
        IReadOnlyCollection<string> referenceValues,
        FillInSource source)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(referenceValues);
        // Reference values shorter than three characters after reducing to their literal words are
        // dropped. The set is case-insensitive, so "abc" read by one property is evidence for a
        // literal cell printing "ABC".
        var itsOwn = referenceValues.Select(Words).Where(value => value.Length >= DistinctiveValueChars)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var entries = cells.Select(cell => (Cell: cell, Kind: KindOf(cell, itsOwn.ToReadOnlySet(), source))).ToList();
        // Only cells with a box on the sheet are placed; a cell that fills nothing in offers its
        // own text as a caption for its neighbours.
        var placed = entries.Select(entry =>
        {
            var box = entry.Cell.BoxM;
            // A missing box or one whose edges are all zero counts as unplaced. Such a cell can
            // neither be named by a neighbour's caption nor offer one, so NameOf returns null for
            // it.
            if (box is null || !box.Any(edge => edge != 0))
                return null!;

            // Only cells that fill nothing in can serve as captions. A literal or weight cell
            // never labels its neighbours, even when its text reads like a caption.
            return new PlacedCell(entry.Cell.Id, box, entry.Kind == Kind.None
                ? CaptionOf(entry.Cell)
                : null);
        }).OfType<PlacedCell>().ToList();
        var results = new List<FillIn>();
        var headlessFields = 0;
        // Cells are visited in the order given, so an unlabelled cell's running number depends on
        // the input order. The first cell with no caption becomes "Title block field 1", the next
        // "Title block field 2", and so on.
        foreach (var (cell, kind) in entries.Where(entry => entry.Kind != Kind.None))
        {
            var words = Words(cell.LinkedText);
            results.Add(kind switch
            {
                Kind.CaptionedWeight => Weighed(cell.Id, words),
                Kind.LinkWithALiteral => new FillIn(cell.Id, words, PropertyLinkParser.LinksOnly(cell.LinkedText),
                    PropertyLinkParser.ExtractLinks(cell.LinkedText) is [var link] ? link.PropertyName : null),
                Kind.LinkPrintedRaw => Repaired(
                    cell.Id,
                    words,
                    NameOf(cell.Id, words, placed) ?? FieldItReferences(cell.LinkedText)),
                // A cell no caption names is numbered in the order it is met.
                _ => Relinked(
                    cell.Id,
                    words,
                    NameOf(cell.Id, words, placed) ?? Unlabelled(++headlessFields))
            });
        }
        return results;
    }

    /// <summary>
    /// What the report shows for <paramref name="value"/>: the quoted words it read where no
    /// caption named it, its normalized property name otherwise.
    /// </summary>
    public static string ShownAs(ReferenceValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return IsUncaptioned(value)
            ? DrawingText.Quote(Words(value.Was))
            : TitleBlockFieldNormalizer.NormalizeFieldName(value.Property) ?? value.Property;
    }

    /// <summary>
    /// Whether <paramref name="value"/> is one no title block caption named.
    /// </summary>
    public static bool IsUncaptioned(ReferenceValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Unlabelled() with no number yields the caption followed by a trailing space, "Title
        // block field ". This matches every numbered name as a prefix. A property named exactly
        // "Title block field" without the space does not match.
        return value.Property.StartsWith(Unlabelled(), StringComparison.Ordinal);
    }

    /// <summary>The name of the nth cell no caption names.</summary>
    private static string Unlabelled(int? number = null) => $"{UnlabelledField} {number}";

    /// <summary>
    /// The property a placed cell's caption names, or null where the cell was not placed or no
    /// caption names it.
    /// </summary>
    private static string? NameOf(string id, string words, IReadOnlyList<PlacedCell> placed)
    {
        var cell = placed.FirstOrDefault(at => at.Id == id);
        // Date cells are named by the date rules in PropertyOf, all other cells by their nearer
        // caption.
        return cell is null ? null : PropertyOf(cell, placed, DrawingDateFormat.IsDate(words));
    }

    /// <summary>
    /// How a cell is filled in, from its printed text, its linked text and the source of the
    /// drawing.
    /// </summary>
    private static Kind KindOf(FormatCell cell, IReadOnlySet<string> referenceValues, FillInSource source)
    {
        // A raw-printed link is checked before anything else, so such a cell is repaired even when
        // its linked text is empty or literal.
        if (PropertyLinkParser.PrintsALinkRaw(cell.Printed))
            return Kind.LinkPrintedRaw;

        var words = Words(cell.LinkedText);
        // A cell with no literal words has nothing to clear, whether or not it carries links.
        if (words.Length == 0)
            return Kind.None;

        // A linked cell fills anything in only as an authored title-block field with a word beside
        // its one link. Every other linked cell is left as it is.
        if (!IsLiteral(cell))
        {
            // A linked title-block field with a word typed beside its one link keeps the word
            // and the link.
            if (source == FillInSource.Authored
                && cell.TitleBlockField
                && IsTypedBesideItsLink(cell, words))
            {
                return Kind.LinkWithALiteral;
            }

            return Kind.None;
        }

        // A literal date is always filled in, whatever the source. Any other literal needs an
        // authored source and either the title-block flag, a match in the reference values, or a
        // weight caption.
        return DrawingDateFormat.IsDate(words)
                   ? Kind.Literal
                   : source == FillInSource.Authored
                       ? cell.TitleBlockField || referenceValues.Contains(words)
                             ? Kind.Literal
                             : WeightCaptionOf(words) is not null
                                 ? Kind.CaptionedWeight
                                 : Kind.None
                       : Kind.None;
    }

    /// <summary>
    /// A fill-in that links the cell to <paramref name="property"/>.
    /// </summary>
    private static FillIn Relinked(string id, string was, string property)
    {
        return new FillIn(id, was, PropertyLinkParser.DrawingLink(property), property);
    }

    /// <summary>
    /// A raw-printed cell's fill-in: relinked to the property where one is known, blank
    /// otherwise.
    /// </summary>
    private static FillIn Repaired(string id, string was, string? property)
    {
        // A null property gives the blank wording with no property, so the cell is cleared but not
        // linked.
        return property is null
                   ? new FillIn(id, was, Blank)
                   : Relinked(id, was, property);
    }

    /// <summary>
    /// A cell carrying a weight caption ("FINISHED WEIGHT:") with the value filled in after it,
    /// relinked to the weight property with the caption kept in front of the link.
    /// </summary>
    private static FillIn Weighed(string id, string was)
    {
        // The weight property is resolved twice, once for the link and once for the record. The
        // caption, for example "FINISHED WEIGHT: ", stays in front of the link with its trailing
        // space, and the number and unit are dropped.
        return new FillIn(
            id,
            was,
            WeightCaptionOf(was) + PropertyLinkParser.DrawingLink(TitleBlockFieldMapper.PropertyNamed(TitleBlockSlot.Weight))!,
            TitleBlockFieldMapper.PropertyNamed(TitleBlockSlot.Weight));
    }

    /// <summary>
    /// The caption a captioned weight's cell carries - "FINISHED WEIGHT:" - or null where the
    /// text is no weight caption followed by a number.
    /// </summary>
    private static string? WeightCaptionOf(string words)
    {
        var caption = CaptionedMass.Match(words);
        // A well-formed caption and number is not enough: the caption itself must map to the
        // weight slot. "PART NO: 12" matches the pattern but yields null.
        return caption.Success
               && TitleBlockFieldMapper.Map(caption.Groups["caption"].Value) == TitleBlockSlot.Weight
                   ? caption.Groups["caption"].Value
                   : null;
    }

    /// <summary>
    /// Whether a cell's words sit beside its single link as plain text: they contain a letter or
    /// digit, read as no caption and name no unit.
    /// </summary>
    private static bool IsTypedBesideItsLink(FormatCell cell, string words)
    {
        // The pattern `[_]` requires exactly one link. Two links beside a word make the cell a
        // Kind.None cell.
        return PropertyLinkParser.ExtractLinks(cell.LinkedText) is [_]
               && words.Any(char.IsLetterOrDigit)
               && !ReadsAsACaption(words)
               && !IsAUnitOfMeasure(words);
    }

    /// <summary>
    /// Whether a text names a mass or length unit.
    /// </summary>
    private static bool IsAUnitOfMeasure(string words)
    {
        return MassDisplay.NormalizeUnit(words) is not null || LinearUnitVocabulary.Canonical(words) != LinearUnitKind.Unknown;
    }

    /// <summary>
    /// Whether a text reads as a caption: it ends with a colon, or it maps to a title-block slot.
    /// </summary>
    private static bool ReadsAsACaption(string words)
    {
        // The colon test comes after trimming trailing whitespace, so "REV : " still reads as a
        // caption.
        return words.TrimEnd().EndsWith(CaptionMark) || TitleBlockFieldMapper.Map(words) != TitleBlockSlot.Unknown;
    }

    /// <summary>
    /// Whether a cell's linked text carries no property links.
    /// </summary>
    private static bool IsLiteral(FormatCell cell)
    {
        return PropertyLinkParser.ExtractLinks(cell.LinkedText).Count == 0;
    }

    /// <summary>The literal words of a linked text.</summary>
    private static string Words(string linkedText)
    {
        return PropertyLinkParser.LiteralWords(linkedText);
    }

    /// <summary>
    /// A literal cell's own text where it reads as a caption, else null.
    /// </summary>
    private static string? CaptionOf(FormatCell cell)
    {
        if (!IsLiteral(cell))
            return null;

        var words = Words(cell.LinkedText);
        return TitleBlockCaption.IsCaption(words) ? words : null;
    }

    /// <summary>
    /// The property meant by the caption to a cell's left or above it - <paramref name="isDate"/>
    /// cells take the date property where their caption is a drawn-by or date caption.
    /// </summary>
    private static string? PropertyOf(PlacedCell cell, IReadOnlyList<PlacedCell> placed, bool isDate)
    {
        var row = FillInCaptions.OnItsLine(cell, placed);
        var column = FillInCaptions.InItsColumn(cell, placed);
        // Date cells do not use Nearer. A row caption, when present, takes precedence over the
        // column caption.
        if (isDate)
        {
            // A drawn-by or date caption on the line, or a date caption alone in the column, links
            // the cell to the shared date property. Any other caption is made into its own date
            // name.
            return DrawnOn(row?.Text, column?.Text)
                       ? TitleBlockFieldMapper.PropertyNamed(TitleBlockSlot.Date)
                       : Named(DateOf(row?.Text ?? column?.Text));
        }

        // Where both a line caption and a column caption exist, FillInCaptions.Nearer chooses
        // between them.
        var caption = FillInCaptions.Nearer(row, column)?.Text;
        return caption is null ? null : FieldNamedBy(caption);
    }

    /// <summary>
    /// The canonical property of the slot a raw-printed cell's reference names.
    /// </summary>
    private static string? FieldItReferences(string linkedText)
    {
        return TitleBlockFieldMapper.CanonicalPropertyName(
            TitleBlockFieldMapper.Map(PropertyLinkParser.PropertyReferenced(linkedText)));
    }

    /// <summary>
    /// The property a caption names: none for a date caption or a company convention, the slot's
    /// canonical property where it has one, the caption's normalized name otherwise.
    /// </summary>
    private static string? FieldNamedBy(string caption)
    {
        var slot = TitleBlockFieldMapper.Map(caption);
        // Date and company-convention captions name nothing. This leaves a non-date cell under
        // them unlabelled, so it is numbered instead.
        return slot == TitleBlockSlot.Date || TitleBlockFieldMapper.IsCompanyConvention(slot)
                   ? null
                   : TitleBlockFieldMapper.CanonicalPropertyName(slot) ?? Named(caption);
    }

    /// <summary>
    /// A label's normalized field name where the label maps to a slot named by its caption, or
    /// null where it carries a quote or maps to any other slot.
    /// </summary>
    private static string? Named(string? label)
    {
        // A quote marks link text, not a caption, so no name is derived from it.
        if (label is null || label.Contains(LinkQuote))
            return null;

        // Only unknown and stock-size slots take their name from the caption text. A label mapping
        // to any other known slot yields null, and for date captions this means a null property.
        return NamedByTheirCaption.Contains(TitleBlockFieldMapper.Map(label))
                   ? TitleBlockFieldNormalizer.NormalizeFieldName(label)
                   : null;
    }

    /// <summary>Whether a date cell's captions mark it as the drawn-on date.</summary>
    private static bool DrawnOn(string? row, string? column)
    {
        // With no caption on its line, the column's caption alone settles it.
        return row is null ? IsDateLabel(column) : IsDrawnBy(row) || IsDateLabel(row);
    }

    /// <summary>Whether <paramref name="label"/> is a drawn-by caption.</summary>
    private static bool IsDrawnBy(string label)
    {
        return TitleBlockFieldMapper.Map(label) == TitleBlockSlot.DrawnBy;
    }

    /// <summary>Whether <paramref name="label"/> is a date caption.</summary>
    private static bool IsDateLabel(string? label)
    {
        return TitleBlockFieldMapper.Map(label) == TitleBlockSlot.Date;
    }

    /// <summary>
    /// The name of the date value a caption speaks for - the caption with the date suffix where
    /// it does not already name a date, else the caption itself.
    /// </summary>
    private static string? DateOf(string? label)
    {
        // For example, "CHECKED" becomes "CHECKED DATE", while a caption that already names a date
        // is kept as it is. This result then passes through Named, so a known non-stock slot still
        // yields null.
        return label is not null && !TitleBlockFieldNormalizer.IsDateField(label) ? label + DateSuffix : label;
    }

    /// <summary>
    /// A caption, then a number, then an optional unit - "FINISHED WEIGHT: 12.50 LB".
    /// </summary>
    private static readonly Regex CaptionedMass = new(@"^(?<caption>[^:\d]+:\s*)[\d.,]+\s*\p{L}*\.?$", RegexOptions.Compiled);

    /// <summary>
    /// The slots whose cells are named by their caption's own text.
    /// </summary>
    private static readonly TitleBlockSlot[] NamedByTheirCaption = [TitleBlockSlot.Unknown, TitleBlockSlot.StockSize];

    /// <summary>A title-block cell as the sheet's cell scan reports it.</summary>
    public sealed record FormatCell(string Id, string LinkedText, double[]? BoxM, bool TitleBlockField, string? Printed = null);

    /// <summary>What one cell was, and what it is filled in with.</summary>
    public sealed record FillIn(string Id, string Was, string Wording, string? Property = null);

    /// <summary>How a cell is filled in.</summary>
    private enum Kind
    {
        None = 0,
        Literal = 1,
        CaptionedWeight = 2,
        LinkWithALiteral = 3,
        LinkPrintedRaw = 4,
    }
}
