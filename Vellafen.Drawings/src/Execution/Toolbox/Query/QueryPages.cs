using System.Globalization;
using System.Text;

namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>
/// A query answer lists items under the measure's character budget — never a per-query
/// limit. Every page opens with a header saying which items came back; when
/// items are left, the page closes with a <see cref="MorePrefix"/> record naming the
/// cursor that fetches the rest.
/// </summary>
public static class QueryPages
{
    /// <summary>Items are separated by the line break, never a comma.</summary>
    public const char LineBreak = '\n';

    /// <summary>
    /// The record of omission: the prefix and a space, then how many items were left out —
    /// counted, so the caller knows the listing is not the whole story — and the cursor
    /// that fetches them.
    /// </summary>
    public const string MorePrefix = "more:";

    /// <summary>The cursor's origin — the first item's place in the whole listing.</summary>
    private const int FirstItem = 0;

    internal static QueryAnswer Page(string topic, IReadOnlyList<string> items, int cursor, int budget, string? note)
    {
        // Cursor 0 is always allowed, even on an empty list, so the first page of nothing answers
        // "0 items" rather than refusing; a negative cursor is not checked here.
        if (cursor > FirstItem && cursor >= items.Count)
        {
            return QueryAnswer.Refused("RC-BAD-QUERY",
                $"cursor {cursor} is past the end; " +
                $"this {topic} list has {items.Count} items");
        }

        var shown = Fitting(topic, items, cursor, budget, note);
        var answer = new StringBuilder(Header(topic, items.Count, cursor, shown, note));
        var page = items.Skip(cursor).Take(shown);
        foreach (var item in page)
        {
            answer.Append(LineBreak).Append(item);
        }

        var next = cursor + shown;
        if (next < items.Count)
        {
            answer.Append(LineBreak).Append(More(items.Count - next, next));
        }

        return QueryAnswer.Of(answer.ToString());
    }

    /// <summary>
    /// How many items fit the budget with the header and, while items are still left, the
    /// more-record sharing it. An item that cannot fit on its own is still the
    /// whole page: a page of nothing cannot continue, so even a budget below the header
    /// yields one item.
    /// </summary>
    private static int Fitting(string topic, IReadOnlyList<string> items, int cursor, int budget, string? note)
    {
        var rest = items.Skip(cursor).ToList();
        var header = Header(topic, items.Count, cursor, rest.Count, note).Length;
        // Each item costs its length plus one line break; for example a 40-character header and
        // items of 10 and 20 fit a budget of 72 whole.
        if (header + rest.Sum(item => item.Length + 1) <= budget)
        {
            return rest.Count;
        }

        // The more-record is measured with the full count as both numbers, the widest it can be,
        // so the real one never runs past the budget; the extra 1 is its line break.
        var limit = budget - header - More(items.Count, items.Count).Length - 1;
        var fits = 0;
        var length = 0;
        // The first item is always taken, so every page advances the cursor by at least one and
        // paging cannot loop.
        while (fits < rest.Count && (fits == 0 || length + rest[fits].Length + 1 <= limit))
        {
            length += rest[fits++].Length + 1;
        }

        return fits;
    }

    /// <summary>
    /// An empty listing says "0 items" instead of a range, so the zero stays a closed word
    /// an agent can tell from an answer.
    /// </summary>
    private static string Header(string topic, int total, int cursor, int shown, string? note)
    {
        var counts = total == 0
            ? $"{topic}: 0 items"
            : $"{topic}: items {Number(cursor + 1)}-{Number(cursor + shown)} of {Number(total)}";
        return counts + (note is null ? "" : "; " + note);
    }

    private static string More(int left, int next) =>
        $"{MorePrefix} {Number(left)} items left out; ask again with \"cursor\": {Number(next)}";

    /// <summary>Every number in an answer is invariant-culture (Label Contracts —
    /// InvariantCulture).</summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
