using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>The revision list a finished drawing owes, folded from its review markers.</summary>
/// <remarks>The sheet is a function of the outcome alone. Markers that stand become revisions,
/// grouped by rule and ordered by category. Markers that follow their reference are listed
/// beside them as they are drawn.</remarks>
public static class DrawingRevisionSheets
{
    /// <summary>Dispatch: cancelled and failed outcomes first, then revisions, then the unverified
    /// check; only an outcome with none of these is ready.</summary>
    public static DrawingRevisionSheet Of(DrawingOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Markers that stand feed the revise list; info, unmeasured and unseen markers never do.
        var followsNothing = outcome.Markers.Where(marker => Stands(marker) && !marker.FollowsReference).ToList();
        // Markers that follow their reference are grouped with polish rules kept, and ride along
        // on every sheet except cancelled and failed.
        var standards = Grouped(
            outcome.Markers.Where(marker => marker.FollowsReference), polishToo: true);
        // Cancelled is checked before failed, so a cancelled outcome never carries a detail.
        if (outcome.Status == "cancelled")
            return new DrawingRevisionSheet { Verdict = "cancelled" };
        // A failed outcome reports no revisions even when standing markers exist; the detail is
        // the first unverifiable blocker, or null.
        if (outcome.Status == "failed")
            return new DrawingRevisionSheet { Verdict = "failed", Detail = Unverifiable(outcome.Markers) };
        // Polish rules drop out here unless the marker is a blocker.
        var revisions = Grouped(followsNothing, polishToo: false);
        // Any revision wins over the unverified check, so a sheet with both reads "revise".
        if (revisions.Count > 0)
            return new DrawingRevisionSheet
            { Verdict = "revise", Revisions = revisions, AsItsReferenceDrawsIt = standards };
        // Reached only with no revisions: an unmeasured or unchecked blocker turns "ready" into
        // "unconfirmed".
        var unverified = Unverifiable(outcome.Markers);
        return unverified == null
            ? new DrawingRevisionSheet { Verdict = "ready", AsItsReferenceDrawsIt = standards }
            : new DrawingRevisionSheet
            { Verdict = "unconfirmed", Detail = unverified, AsItsReferenceDrawsIt = standards };
    }

    /// <summary>True only when the sheet's verdict is "ready"; an unconfirmed sheet is not ready.</summary>
    public static bool Ready(DrawingOutcome outcome) => Of(outcome).Verdict == "ready";

    /// <summary>A marker the gate stands by: not info, not unmeasured, and not read as unseen.</summary>
    public static bool Stands(DrawingReviewMarker marker) =>
        marker.Severity != "info" && !marker.Unmeasured && marker.Seen != false;

    /// <summary>The message of the first blocker not read as unseen that is either unmeasured or
    /// follows an unchecked rule; null when there is none.</summary>
    private static string Unverifiable(IEnumerable<DrawingReviewMarker> markers) => markers.FirstOrDefault(
        marker => marker.Severity == "blocker" && marker.Seen != false
            && (marker.Unmeasured || DrawingRevisionCatalog.RuleFor(marker.Code).Kind
                                  == RevisionRuleKind.Unchecked))?.Message;

    /// <summary>Markers that follow one sheet rule and ask for one kind of correction collapse to one
    /// revision; a marker whose rule names no action is grouped by its own text. Polish rules join
    /// only when <paramref name="polishToo"/> is set or the marker is a blocker.</summary>
    private static List<DrawingRevision> Grouped(
        IEnumerable<DrawingReviewMarker> markers, bool polishToo) =>
        [.. markers
            .Select(marker => (marker, rule: DrawingRevisionCatalog.RuleFor(marker.Code)))
            .Where(entry => entry.rule.Kind == RevisionRuleKind.Sheet
                            && (polishToo || !entry.rule.Polish || entry.marker.Severity == "blocker"))
            .GroupBy(entry => (category: entry.rule.Category ?? "sheet",
                               action: entry.rule.Action ?? Normalized(entry.marker.Message)))
            .Select(group => Revision(group.Key.category, group.First().rule.Action,
                [.. group]))
            .OrderBy(revision => CategoryRank(revision.Category))
            .ThenBy(revision => revision.Severity == "blocker" ? 0 : 1)]; // blockers first within a category

    /// <summary>
    /// Entries share a category and action; when the action is null, Text comes from the first
    /// marker's message, trimmed, since every entry's text normalizes the same. Heuristic holds
    /// only when every rule is heuristic and no marker was read as seen.
    /// </summary>
    private static DrawingRevision Revision(
        string category, string action, IReadOnlyList<(DrawingReviewMarker marker, DrawingRevisionRule rule)> entries)
    {
        // One blocker among the entries makes the whole revision a blocker.
        return new DrawingRevision
        {
            Category = category,
            Severity = entries.Any(entry => entry.marker.Severity == "blocker") ? "blocker" : "review",
            Action = action,
            Text = action == null ? entries[0].marker.Message.Trim() : null,
            Where = WhereOf(entries.Select(entry => entry.marker)),
            Markers = [.. entries.Select(entry => entry.marker)],
            Heuristic = entries.All(entry => entry.rule.Heuristic && entry.marker.Seen != true),
        };
    }

    /// <summary>The views a revision speaks to, each named once (case-insensitive), in the order the
    /// markers name them; markers with no view name are skipped.</summary>
    internal static IReadOnlyList<string> WhereOf(IEnumerable<DrawingReviewMarker> markers) => [.. markers
        .Select(marker => marker.ViewName)
        .OfType<string>()
        .Where(view => view.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// The index of the category in the known order; an unknown category ranks after all known
    /// ones. With an order of three, "x" ranks 3.
    /// </summary>
    internal static int CategoryRank(string category) =>
        DrawingRevisionCategories.Order.TakeWhile(known => known != category).Count();

    /// <summary>Equal texts collapse regardless of surrounding whitespace and case.</summary>
    private static string Normalized(string text) => text.Trim().ToLowerInvariant();
}
