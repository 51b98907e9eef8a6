using System.Text;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Key identifies an entry across statements; Group is the header written before the first entry of
/// a run, and the empty group writes nothing.
/// </summary>
internal sealed record DocumentGuidanceEntry(string Key, string Text, string Group = "");

// The per-type behavioral guidance of one document type, kept as ordered, keyed entries.
// The render shape is the injected block's, exactly: the heading, then the entries in
// insertion order, each group's header written once before its first entry.
internal sealed class DocumentGuidance
{
    // The guidance of no document type: it injects nothing.
    public static readonly DocumentGuidance None = new(string.Empty, Array.Empty<DocumentGuidanceEntry>());

    public DocumentGuidance(string heading, IReadOnlyList<DocumentGuidanceEntry> entries)
    {
        Heading = heading;
        Entries = entries;
    }

    public string Heading { get; }

    public IReadOnlyList<DocumentGuidanceEntry> Entries { get; }

    // The whole guidance block: the heading followed by every entry.
    public string Render() => Heading + Joined(Entries);

    /// <summary>
    /// Returns a new guidance rather than changing this one, so a statement held elsewhere as
    /// "earlier" keeps its entries.
    /// </summary>
    public DocumentGuidance With(DocumentGuidanceEntry entry) => new(Heading, Entries.Append(entry).ToList());

    // The document type must never be omitted: every change states its document type,
    // including the same type revisited.
    public static string Header(string docType) => $"The active document is now a {docType}";

    // Re-activation of the document type the guidance is already stated for: the applicable
    // guidance is declared to apply again in full.
    public static string AppliesAgain(string docType) =>
        Header(docType) + $" again. The {docType} guidance this turn already stated applies again in full, unchanged;"
            + " every entry it replaced is back in force.";

    // The difference between an earlier statement and this one, or null when both render the same.
    // Entries that are new or whose text changed are listed in full; entries the earlier statement
    // held and this one no longer does are named in a closing line.
    public string ChangesSince(DocumentGuidance earlier, string docType)
    {
        // Comparing rendered text means a change of heading or grouping alone also counts as a
        // difference, even when every key and text match.
        if (string.Equals(Render(), earlier.Render(), StringComparison.Ordinal))
            return null;

        // ToDictionary throws on a duplicate key, so the earlier guidance must hold each key once.
        var before = earlier.Entries.ToDictionary(entry => entry.Key, entry => entry.Text, StringComparer.Ordinal);
        // A changed entry is written alone, so its group header is repeated before it even when
        // the earlier block already showed it.
        var changed = Entries.Where(entry =>
            !before.TryGetValue(entry.Key, out var previous) || !string.Equals(previous, entry.Text, StringComparison.Ordinal)).ToList();
        var current = Entries.Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);
        // Dropped entries are named by key only, since their text no longer applies.
        var dropped = earlier.Entries.Where(entry => !current.Contains(entry.Key)).Select(entry => entry.Key).ToList();

        var changes = new StringBuilder();
        changes.Append($"{Header(docType)}. The entries below replace their counterparts in the ")
               .Append($"document guidance of the instructions until the active document changes again; every entry not listed here still holds.")
               .Append('\n');
        if (changed.Count > 0)
            changes.Append('\n').Append(Joined(changed));
        if (dropped.Count > 0)
            changes.Append('\n').Append($"No longer applies on a {docType}: {string.Join(", ", dropped)}.").Append('\n');
        return changes.ToString();
    }

    private static string Joined(IEnumerable<DocumentGuidanceEntry> entries)
    {
        var body = new StringBuilder();
        var section = string.Empty;
        foreach (var entry in entries)
        {
            // A group header is written again whenever the group changes, so entries of one group
            // split by another group produce that header twice.
            if (!string.Equals(entry.Group, section, StringComparison.Ordinal))
            {
                section = entry.Group;
                body.Append(section);
            }
            body.Append(entry.Text);
        }
        return body.ToString();
    }
}
