using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Shared;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The digest of a read document model: SHA-256 over its <see cref="DocumentModelRows"/>, so two
/// reads of the same drawing hash alike whatever else the reads recorded (timings, paths).
/// </summary>
public static class DocumentModelHash
{
    public static string Of(DrawingDocumentModel model) => Of(DocumentModelRows.Of(model));

    internal static string Of(IReadOnlyList<DocumentModelRow> rows) =>
        Sha256Hex.OfText(string.Join("\n", rows.Select(Line)));

    internal static string Line(DocumentModelRow row) =>
        row.Kind + "|" + row.Key + "|" + string.Join("|", row.Fields.Select(static field => field.Name + "=" + field.Value));
}

/// <summary>
/// Two reads of a drawing's document model compared row by row: whether they are the same, and
/// when not, what differs and whether every difference is a field the sheet format reads off the clock.
/// </summary>
public sealed class DocumentModelMatch
{
    private DocumentModelMatch(string hashBefore, string hashAfter, IReadOnlyList<(string Kind, string Text)> differences,
        IReadOnlyList<string>? clockDrift)
    {
        HashBefore = hashBefore;
        HashAfter = hashAfter;
        DifferenceList = differences;
        ClockDrift = clockDrift;
    }

    public string HashBefore { get; }
    public string HashAfter { get; }

    /// <summary>Whether both reads hash alike.</summary>
    public bool Same => HashBefore == HashAfter;

    /// <summary>
    /// The differing rows when every one of them is a clock-read field (a linked date) whose
    /// value is a date on both sides; null when the reads are the same or anything else differs.
    /// </summary>
    public IReadOnlyList<string>? ClockDrift { get; }

    /// <summary>Whether the later read stands for the earlier: the same, or apart only by clock drift.</summary>
    public bool Holds => Same || ClockDrift is not null;

    private IReadOnlyList<(string Kind, string Text)> DifferenceList { get; }

    /// <summary>What differs, in words; empty when nothing does.</summary>
    public string Differences => DocumentModelDiff.Bounded(DifferenceList, "difference(s)");

    public static DocumentModelMatch Between(DrawingDocumentModel before, DrawingDocumentModel after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        IReadOnlyList<DocumentModelRow> was = DocumentModelRows.Of(before);
        IReadOnlyList<DocumentModelRow> now = DocumentModelRows.Of(after);
        string hashBefore = DocumentModelHash.Of(was);
        string hashAfter = DocumentModelHash.Of(now);
        if (hashBefore == hashAfter)
            return new(hashBefore, hashAfter, [], null);

        // Rows are matched on kind and key; a key that stands twice is matched in order.
        var left = Keyed(was);
        var right = Keyed(now);
        List<(string Kind, string Text)> differences = [];
        List<string> drift = [];
        bool onlyClock = true;
        foreach (var key in left.Keys.Concat(right.Keys.Where(key => !left.ContainsKey(key))))
        {
            left.TryGetValue(key, out DocumentModelRow? a);
            right.TryGetValue(key, out DocumentModelRow? b);
            if (a is not null && b is not null && DocumentModelHash.Line(a) == DocumentModelHash.Line(b))
                continue;
            if (a is null || b is null)
            {
                onlyClock = false;
                differences.Add((key.Kind, (a is null ? "added " : "removed ") + key.Key));
                continue;
            }

            foreach (var (field, index) in a.Fields.Select((field, index) => (field, index)))
            {
                string other = index < b.Fields.Count ? b.Fields[index].Value : "";
                if (field.Value == other) continue;
                differences.Add((key.Kind, $"{key.Key} {field.Name} {DocumentModelDiff.Show(field.Value)} -> {DocumentModelDiff.Show(other)}"));
                if (a.ReadsTheClock && b.ReadsTheClock && global::Vellafen.Drawings.Execution.Toolbox.ClockDrift.Drifted(field.Value, other))
                    drift.Add($"{key.Key} {field.Name}");
                else
                    onlyClock = false;
            }

            if (b.Fields.Count != a.Fields.Count) onlyClock = false;
        }

        return new(hashBefore, hashAfter, differences, onlyClock && drift.Count > 0 ? drift : null);
    }

    private static Dictionary<(string Kind, string Key), DocumentModelRow> Keyed(IReadOnlyList<DocumentModelRow> rows)
    {
        Dictionary<(string Kind, string Key), DocumentModelRow> keyed = new();
        foreach (DocumentModelRow row in rows)
        {
            var key = (row.Kind, row.Key);
            for (int seen = 2; keyed.ContainsKey(key); seen++) key = (row.Kind, row.Key + "#" + seen);
            keyed[key] = row;
        }

        return keyed;
    }
}
