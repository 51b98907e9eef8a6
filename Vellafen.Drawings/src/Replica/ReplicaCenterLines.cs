using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Restores every centre line of the reference's sheet. A centre line SolidWorks itself already drew
/// on the reference's axis is claimed; any other is drawn with <c>InsertCenterLine2</c> on the entities
/// the reference records for it, since SolidWorks draws one only for what is selected.
/// Where the reference's document may let SolidWorks draw centre lines of its own, those that no
/// reference centre line claims are reported for each view.
/// </summary>
internal static class ReplicaCenterLines
{
    private const string Phase = "centre lines";
    private const string ElementPrefix = "centre line";
    private const string UnclaimedPrefix = "SolidWorks' own centre lines in";
    private const string UnreadName = "one whose name could not be read";
    private const int OneBased = 1;

    /// <summary>One element per reference centre line still to draw, and per view that carries SolidWorks' own lines.</summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        var views = ReplicaContext.ViewsOn(reference, sheet).Select(view => view.Name).ToList();
        var owners = ReplicaContext.OwnersOn(reference, sheet);

        var wanted = reference.Annotations.CenterLines
            .Where(line => owners.Contains(line.OwnerView))
            .Select((line, ordinal) =>
            {
                // A nameless centre line falls back to its one-based place among the lines owned
                // on this sheet, e.g. the third kept line becomes "centre line 3".
                var element = $"{ElementPrefix} {line.Name ?? (ordinal + OneBased).ToString(CultureInfo.InvariantCulture)} in '{line.OwnerView}'";
                return ReplicaUnshown.Element(Phase, element, DdmShown.Why(line))
                       ?? new ReplicaElement(Phase, element, context => Replicate(context, line, element), 1);
            });

        var unclaimed = SolidWorksMayDrawItsOwn(reference)
            ? views.Select(Unclaimed)
            : Enumerable.Empty<ReplicaElement>();

