using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The date convention a revision row can be typed beside, learnt from what the sheet and the standard
/// already print. Each fact is read once into strings; everything after that is string work, so the
/// type to date matrix lives in exactly one place.
/// </summary>
/// <remarks>
/// Title block evidence wins over the family. A sheet printing <c>2024-03-18</c> decides the matter
/// even on a standard that prints day first, because a drawing carries one order. The standard's own
/// pattern is consulted only when the drawing's dates leave more than one order open. When nothing
/// settles the order, month first is preferred where it is still possible.
/// </remarks>
public static class DrawingDateFormat
{
    /// <summary>The ordering the ISO 8601 board family prints its dates in.</summary>
    public const string Iso8601 = "yyyy-MM-dd";

    /// <summary>The ordering the United States standard prints its dates in, month first, unpadded.</summary>
    public const string UnitedStates = "M/d/yyyy";

    /// <summary>The day first order, unpadded.</summary>
    private const string DayFirstUnpadded = "d/M/yyyy";

    /// <summary>
    /// Every pattern a type box could honestly be filled with, wordier than anything a drafter is asked
    /// to write because a box is allowed to be copied rather than typed.
    /// </summary>
    private static readonly string[] Readable = ["M/d/yyyy", "yyyy-MM-dd", "M/d/yy", "d/M/yyyy", "d/M/yy", "d.M.yyyy", "d.M.yy", "yyyy/M/d", "d-MMM-yyyy", "d-MMM-yy", "d MMM yyyy", "MMMM d, yyyy", "d MMMM yyyy", "dddd, MMMM d, yyyy", "dddd, d MMMM yyyy"];

    /// <summary>The readable patterns a date box may be filled with.</summary>
    public static IReadOnlyList<string> ReadablePatterns { get => Readable; }

    private static string? Unpadded(string order) => UnpaddedPatterns.FirstOrDefault(pattern => FieldOrder(pattern) == order);

    /// <summary>
    /// Decides the date convention the drawing uses: the drawing's own dates first, then the standard's
    /// pattern, then the other sources in order of priority.
    /// </summary>
    /// <param name="evidence">The dates the drawing prints and the other sources that may settle the order.</param>
    public static DateConvention Decide(DateEvidence evidence, DateTime today)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        var document = evidence.Reference;
        var titleBlock = Dated(document.TitleBlock);
        var rows = RowDates(document.RevisionRows);

        // Each source only narrows the running set, and Narrowed keeps the previous set when a
        // source rules out everything. So a conflicting or empty source never empties the set, and
        // the result is never empty because it starts from EveryOrder.
        var orders = new[] { OrdersOf(titleBlock), RowOrders(rows, today), OrdersOf(Dated(document.Elsewhere)) }
            .Aggregate(EveryOrder.ToList(), Narrowed);
        // One surviving order means the drawing's own dates settle it, before the standard's
        // pattern is consulted.
        if (orders.Count == 1) return AnswerFrom(orders[0], DateOrderSource.Reference, null);

        // A usable pattern the standard supplies, in an order the drawing's dates leave open, settles
        // the matter when the drawing's own dates do not.
        var supplied = Usable(evidence.StandardPattern);
        // The standard's pattern is returned as it stands, not reshaped to the title block's way
        // of writing dates.
        if (supplied is not null && orders.Contains(FieldOrder(supplied))) return new DateConvention(supplied, DateOrderSource.Standard, null);

        // Settled can return no source, meaning the order fell to the month first preference or to
        // the first open order.
        var open = Settled(orders, evidence, today);
        return AnswerFrom(open.Order, open.SettledBy, open.Family);

