using System.Globalization;
using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What an item number says about a row's place: a level of the list, or a part
/// within one, and what a row's possible identity says about which row it is.
/// </summary>
public static class BomTableRows
{
    /// <summary>
    /// The rows above the parts: the headings over each column. Every walk of a
    /// table takes the count from here rather than from a literal, because the
    /// heading row is easy to forget and then the first part is lost.
    /// </summary>
    public const int HeaderRows = 1;

    /// <summary>The row holding each column's title, the top row.</summary>
    public const int TitleRow = 0;

    /// <summary>
    /// The same character splits levels in ListedUnder and TopLevelItemOf, so the two cannot
    /// disagree on what a level is.
    /// </summary>
    private const char LevelSeparator = '.';

    /// <summary>
    /// Exactly two levels, so "1.2" matches but "1" and "1.2.3" do not.
    /// </summary>
    private static readonly Regex SubItem = new(@"^\d+\.\d+$", RegexOptions.Compiled);
    /// <summary>
    /// Any depth of digit groups. A leading, trailing or doubled dot, a letter, or an empty string
    /// fails, so such text counts as a note.
    /// </summary>
    private static readonly Regex ItemNumber = new(@"^\d+(\.\d+)*$", RegexOptions.Compiled);

    /// <summary>How many rows hold parts, given the height of the table.</summary>
    public static int ItemCount(int rowCount) =>
        Math.Max(0, rowCount - HeaderRows);

    /// <summary>Whether a table lists no parts: only its headings.</summary>
    public static bool ListsNoItems(int rowCount) => ItemCount(rowCount) == 0;

    /// <summary>
    /// Whether an item number names a part offering a choice of lengths: a second
    /// number after the first, "1.2" for the second choice of part one.
    /// </summary>
    public static bool IsCutListItem(string item) => SubItem.IsMatch((item ?? "").Trim());

    /// <summary>
    /// Whether a row is a choice of length: an offered piece such as "2.1", which a
    /// cut list lays out.
    /// </summary>
    public static bool IsCutListBody(bool? detailedCutList, string item) =>
        detailedCutList == true && IsCutListItem(item);

    /// <summary>
    /// The item a cell holds, or null when it is a title or a note rather than a
    /// row.
    /// </summary>
    public static string? ItemNumberIn(string text)
    {
        // Null is read as empty and whitespace is dropped, so " 3 " yields "3", which is what
        // later ordinal comparisons see.
        string trimmed = (text ?? "").Trim();
        // The trimmed text is returned rather than the input, so padded cells and clean balloon
        // texts compare equal.
        return ItemNumber.IsMatch(trimmed) ? trimmed : null;
    }

    /// <summary>
    /// The part a row belongs to or sits under: its first number, which is what puts
    /// a sub-item with its part.
    /// </summary>
    public static int TopLevelItemOf(string itemNumber) =>
        int.TryParse(itemNumber.Split(LevelSeparator)[0],
                NumberStyles.None, CultureInfo.InvariantCulture, out int top)
            ? top
            : int.MaxValue;

    /// <summary>
    /// Every item number a set of balloons reports, with each number's parts:
    /// "1.2" also speaks to "1", since it falls under it. One rule, so the two
    /// reads that need it cannot disagree.
    /// </summary>
    public static IReadOnlySet<string> CalledOut(IEnumerable<string> ballooned) =>
        ballooned.SelectMany(ListedUnder).ToHashSet(StringComparer.Ordinal).ToReadOnlySet();

    /// <summary>
    /// How many items a set of balloon texts reports: every item number with the
    /// levels above it, and each text that is no item number once.
    /// </summary>
    public static int ItemsCalledOut(IEnumerable<string> balloonTexts)
    {
        // Materialised once, because both the number filter and the total count walk it.
        List<string> texts = balloonTexts.ToList();
        // Texts that are not item numbers drop out here and are counted back in below.
        List<string> numbers = texts.Select(ItemNumberIn).OfType<string>().ToList();
        // Numbers are deduplicated with their ancestors, but other texts are not. For example,
        // texts "1.2", "1" and "A" give {"1.2", "1"}, which is 2, plus 1, which is 3. Two "A"
        // texts would add 2.
        return CalledOut(numbers).Count + (texts.Count - numbers.Count);
    }

    /// <summary>
    /// The items a set of balloons never reaches, in list order.
    /// </summary>
    public static IReadOnlyList<BomItem> NotCalledOut(
        IEnumerable<BomItem> items, IEnumerable<string> ballooned)
    {
        // Built once, so each item costs a set lookup instead of a rescan of the balloons.
        IReadOnlySet<string> called = CalledOut(ballooned);
        // The comparison is ordinal and exact, so an item stored with padding or a different form
        // than the balloon text is reported as missed.
        return items.Where(item => !called.Contains(item.Number)).ToList();
    }

    /// <summary>
    /// The ancestors of an item number, nearest first: "1.2" is under "1.2" and
    /// "1", and "1" is under itself alone.
    /// </summary>
    private static IEnumerable<string> ListedUnder(string itemNumber)
    {
        // An empty number yields nothing, so it speaks to no item.
        int end = itemNumber.Length;
        while (end > 0)
        {
            yield return itemNumber[..end];
            // Searching from end - 1 skips the dot just cut at. For example, "1.2.3" yields
            // "1.2.3", then "1.2", then "1", and the search then returns -1, which ends the loop.
            end = itemNumber.LastIndexOf(LevelSeparator, end - 1);
        }
    }
}