        // Unclaimed reports follow every wanted element, so by the time they run each reference
        // centre line has had its chance to claim a SolidWorks line by name.
        return wanted.Concat(unclaimed);
    }

    /// <summary>
    /// Whether the reference's document may let SolidWorks draw centre lines of its own; only a setting
    /// read as switched off rules that out.
    /// </summary>
    private static bool SolidWorksMayDrawItsOwn(DrawingDocumentModel reference)
    {
        var setting = ReplicaStyle.ReferenceToggle(
            reference.Document, swUserPreferenceToggle_e.swDetailingAutoInsertCenterLines);
        // A setting that could not be read (null) is treated like on, so unclaimed lines are still
        // looked for; only an explicit false skips the per-view reports.
        return setting != false;
    }

    private static void Replicate(ReplicaContext context, CenterLineInfo reference, string element)
    {
        // A line owned by the sheet itself, not by a view, is compared case-insensitively with the
        // sheet id and reported as missed before any view is looked up.
        if (string.Equals(reference.OwnerView, context.Sheet.Id, StringComparison.OrdinalIgnoreCase))
        {
            context.Log.Missed(Phase, element,
                "not reproducible: it belongs to the sheet, outside every view, and InsertCenterLine2 " +
                "draws a centre line only between the selected operands of a view");
            return;
        }

        using var host = ReplicaAnnotations.InView(context, reference.OwnerView);
        var view = host.View;
        if (view is null)
        {
            context.Log.Missed(Phase, element, host.Refusal ?? "");
            return;
        }

        var wanted = DisplayLine.OfEnds(reference.LineM);
        var own = OwnLines(view);

        // Claiming needs the reference's ends; without them the line goes straight to drawing,
        // since nothing can be matched against an axis.
        if (wanted != null)
        {
            var claimable = Claimable(context, own, wanted);
            if (claimable is not null)
            {
                // Claiming by name keeps a second reference line from taking the same SolidWorks
                // line, and keeps the line out of the unclaimed report.
                Claim(context, claimable.Name);
                context.Log.Outcome(Phase, element,
                    "SolidWorks' own centre line on the reference's axis", Problems(claimable.At, wanted).ToList());
                return;
            }
        }

        var attachments = reference.Attachments;
        if (attachments is null)
        {
            context.Log.Missed(Phase, element, "the reference was read without its operands, so there is nothing to draw it on");
            return;
        }

        var gap = Unreproducible(attachments);
        if (gap is not null)
        {
            context.Log.Missed(Phase, element, gap);
            return;
        }

        Draw(context, view, attachments, wanted, own, element);
    }

    /// <summary>What stops these operands from being selected as the reference's were, or <see langword="null"/> when they can be.</summary>
    private static string? Unreproducible(IReadOnlyList<DdmAttachment> operands)
    {
        // Only a non-empty list with every operand resolved can be selected; an empty list is
        // reported separately from a partly resolved one.
        if (operands.Count > 0 && operands.All(operand => operand.Resolved))
        {
            return null;
        }

        if (operands.Count == 0)
        {
            return "not reproducible: the reference records no operand for it, and InsertCenterLine2 draws " +
                   "a centre line only on selected entities";
        }

        var unread = string.Join(", ", operands.Where(operand => !operand.Resolved)
            .Select(ReplicaEntities.SelectTypeOf));
        return $"not reproducible: the reference names {operands.Count(operand => operand.Resolved)} of its " +
               $"{operands.Count} operands (SolidWorks answered select type {unread} for the rest), and " +
               $"InsertCenterLine2 draws a centre line only on selected entities";
    }

    private static void Draw(
        ReplicaContext context, IView view, IReadOnlyList<DdmAttachment> operands, DisplayLine? wanted, Own own, string element)
    {
        var selection = ReplicaEntities.SelectIdentified(context, view, operands, null);
        // Fewer entities than operands means something was not found; drawing anyway could put the
        // line on a different axis, so it is missed instead.
        if (selection.Entities.Count < operands.Count)
        {
            context.Log.Missed(Phase, element,
                "its operands could not all be found, and a stand-in would draw it on another axis: " +
                string.Join("; ", selection.Gaps));
            return;
        }

        // InsertCenterLine2 acts on the current selection made just above, so nothing may change
        // the selection in between.
        var drawn = context.Drawing.InsertCenterLine2();
        if (drawn is null)
        {
            context.Log.Missed(Phase, element, $"InsertCenterLine2 returned no centre line on {selection.How}");
            return;
        }

        var line = Read(drawn);
        var astray = Astray(context, view, line, wanted, selection.How);
        if (astray is not null)
        {
            context.Log.Missed(Phase, element, astray);
            return;
        }

        // A line that lies on the axis is claimed even when its ends differ; differing ends are
        // reported as problems, not as a miss.
        Claim(context, line.Name);
        var problems = Problems(line.At, wanted).ToList();
        // If some of SolidWorks' own lines could not be read, one of them may already sit on this
        // axis, leaving a duplicate after drawing.
        if (own.Unread is { } unread)
        {
            problems.Add($"SolidWorks' own centre lines in the view were not all read ({unread}), so one may already stand on its axis");
        }

        context.Log.Outcome(Phase, element, $"on {selection.How}", problems);
    }

    /// <summary>Whether a line SolidWorks drew where it was chosen lies on where the reference's is, or the line that was drawn in error and the reason.</summary>
    private static string? Astray(ReplicaContext context, IView view, Drawn drawn, DisplayLine? wanted, string how)
    {
        // A line with no reference axis or no readback is never judged astray; anything under
        // 0.0001 apart counts as on the axis.
        if (wanted is null || drawn.At is null || SheetLines.OffTheAxis(drawn.At, wanted) is not { } apart || apart <= 0.0001)
        {
            return null;
        }

        var off = $"InsertCenterLine2 drew it {ReplicaAnnotations.Millimetres(apart)} mm off the reference's axis on {how}";

        // A line that lands off the axis is removed; a removal failure returns a reason, and the
        // line is reported as left on the sheet.
        var removed = DrawingViewAnnotations.Remove(context.Doc, view, drawn.Annotation);
        return removed is null ? $"{off}, so it was removed" : $"{off}, and it could not be removed ({removed}), so it stays on the sheet";
    }

    /// <summary>A centre line SolidWorks drew in a view that no reference centre line claimed, for what to file about what stands there.</summary>
    private static ReplicaElement Unclaimed(string referenceView)
    {
        var element = $"{UnclaimedPrefix} '{referenceView}'";
        return new ReplicaElement(Phase, element, context => ReportUnclaimed(context, referenceView, element), OneBased);
    }

    private static void ReportUnclaimed(ReplicaContext context, string referenceView, string element)
    {
        var view = context.ViewFor(referenceView);
        // A view that has no counterpart on this sheet has nothing to report.
        if (view is null)
        {
            return;
        }

        var own = OwnLines(view);
        if (own.Unread is { } unread)
        {
            context.Log.Note("diagnostics", element,
                $"SolidWorks' own centre lines here were not all read ({unread}), so one that no reference centre line claims may go unreported");
        }

        // A line whose name could not be read can never have been claimed, so it is always counted
        // as unclaimed.
        var left = own.Lines.Where(drawn => drawn.Name is not { } name || !context.ClaimedAnnotations.Contains(name)).ToList();
        if (left.Count == 0)
        {
            return;
        }

        context.Log.Approximate(Phase, element,
            $"{left.Count} centre line(s) SolidWorks drew here are claimed by no centre line of the reference, so they stand as SolidWorks drew them: " +
            string.Join(", ", left.Select(drawn => drawn.Name ?? UnreadName)));
    }

    /// <summary>What this rebuild's sheet stands its own centre lines with, and the reason any could not all be read.</summary>
    private static Own OwnLines(IView view)
    {
        var walk = AnnotationFamilyWalk.Collect<ICenterLine>(
            () => view.GetCenterLines(),
            () => view.GetFirstCenterLine(),
            line => line.GetNext());

        var lines = walk.Items.Select(Read).ToList();
        return new Own(lines, walk.Incomplete.Count == 0 ? null : string.Join("; ", walk.Incomplete));
    }

    /// <summary>The centre line SolidWorks itself drew lying on where the reference's is, to claim rather than draw again.</summary>
    private static Drawn? Claimable(ReplicaContext context, Own own, DisplayLine wanted) =>
        (from drawn in own.Lines
         where drawn is { Name: { } name, At: { } at } && !context.ClaimedAnnotations.Contains(name) && SheetLines.Along(at, wanted)
         select new { Drawn = drawn, Apart = SheetLines.Apart(drawn.At!, wanted) })
        .OrderBy(candidate => candidate.Apart)
        .Select(candidate => candidate.Drawn)
        .FirstOrDefault();

    private static Drawn Read(ICenterLine line)
    {
        var annotation = ComRead.Attempt("ICenterLine.GetAnnotation", line.GetAnnotation).Value;
        // Without an annotation neither name nor geometry can be read, so the line is kept but can
        // never be claimed.
        return annotation is null
            ? new Drawn(null, null, null)
            : new Drawn(
                annotation,
                Supplied.Text(ComRead.Attempt("IAnnotation.GetName", annotation.GetName).Value),
                CenterLineGeometry.Drawn(annotation).Value);
    }

    private static void Claim(ReplicaContext context, string? name)
    {
        // A line with no readable name cannot be claimed, and it will show up in the unclaimed
        // report.
        if (name is not null)
        {
            context.ClaimedAnnotations.Add(name);
        }
    }

    /// <summary>What distinguishes a line from the reference's, when it is anything but the reference's own.</summary>
    private static IEnumerable<string> Problems(DisplayLine? drawn, DisplayLine? wanted)
    {
        if (wanted is null)
        {
            yield return "the reference's line was not read, so its ends are not compared";
        }
        else if (drawn is null)
        {
            yield return "its line could not be read back, so its ends are not compared with the reference's";
        }
        else
        {
            var (near, far) = SheetLines.EndsApart(drawn, wanted);
            // Ends more than 0.0001 apart at either end are reported, because SolidWorks picks the
            // ends itself and they may differ from the reference.
            if (near > 0.0001 || far > 0.0001)
            {
                yield return $"its ends fall {ReplicaAnnotations.Millimetres(near)} mm and {ReplicaAnnotations.Millimetres(far)} mm from the reference's, where SolidWorks ends it";
            }
        }
    }

    /// <summary>What is known of a centre line a view stands.</summary>
    private sealed record Drawn(IAnnotation? Annotation, string? Name, DisplayLine? At);

    /// <summary>What a sheet's views stand as their own centre lines, and what reading them missed.</summary>
    private sealed record Own(List<Drawn> Lines, string? Unread);
}

/// <param name="Sheet">The drawing sheet replicated on.</param>
/// <param name="Visible">How many supported annotations each visible view carries, so one that stands with none can be reported.</param>
/// <param name="Unnamed">How many carry none of the three names a view annotation is given, so their text cannot be matched.</param>
internal sealed record ConcealedViewAnnotations(DdmSheet Sheet, IReadOnlyDictionary<string, int> Visible, int Unnamed);