        DateConvention AnswerFrom(string order, DateOrderSource? settledBy, string? family = null)
            => new(ShapeIn(order, titleBlock) ?? WrittenAs(order, rows) ?? Unpadded(order) ?? UnitedStates, settledBy, family);
    }

    /// <summary>
    /// The order settled by priority, and which source settled it, if any.
    /// </summary>
    private static OpenOrder Settled(List<string> orders, DateEvidence evidence, DateTime today)
    {
        var family = DefaultsFamily(evidence.DefaultsDraftingStandard);

        foreach (var (source, evidenceOf) in new (DateOrderSource Source, Func<IReadOnlyCollection<string>> Evidence)[]
        {
            (DateOrderSource.Standard, () => OrdersTheOthersAgreeOn(evidence.Dating.OtherReferences(), today)),
            (DateOrderSource.Model, () => OrdersOf(NumericDates(evidence.ModelDates))),
            (DateOrderSource.DraftingStandard, () => family is null ? (IReadOnlyCollection<string>)Array.Empty<string>() : OrderOf(family.Text(FamilyClauses.DatePattern))),
            (DateOrderSource.Computer, () => OrderOf(evidence.Dating.ComputerPattern)),
        })
        {
            // Sources run in array order, and each lambda runs only when the loop reaches it. A
            // source that narrows to one order stops the loop, so the cheaper or stronger sources
            // ahead of it win.
            orders = Narrowed(orders, evidenceOf());
            // Naming the family lets the record say whose rule settled the matter.
            if (orders.Count == 1) return new OpenOrder(orders[0], source, source == DateOrderSource.DraftingStandard ? family?.Family : null);
        }

        // What is left is settled by no source: month first where it is still open, else the first order.
        var jurisdiction = orders.Contains(MonthFirst) ? MonthFirst : orders[0];
        // Orders is never empty here, because Narrowed never returns an empty list from a
        // non-empty one. So orders[0] is safe.
        return new OpenOrder(jurisdiction, null, null);
    }

    private sealed record OpenOrder(string Order, DateOrderSource? SettledBy, string? Family);

    /// <summary>The drafting standard's family, when the standard names one the matrix knows.</summary>
    private static FamilyTable? DefaultsFamily(string? draftingStandard)
    {
        var standard = Supplied.Text(draftingStandard);
        if (standard is null) return null;

        var table = FamilyTables.ForDraftingStandard(standard);
        // ForDraftingStandard always yields a table. It is trusted only when its family matches
        // the canonical name of the standard, so an unknown standard that maps to some default
        // family gives null.
        return string.Equals(table.Family, FamilyNames.Canonical(standard), StringComparison.OrdinalIgnoreCase) ? table : null;
    }

    private static IReadOnlyCollection<string> OrderOf(string? pattern)
    {
        var supplied = Usable(pattern);
        return supplied is null ? NoOrders : [FieldOrder(supplied)];
    }

    /// <summary>
    /// The orders every other reference that narrows the order at all agrees on, read from their numeric
    /// dates only.
    /// </summary>
    private static IReadOnlyCollection<string> OrdersTheOthersAgreeOn(IReadOnlyList<DatesPrinted> references, DateTime today)
    {
        var others = references
            .Select(reference => new[] { OrdersOf(NumericDates(reference.TitleBlock)), RowOrders(NumericDates(RowDates(reference.RevisionRows)), today), OrdersOf(NumericDates(reference.Elsewhere)) }
                .Aggregate(EveryOrder.ToList(), Narrowed))
            .Where(orders => orders.Count < EveryOrder.Count)
            .ToList();

        // Only references that narrow the order at all are intersected. A reference open to every
        // order would change nothing, and with none left the result is empty, which Narrowed
        // treats as no evidence.
        return others.Count == 0 ? NoOrders : others.Aggregate((IEnumerable<string>)EveryOrder, (agreed, next) => agreed.Intersect(next)).ToList();
    }

    /// <summary>
    /// The dates in the texts that do not name their month in words.
    /// </summary>
    private static List<string> NumericDates(IEnumerable<string?> texts) => Dated(texts).Where(date => !NamesItsMonth(date)).ToList();

    /// <summary>Whether a date names its month in words, which no numeric pattern fixes.</summary>
    public static bool NamesItsMonth(string? text)
    {
        var supplied = Supplied.Text(text);
        return supplied is not null && supplied.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries).Any(MonthNames.Contains);
    }

    public static bool Stamped(string printed, string pattern) => DateTime.TryParseExact(printed.Trim(), pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// The pattern a revision row's date type box is filled with: the way the rows already write the
    /// decided order, else the one way the rows can be read, else the decided pattern itself.
    /// </summary>
    public static string RowPattern(DateConvention decided, IReadOnlyList<RevisionRow> rows)
    {
        ArgumentNullException.ThrowIfNull(decided);
        ArgumentNullException.ThrowIfNull(rows);

        var order = FieldOrder(decided.Pattern);
        var dates = RowDates(rows);
        return WrittenAs(order, dates) ?? ReadOnlyOneWay(dates) ?? decided.Pattern;
    }

    /// <summary>
    /// Why <see cref="RowPattern"/> settled on the pattern it did, for the record that names it.
    /// </summary>
    public static string RowWords(string whose, DateConvention decided, string pattern)
    {
        ArgumentNullException.ThrowIfNull(decided);
        return FieldOrder(pattern) != FieldOrder(decided.Pattern)
            ? $"written the way {whose} rows write dates, which read only one way"
            : pattern == decided.Pattern
                ? $"written as the drawn date is, {OrderWords(decided.Pattern, decided.SettledBy, decided.Family)}"
                : $"written the way {whose} rows write dates, {OrderWords(decided.Pattern, decided.SettledBy, decided.Family)}";
    }

    /// <summary>
    /// The convention a pattern means in words, for the provenance record: the field order, then what
    /// settled it, or that nothing did.
    /// </summary>
    public static string OrderWords(string pattern, DateOrderSource? settledBy, string? family) => $"{FieldOrderWords(pattern)}{(settledBy is { } source ? $" as {SettledWords(source, family)}" : " since nothing the reference prints, the standard, the model or this computer settles the order")}";

    /// <summary>The source that settled the order, in words.</summary>
    private static string SettledWords(DateOrderSource settledBy, string? family) => settledBy switch
    {
        DateOrderSource.Reference => "the reference's dates are",
        DateOrderSource.Standard => "the standard's dates are",
        DateOrderSource.DraftingStandard => $"{family} dates are",
        DateOrderSource.Computer => "this computer's dates are",
        _ => "the model's own dates are",
    };

    private static string? ShapeIn(string order, IReadOnlyList<string> dates)
    {
        // With no dates, null is returned so that the caller falls back to the rows, then to the
        // unpadded pattern.
        if (dates.Count == 0) return null;

        // Among the patterns of this order that every date round trips in, the one padding day and
        // month alike is preferred, then the longer one.
        return Learnable
            .Where(candidate => FieldOrder(candidate) == order && dates.All(date => RoundTrips(date, candidate)))
            .OrderByDescending(PadsDayAndMonthAlike)
            .ThenByDescending(candidate => candidate.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// The supplied pattern, when it writes a date with distinct day, month and year and reads it back
    /// to the same date; otherwise null.
    /// </summary>
    public static string? Usable(string? pattern)
    {
        var supplied = Supplied.Text(pattern);
        if (supplied is null) return null;

        try
        {
            // 31 December 1999 has day 31, month 12 and year 1999, all distinct, so a pattern
            // missing a field or swapping two fields cannot parse back to the same date.
            return DateTime.TryParseExact(DistinctFields.ToString(supplied, CultureInfo.InvariantCulture), supplied, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && parsed == DistinctFields ? supplied : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The pattern the texts as a whole read in, where their dates name exactly one order.
    /// </summary>
    public static string? PatternOf(System.Collections.Generic.IEnumerable<string?> texts)
    {
        var dates = Dated(texts);
        var orders = OrdersOf(dates);
        // A single order is required. With two or more orders open, or no dates at all, null is
        // returned and no pattern is guessed.
        return orders is [var order] ? ShapeIn(order, dates) : null;
    }

    /// <summary>
    /// The pattern a new row's date type box is filled with, in the order the table's own rows read in.
    /// </summary>
    /// <remarks>
    /// Where the rows leave the order open, the drawing's printed dates and then the learnt pattern
    /// narrow it. With no row, or no single order, the fallback decides.
    /// </remarks>
    public static DateStamp ForRevisionRow(IReadOnlyList<RevisionRow> table, Func<IReadOnlyList<string>> drawingDates, string? learnedPattern, DateTime today, DatingContext dating, string? defaultsDraftingStandard)
    {
        var learned = Usable(learnedPattern);
        var dateEvidence = new Lazy<IReadOnlyList<string>>(drawingDates);
        var rows = RowDates(table);
        var open = new DateEvidence(DatesPrinted.None, null, Array.Empty<string>()) { Dating = dating, DefaultsDraftingStandard = defaultsDraftingStandard };

        // With no dated rows, the learnt pattern, then the printed dates, then the priority
        // sources decide.
        if (rows.Count == 0) return Fallback(dateEvidence, learned, DateStampSource.Default, rows, open, today);

        var following = FollowingRows(rows, dateEvidence, learned, today);
        return following is null ? Fallback(dateEvidence, learned, DateStampSource.AmbiguousTable, rows, open, today) : new DateStamp(following.Pattern, following.Source);
    }

    public static string FieldOrderWords(string? pattern) => pattern is null ? "month first" : YearFirst(pattern) ? "year first" : DayFirst(pattern) ? "day first" : "month first";

    /// <summary>A pattern whose year comes first.</summary>
    public static bool YearFirst(string pattern) => FieldOrder(pattern).StartsWith('y');

    /// <summary>
    /// A pattern whose day comes before its month.
    /// </summary>
    public static bool DayFirst(string pattern)
    {
        var order = FieldOrder(pattern);
        var day = order.IndexOf('d');
        var month = order.IndexOf('M');
        return day >= 0 && month >= 0 && day < month;
    }

    /// <summary>
    /// The fallback when no revision row settles the pattern: the learnt pattern, then the drawing's own
    /// printed dates, then the order settled the way every other read decides it.
    /// </summary>
    private static DateStamp Fallback(Lazy<IReadOnlyList<string>> drawingDates, string? learned, DateStampSource otherwise, IReadOnlyList<string> rows, DateEvidence open, DateTime today)
    {
        if (learned is not null) return new DateStamp(learned, DateStampSource.Settings);
        var printed = PatternOf(drawingDates.Value);
        if (printed is not null) return new DateStamp(printed, DateStampSource.TitleBlock);

        // With no rows every order is still open. Otherwise the rows' own orders are the starting
        // set for the priority sources.
        var open1 = Settled(rows.Count == 0 ? EveryOrder.ToList() : RowOrders(rows, today), open, today);
        return new DateStamp(WrittenAs(open1.Order, rows) ?? Unpadded(open1.Order) ?? UnitedStates, otherwise) { SettledBy = open1.SettledBy, Family = open1.Family };
    }

    /// <summary>
    /// The pattern the rows are written in, where their order, narrowed by the drawing's printed dates
    /// and then by the learnt pattern, comes to exactly one.
    /// </summary>
    private static Following? FollowingRows(IReadOnlyList<string> rows, Lazy<IReadOnlyList<string>> drawingDates, string? learned, DateTime today)
    {
        var orders = RowOrders(rows, today);
        var source = DateStampSource.Table;

        if (orders.Count > 1)
        {
            // The drawing's dates are read only when the rows leave more than one order. The Lazy
            // keeps the delegate from running when they do not.
            var printed = Dated(drawingDates.Value);
            if (printed.Count > 0)
            {
                orders = Narrowed(orders, OrdersOf(printed));
                source = DateStampSource.TableInTitleBlockOrder;
            }
        }

        if (orders.Count > 1 && learned is not null)
        {
            orders = Narrowed(orders, [FieldOrder(learned)]);
            source = DateStampSource.TableInStandardOrder;
        }

        // Zero orders happens only when the rows share no order, even taken newest row alone. More
        // than one order means still ambiguous, so the caller falls back.
        if (orders.Count != 1) return null;

        var pattern = WrittenAs(orders[0], rows);
        return pattern is null ? null : new Following(pattern, source);
    }

    private sealed record Following(string Pattern, DateStampSource Source);

    /// <summary>
    /// The orders the revision rows read in, preferring those in which the rows are chronological and
    /// none lies after today.
    /// </summary>
    private static List<string> RowOrders(IReadOnlyList<string> rows, DateTime today)
    {
        if (rows.Count == 0) return [];

        var rowEvidence = OrdersOf(rows);

        // Where the rows together read in no common order, the newest row alone is asked instead.
        if (rowEvidence.Count == 0 && rows.Count > 0) rowEvidence = OrdersOf([rows[^1]]);

        // If no order puts the rows in ascending order with none after today, Narrowed keeps every
        // order the rows allow rather than none.
        return Narrowed(rowEvidence, [.. rowEvidence.Where(order => Chronological(rows, order, today))]);
    }

    /// <summary>
    /// OldestFirst orders the rows so that dates[^1] in WrittenAs and RowOrders is the newest row.
    /// Rows with no readable date are dropped first.
    /// </summary>
    private static List<string> RowDates(IReadOnlyList<RevisionRow> table) => Dated(RevisionRow.OldestFirst(table.Where(row => IsLearnable(row.Date)).ToList()).Select(row => row.Date));

    /// <summary>
    /// The way the dates write the given order: a pattern the newest date round trips in, preferring
    /// the one most dates round trip in, then padding day and month alike, then the longest.
    /// </summary>
    private static string? WrittenAs(string order, IReadOnlyList<string> dates)
        => dates.Count == 0 ? null : Learnable
            .Where(candidate => FieldOrder(candidate) == order && RoundTrips(dates[^1], candidate))
            .OrderByDescending(candidate => dates.Count(date => RoundTrips(date, candidate)))
            .ThenByDescending(PadsDayAndMonthAlike)
            .ThenByDescending(candidate => candidate.Length)
            .FirstOrDefault();

    /// <summary>
    /// The pattern the dates are written in, where they read in exactly one order and that pattern
    /// cannot be mistaken for another order.
    /// </summary>
    private static string? ReadOnlyOneWay(IReadOnlyList<string> dates)
    {
        var orders = OrdersOf(dates);
        if (orders is not [var order]) return null;

        var written = WrittenAs(order, dates);
        return written is not null && ReadsOneWay(written) ? written : null;
    }

    private static bool ReadsOneWay(string pattern)
    {
        // A date whose day and month could swap, written in the pattern, must read back to the same
        // date in every pattern it round trips in.
        var written = FieldsThatSwap.ToString(pattern, CultureInfo.InvariantCulture);
        // 12 November 1999 is chosen because it could read as 11 December. A pattern passes only
        // if every pattern that round trips its text parses back to 12 November, not to the
        // swapped date.
        return Learnable.Where(candidate => RoundTrips(written, candidate)).All(candidate => DateTime.ParseExact(written, candidate, CultureInfo.InvariantCulture) == FieldsThatSwap);
    }

    /// <summary>
    /// Whether the text round trips in any learnable pattern.
    /// </summary>
    private static bool IsLearnable(string? text)
    {
        var supplied = Supplied.Text(text);
        // The text is trimmed before the round trip because RoundTrips compares the written form
        // exactly apart from case.
        return supplied is not null && Learnable.Any(pattern => RoundTrips(supplied.Trim(), pattern));
    }

    private static List<string> Dated(IEnumerable<string?> texts) => texts.SelectMany(DatesIn).ToList();

    /// <summary>
    /// The dates in a text: the whole text where it is one date, otherwise its tokens that are dates.
    /// </summary>
    private static IEnumerable<string> DatesIn(string? text)
    {
        var whole = Supplied.Text(text)?.Trim();
        if (whole is null) return [];

        // A whole text is taken as one date first. Otherwise "Rev B (2024-03-18)" splits on the
        // token breaks and yields just "2024-03-18".
        return IsLearnable(whole) ? [whole] : whole.Split(TokenBreaks, StringSplitOptions.RemoveEmptyEntries).Where(IsLearnable);
    }

    /// <summary>The orders every one of the dates can be read in.</summary>
    private static List<string> OrdersOf(IReadOnlyList<string> dates) => dates.Count == 0 ? [] : dates
        .Select(date => Learnable.Where(pattern => RoundTrips(date, pattern)).Select(FieldOrder).Distinct())
        .Aggregate((kept, next) => kept.Intersect(next))
        .ToList();

    /// <summary>
    /// The orders that survive the evidence, or every order still open where the evidence rules them all
    /// out.
    /// </summary>
    private static List<string> Narrowed(List<string> orders, IReadOnlyCollection<string> evidence)
    {
        var kept = orders.Intersect(evidence).ToList();
        // An intersection that comes out empty returns the input unchanged, so conflicting
        // evidence is ignored rather than leaving no order at all.
        return kept.Count > 0 ? kept : orders;
    }

    /// <summary>
    /// Whether the rows, read in the order, ascend and the latest of them is no later than today.
    /// </summary>
    private static bool Chronological(IReadOnlyList<string> rows, string order, DateTime today)
    {
        var dates = rows.Select(row => ReadAs(row, order)).ToList();
        if (dates.Any(date => date is null)) return false;

        // Equal dates count as in order. Only the newest date is checked against today, which,
        // with ascent, bounds them all.
        return dates.Zip(dates.Skip(1), (earlier, later) => earlier is not null && later is not null && earlier <= later).All(inOrder => inOrder) && dates[^1] <= today;
    }

    /// <summary>
    /// Cast is there so that FirstOrDefault yields null, not DateTime.MinValue, when no pattern of
    /// this order reads the text.
    /// </summary>
    private static DateTime? ReadAs(string text, string order) => Learnable.Where(pattern => FieldOrder(pattern) == order && RoundTrips(text, pattern)).Select(pattern => DateTime.ParseExact(text, pattern, CultureInfo.InvariantCulture)).Cast<DateTime?>().FirstOrDefault();

    /// <summary>Whether a pattern pads day and month alike.</summary>
    private static bool PadsDayAndMonthAlike(string pattern) => pattern.Count(letter => letter == 'd') == pattern.Count(letter => letter == 'M');

    /// <summary>
    /// Whether the text parses in the pattern and is written back unchanged, ignoring case.
    /// </summary>
    private static bool RoundTrips(string text, string pattern)
        => DateTime.TryParseExact(text, pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out var read)
            && string.Equals(read.ToString(pattern, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The letters of a pattern, each run of the same letter once.
    /// </summary>
    private static string FieldOrder(string pattern)
    {
        var letters = pattern.Where(char.IsLetter).ToArray();
        // Runs collapse, so "dd/MM/yyyy" gives "dMy" and "dddd, MMMM d, yyyy" gives "dMdy".
        // Weekday patterns therefore carry an order of their own.
        return new string(letters.Where((letter, at) => at == 0 || letters[at - 1] != letter).ToArray());
    }

    /// <summary>
    /// The numeric patterns: day month year, month day year and year month day, padded and unpadded,
    /// with each separator.
    /// </summary>
    private static IEnumerable<string> NumericPatterns()
    {
        return from separator in Separators
               from day in new[] { "d", "dd" }
               from month in new[] { "M", "MM" }
               from pattern in new[] { $"{day}{separator}{month}{separator}yy", $"{day}{separator}{month}{separator}yyyy", $"{month}{separator}{day}{separator}yy", $"{month}{separator}{day}{separator}yyyy", $"yyyy{separator}{month}{separator}{day}" }
               select pattern;
    }

    /// <summary>
    /// Whether a text, trimmed, reads exactly as a date in any of the learnable patterns.
    /// </summary>
    public static bool IsDate(string? text) => !string.IsNullOrWhiteSpace(text) && DateTime.TryParseExact(text.Trim(), Recognised, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    private static readonly string[] UnpaddedPatterns = [UnitedStates, DayFirstUnpadded, Iso8601];

    /// <summary>The separators numeric dates are written with.</summary>
    private static readonly string[] Separators = ["/", ".", "-"];

    private static readonly char[] TokenBreaks = [' ', '\t', '\r', '\n', ':', ';', ',', '(', ')', '[', ']'];

    private static readonly char[] WordBreaks = [.. TokenBreaks, .. Separators.SelectMany(separator => separator)];

    private static readonly HashSet<string> MonthNames = new(CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Concat(CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames).Where(name => name.Length > 0), StringComparer.OrdinalIgnoreCase);

    /// <summary>A date whose day, month and year cannot be mistaken for one another.</summary>
    private static readonly DateTime DistinctFields = new(1999, 12, 31);

    /// <summary>A date whose day and month could be read either way round.</summary>
    private static readonly DateTime FieldsThatSwap = new(1999, 11, 12);

    /// <summary>The learnt patterns, each once.</summary>
    private static readonly IReadOnlyList<string> Learnable = [.. Readable.Concat(NumericPatterns()).Distinct()];

    private static readonly string[] Recognised = Learnable.ToArray();

    /// <summary>The field orders of the learnt patterns, each once.</summary>
    private static readonly IReadOnlyList<string> EveryOrder = [.. Learnable.Select(FieldOrder).Distinct()];

    /// <summary>
    /// Field order of "M/d/yyyy" is "Mdy"; this is the order preferred when no source settles the
    /// order.
    /// </summary>
    private static readonly string MonthFirst = FieldOrder(UnitedStates);
    private static readonly IReadOnlyCollection<string> NoOrders = Array.Empty<string>();
}
