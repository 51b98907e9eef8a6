namespace Vellafen.Drawings.Qa;

using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

/// <summary>
/// <para>The one typed reading of a readability assessment: the covered items read off
/// the review markers, and the arithmetic needed to compare one reading with another,
/// so a finding that lives one response and not the next is counted once.</para>
/// </summary>
public sealed class ReadabilityWorkList {
    private ReadabilityWorkList(IReadOnlyList<DrawingRevision> items) {
        Items = items;
    }

    /// <summary>Findings read off a judged outcome's markers, through the one grouping
    /// every surface shares.</summary>
    public static ReadabilityWorkList Of(DrawingOutcome judged) {
        ArgumentNullException.ThrowIfNull(judged);
        // A fresh outcome carrying only the markers is grouped, so nothing else on the judged
        // outcome reaches the grouping.
        var sheets = DrawingRevisionSheets.Of(new DrawingOutcome { Markers = judged.Markers });
        var items = sheets.Revisions.Where(DrawingReadability.Covers).ToList();
        return new ReadabilityWorkList(items);
    }

    /// <summary>The measured findings on a realization, read off its issue list.</summary>
    public static ReadabilityWorkList Of(DrawingLayoutSnapshot snapshot) {
        ArgumentNullException.ThrowIfNull(snapshot);
        return Of(snapshot.Issues);
    }

    /// <summary>The measured findings read off a realization's issue list itself, as
    /// synthesized layout markers.</summary>
    public static ReadabilityWorkList Of(IEnumerable<LayoutIssue> issues) {
        ArgumentNullException.ThrowIfNull(issues);
        return Of(new DrawingOutcome { Markers = [.. DrawingOutcomeBuilder.LayoutMarkers(issues)] });
    }

    /// <summary>The items, one per finding handle.</summary>
    public IReadOnlyList<DrawingRevision> Items { get; }

    /// <summary>Whether nothing listed remains.</summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>The items that are still workable.</summary>
    public ReadabilityWorkList Workable =>
        new([.. Items.Where(DrawingReadability.IsWorkable)]);

    /// <summary>A list holding only <paramref name="item"/>, which must be on this list.</summary>
    public ReadabilityWorkList Alone(DrawingRevision item) {
        ArgumentNullException.ThrowIfNull(item);
        if (!Items.Contains(item))
            throw new ArgumentException(
                "the item is not on this work list", nameof(item));
        return new([item]);
    }

    /// <summary>Every marker of every item.</summary>
    public IEnumerable<DrawingReviewMarker> Markers =>
        Items.SelectMany(item => item.Markers);

    /// <summary>The same list with its layout markers read again off <paramref
    /// name="snapshot"/>'s sheet: markers that are not layout markers stay, and a listed
    /// layout finding stays only while the sheet still measures it, riding as a
    /// synthesized marker.</summary>
    public ReadabilityWorkList After(DrawingLayoutSnapshot snapshot) {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Layout findings not already listed are never added, so a fault first measured on the new
        // sheet does not join this list.
        var listed = Markers.Where(IsLayout).Select(Key).ToHashSet();
        // Markers that are not layout markers are carried over unchanged; only layout markers are
        // replaced by what the sheet measures now.
        List<DrawingReviewMarker> joined = [.. Markers.Where(marker => !IsLayout(marker)),
            .. DrawingOutcomeBuilder.LayoutMarkers(snapshot.Issues)
                .Where(marker => listed.Contains(Key(marker)))];
        var sheets = DrawingRevisionSheets.Of(new DrawingOutcome { Markers = joined });
        return new([.. sheets.Revisions.Where(DrawingReadability.Covers)]);
    }

