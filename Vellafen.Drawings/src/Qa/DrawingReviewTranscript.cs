using System;
using System.Linq;
using System.Text;

namespace Vellafen.Drawings.Qa;

/// <summary>The words a drawing review says to the user.</summary>
public static class DrawingReviewTranscript
{
    /// <summary>The opening sentence of the answer: which drawing was reviewed, and that
    /// nothing on it was changed.</summary>
    public static string Said(string fileName)
        => "I reviewed " + fileName + "; nothing on the drawing was changed.";
    /// <summary>
    /// Adds one sentence after the opening that depends on how the drawing relates to the
    /// standard's reference drawings; any other relation, or a recreation with no named reference,
    /// gives the opening alone.
    /// </summary>
    public static string Said(string fileName, ReferencePrecedent precedent)
    {
        ArgumentNullException.ThrowIfNull(precedent);
        // RecreatesTheReference is checked with its Reference non-null, so a recreation without a
        // name never reaches Recreates.
        return precedent is { Relation: ReferenceRelation.RecreatesTheReference, Reference: { } reference }
            ? Said(fileName) + " " + Recreates(reference)
            : precedent is { Relation: ReferenceRelation.IsTheReference }
                ? Said(fileName) + " " + SetsTheStandard
        : precedent is { Relation: ReferenceRelation.EditsTheReference }
            ? Said(fileName) + " " + ChangedSinceLearned
            : Said(fileName);
    }

    /// <summary>The answer said when the drawing under review is the same drawing the
    /// standard was learned from: it defines the standard rather than being measured
    /// against one, so nothing on it is listed as a revision.</summary>
    public const string SetsTheStandard =
        "It is one of the drawings your standard was learned from: it sets the standard, so nothing it does is listed "
        + "as a revision.";

    /// <summary>The answer said when the same drawing, edited in place, is the one the
    /// standard was learned from: the standard is that drawing a little while ago, so what
    /// differs from that version is not a fault in it.</summary>
    public const string ChangedSinceLearned =
        "Your standard was learned from an earlier version of it, so only what differs from that version is listed "
        + "as a revision.";

    /// <summary>
    /// Names the reference twice, so the user sees which learned drawing's choices are exempt from
    /// being listed as revisions.
    /// </summary>
    public static string Recreates(string reference)
        => $"It recreates {reference}, one of the drawings your standard was learned from, so what {reference} does is "
            + "not listed as a revision.";

    /// <summary>
    /// Builds the answer from a revision sheet: the opening, a verdict sentence, then one line per
    /// revision giving category, severity, its text and where it was found.
    /// </summary>
    public static string Of(string fileName, Vellafen.Drawings.Contracts.DrawingRevisionSheet sheet, ReferencePrecedent precedent)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        var text = new StringBuilder(Said(fileName, precedent)).Append(' ').Append(Verdict(sheet));
        foreach (var revision in sheet.Revisions)
        {
            text.Append("\n- ").Append(revision.Category).Append(' ').Append(revision.Severity).Append(": ")
                .Append(revision.Text ?? revision.Markers.FirstOrDefault()?.Message ?? revision.Action);
            // The location list is added only when non-empty, so a revision with no location gets
            // no empty parentheses.
            if (revision.Where.Count > 0)
            {
                text.Append(" (").Append(string.Join(", ", revision.Where)).Append(')');
            }
        }

        return text.ToString();
    }

    /// <summary>The answer composed from a review's outcome: its headline, its framing, each
    /// revision with where it was found and the elements it points at, and the reasons the
    /// verdict gives.</summary>
    public static string Of(string fileName, Vellafen.Drawings.Qa.Review.ReviewAnswer answer, ReferencePrecedent precedent)
    {
        ArgumentNullException.ThrowIfNull(answer);
        var outcome = answer.Outcome;
        var text = new StringBuilder(Said(fileName, precedent)).Append(' ')
            .Append(Vellafen.Drawings.Qa.Review.ReviewVerdict.Headline(
                outcome.Verdict, outcome.Revisions.Count, outcome.Sheet));
        foreach (var paragraph in Vellafen.Drawings.Qa.Review.ReviewVerdict.Framing(outcome))
        {
            text.Append(' ').Append(paragraph);
        }

        foreach (var item in answer.Items)
        {
            text.Append("\n- ").Append(item.Revision.Category).Append(": ").Append(item.Revision.Text);
            if (item.Revision.Where.Count > 0)
            {
                text.Append(" (").Append(string.Join(", ", item.Revision.Where)).Append(')');
            }

            // Elements go in square brackets after any location in parentheses, keeping the two
            // lists apart within one line.
            if (item.Elements.Count > 0)
            {
                text.Append(" [").Append(string.Join(", ", item.Elements)).Append(']');
            }
        }

        // Reasons come after every item, one per line, so the verdict's reasons close the answer.
        foreach (var reason in Vellafen.Drawings.Qa.Review.ReviewVerdict.Reasons(outcome))
        {
            text.Append('\n').Append(reason);
        }

        return text.ToString();
    }

    /// <summary>
    /// Any verdict other than "ready" or "revise", including null, reads as not confirmed, with the
    /// sheet's detail added when present.
    /// </summary>
    private static string Verdict(Vellafen.Drawings.Contracts.DrawingRevisionSheet sheet)
        => sheet.Verdict switch
        {
            "ready" => "It is ready to release.",
            "revise" => $"{sheet.Revisions.Count} revision(s) before release:",
            _ => "It could not be confirmed ready to release" + (sheet.Detail is null ? "" : ": " + sheet.Detail) + ".",
        };
}