    /// <summary>The issues on <paramref name="sheet"/> that <paramref name="revision"/>'s
    /// layout markers list, in the order the sheet reports them, each marker matched at
    /// most once, followed by the gate findings its markers resolve to through
    /// <c>GateFindingsOnTheSheet</c>.</summary>
    public static IReadOnlyList<LayoutIssue> MeasuredOn(
            DrawingRevision revision, DrawingLayoutSnapshot sheet) {
        ArgumentNullException.ThrowIfNull(revision);
        ArgumentNullException.ThrowIfNull(sheet);
        // Counts per (code, view) let two listed markers on one view match two issues, while a
        // third matching issue is left out.
        var wanted = revision.Markers.Where(IsLayout).GroupBy(Key)
            .ToDictionary(group => group.Key, group => group.Count());
        // Sheet issue codes carry no prefix, so "layout." is added to compare with marker codes.
        return [..sheet.Issues.Where(issue =>
                    Consume(wanted, ("layout." + issue.Code, issue.ViewName))),
                .. revision.Markers.Select(marker => GateFindingsOnTheSheet.IssueOf(marker, sheet))
                    .OfType<LayoutIssue>()];
    }

    /// <summary>Whether this list carries <paramref name="issue"/>'s layout marker.</summary>
    public bool Lists(LayoutIssue issue) {
        ArgumentNullException.ThrowIfNull(issue);
        var key = ("layout." + issue.Code, issue.ViewName);
        return Markers.Any(marker => IsLayout(marker) && Key(marker) == key);
    }

    /// <summary>The items of this list whose markers <paramref name="later"/> no longer
    /// carries.</summary>
    public IReadOnlyList<DrawingRevision> ResolvedBy(ReadabilityWorkList later) {
        ArgumentNullException.ThrowIfNull(later);
        return AbsentFrom(later);
    }

    /// <summary>How many markers this list carries that <paramref name="earlier"/> did
    /// not, reviewer markers not counted.</summary>
    public int MeasuredSince(ReadabilityWorkList earlier) {
        ArgumentNullException.ThrowIfNull(earlier);
        // Markers with source "reviewer" are skipped, so a reviewer's new note does not count as a
        // newly measured finding.
        return AbsentFrom(earlier).SelectMany(item => item.Markers)
            .Count(marker => marker.Source != "reviewer");
    }

    /// <summary>The items of this list cut down to the markers <paramref name="other"/>
    /// does not carry; a repeated marker is matched once per occurrence, and an item
    /// with nothing left is dropped.</summary>
    private IReadOnlyList<DrawingRevision> AbsentFrom(ReadabilityWorkList other) {
        // One shared count table across all items: a marker in the other list matches only one
        // occurrence here, the first item in order that carries it.
        var open = other.Markers.GroupBy(Key).ToDictionary(group => group.Key, group => group.Count());
        var absent = new List<DrawingRevision>();
        foreach (var item in Items) {
            // Consume is called for every marker, so matched markers use up counts even in an item
            // that is then dropped.
            var unmatched = item.Markers.Where(marker => !Consume(open, Key(marker))).ToList();
            if (unmatched.Count > 0)
                absent.Add(item with { Markers = unmatched, Where = DrawingRevisionSheets.WhereOf(unmatched) });
        }
        return absent;
    }

    /// <summary>The report a loop caller answers its last read with: the items resolved
    /// by <paramref name="last"/> as applied, and its blockers plus the conventions
    /// broken as remaining.</summary>
    public RefinementReport ReportAgainst(
            ReadabilityWorkList last, IEnumerable<DrawingRevision> conventionsBroken) =>
        new() {
            Applied = ResolvedBy(last),
            Remaining = [.. last.Blocking, .. conventionsBroken],
        };

    /// <summary>The blockers this list still carries.</summary>
    public IReadOnlyList<DrawingRevision> Blocking =>
        [.. Items.Where(item => item.Severity == "blocker")];

    /// <summary><paramref name="key"/>'s count decremented when it had one.</summary>
    private static bool Consume(
            Dictionary<(string Code, string? Scope), int> open,
            (string Code, string? Scope) key) {
        // A missing key and a count already used up both answer false, and the count is then left
        // as it is.
        if (!open.TryGetValue(key, out var unmatched) || unmatched == 0) return false;
        open[key] = unmatched - 1;
        return true;
    }

    /// <summary>Whether the marker carries a layout item (code prefixed
    /// <c>layout.</c>).</summary>
    private static bool IsLayout(DrawingReviewMarker marker) =>
        marker.Code.StartsWith("layout.", StringComparison.Ordinal);

    /// <summary>A marker's finding handle: (code, view).</summary>
    private static (string Code, string? Scope) Key(DrawingReviewMarker marker) =>
        (marker.Code, marker.ViewName);
}
