using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// What a replica of a reference's view does not reproduce. A replica writes its own view content,
/// so a difference here is read back from what SolidWorks actually drew rather than from a premise
/// about it.
/// </summary>
internal static class ReplicaViewContent
{
    private const string AnAssembly =
        "reading back an assembly view can hold SolidWorks for minutes, so it is not checked";

    private const string Unrecorded =
        "the reference records nothing of what it draws, so what it draws is not shown to match";

    private const string AnnotationsUnread =
        "the reference's own centre marks, hatches and symbols of it could not be read, " +
        "so what it shows is not shown to match";

    private const string CarriedUnread =
        "what SolidWorks draws with it could not all be read back, so it is not shown to match " +
        "the reference";

    private const string NoExtent = "its polylines hold no point";

    private const string NotVerifiedPrefix = "content not verified";

    // The decoded polyline set is asked for without its raw values.
    private const bool WithoutRaw = false;

    // The drawing is redrawn once before what SolidWorks drew of a view is read back.
    private const int OneRedraw = 1;

    /// <summary>What a replica of this reference's view would be asked to say.</summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        foreach (var view in ReplicaContext.ViewsOn(reference, sheet))
        {
            // A view is yielded only when it is checkable and has comparable recorded polylines;
            // skipped views produce no element here, so their reasons must be reported through
            // NotCheckedBecause by the caller.
            if (NotCheckedBecause(reference, view) is not null || Recorded(view) is not { } wanted) continue;
            yield return ReplicaViews.For(view, (context, judged) => Judge(context, judged, wanted));
        }
    }

    /// <summary>Why what SolidWorks draws of this reference's view is not checked, or null when it is.</summary>
    public static string? NotCheckedBecause(DrawingDocumentModel reference, DdmView view)
    {
        // Reading an assembly view back can wait on SolidWorks for minutes, so the check runs on
        // parts and gives no verdict on the assembly rather than tying the drawing up.
        if (view.RefModelIsAssembly == true) return AnAssembly;

        // The assembly test runs first, so an assembly view is reported as such even when it also
        // has nothing recorded.
        if (Recorded(view) is null) return Unrecorded;

        // A reference carrying annotations the model cannot read leaves what SolidWorks draws
        // unconfirmed; the blocked families say which reads were incomplete, so what falls short is said.
        var unknown = reference.UnreadBecause(DdmReadSubjects.Families(view.Name));
        // The reason names the blocked families, for example "(hatches)", so the log says which
        // read fell short.
        return unknown is null ? null : $"{AnnotationsUnread} ({unknown})";
    }

    /// <summary>
    /// Records that a view's content was not confirmed against the reference, so the run reports
    /// what it could not check rather than treating the part as verified.
    /// </summary>
    public static void NotVerified(ReplicaContext context, string phase, string view, string why)
    {
        // The view is added to the unverified set before the note is logged, so the run's count
        // agrees with its log.
        context.Unverified.Add(view);
        context.Log.Note(phase, view, $"{NotVerifiedPrefix}: {why}");
    }

    /// The recorded polylines, when this model can compare them.
    private static DdmPolylineSet? Recorded(DdmView view)
    {
        // A recorded set that this model cannot compare is treated as unrecorded, so such views
        // are reported as not checked.
        if (view.Polylines is not { } recorded || !DdmViewContent.Comparable(recorded)) return null;
        return recorded;
    }

    /// <summary>
    /// What the reference drew here next to what this replica drew: the drawn and the carried
    /// content are each asked of the drawing, and each difference is kept. A measured difference is
    /// logged as approximate; one that could not be measured leaves the view unverified.
    /// </summary>
    private static void Judge(
        ReplicaContext context, DdmView reference, DdmPolylineSet wanted)
    {
        // A reference view with no counterpart in the replica gives no finding here.
        if (context.ViewFor(reference.Name) is not { } view) return;

        var phase = ReplicaViews.PhaseOf(reference);
        // Both findings are gathered before logging, so a failed geometry read does not stop the
        // annotation check; a null finding means that side matched and is dropped by OfType.
        var findings = new[] { Unlike(context, view, wanted), Carries(context, view, reference) }
            .OfType<Finding>();

        foreach (var finding in findings)
        {
            // A measured difference is logged as approximate and leaves the view counted as
            // checked; only an unmeasured one adds the view to the unverified set.
            if (finding.Read) context.Log.Approximate(phase, reference.Name, finding.Why);
            else NotVerified(context, phase, reference.Name, finding.Why);
        }
    }

    /// <summary>The geometry difference, or an unverified note when it was not measured.</summary>
    private static Finding? Unlike(ReplicaContext context, IView view, DdmPolylineSet wanted)
    {
        var drawn = Drawn(context, view);
        if (drawn.Value is not { } got) return Unverified(
            $"what it draws could not be read back, so it is not shown to match the reference ({drawn.Describe()})");

        return Differs(DdmViewContent.Difference(
            wanted, got, context.SheetWidthM, context.SheetHeightM));
    }

    /// <summary>
    /// The annotation difference between what the reference records for this view and what the
    /// drawing carries with it, or an unverified note when the drawing could not all be read.
    /// </summary>
    private static Finding? Carries(ReplicaContext context, IView view, DdmView reference)
    {
        var carried = ViewAnnotationReader.Carried(view, reference.Name);
        // Any incomplete annotation read makes the whole carried comparison unverified, because a
        // partial set would report missing annotations that were only unread.
        if (carried.IncompleteReads.Count > 0) return Unverified(
            $"{CarriedUnread} ({string.Join(", ", carried.IncompleteReads)})");

        return Differs(DdmViewContent.CarriedDifference(
            DdmViewAnnotations.Of(context.Reference.Annotations, reference.Name),
            DdmViewAnnotations.Of(carried)));
    }

    /// <summary>
    /// A null difference means the content matched, so no finding is kept.
    /// </summary>
    private static Finding? Differs(string? why) => why is null ? null : new Finding(why, true);

    private static Finding Unverified(string why) => new(why, false);

    /// <summary>What SolidWorks draws of this view at its place, confirmed.</summary>
    private static ComRead<DdmPolylineSet> Drawn(ReplicaContext context, IView view)
    {
        // What SolidWorks draws is read back after the drawing is redrawn once.
        var drawn = DdmReader.DrawnPolylines(view, OneRedraw,
            () => ComRead.Attempt("IModelDoc2.GraphicsRedraw2", () =>
            {
                // The redraw result is ignored; returning true only marks the attempt as
                // completed.
                context.Doc.GraphicsRedraw2();
                return true;
            }));

        // Each read that fails is carried over as the reason the polylines are unread.
        if (drawn.Value is not { } raw) return Unreadable(drawn);
        // Position and scale place the decoded polylines on the sheet; either read failing leaves
        // the geometry unmeasured rather than compared at a guessed place.
        var where = ComRead.Attempt("IView.Position", () => view.Position as double[]);
        if (!where.IsMeasured) return Unreadable(where);
        var scale = ComRead.Attempt("IView.ScaleDecimal", () => view.ScaleDecimal);
        if (!scale.IsMeasured) return Unreadable(scale);

        // Structural rejection only: a set with nothing comparable in it is not measured.
        var (set, whyEmpty) = DdmReader.PolylineSet(raw, where.Value, scale.Value, WithoutRaw);
        // A decoded set with nothing comparable is reported as unread rather than compared, since
        // an empty drawing would otherwise be measured against the reference as a real difference.
        if (!DdmViewContent.Comparable(set)) return ComRead<DdmPolylineSet>.Unread(
            "PolylineDecoder", whyEmpty ?? NoExtent);
        return ComRead<DdmPolylineSet>.Measured(set, drawn.Source);
    }

    /// <summary>An unreadable <paramref name="read"/>, carried over to the polyline result.</summary>
    private static ComRead<DdmPolylineSet> Unreadable<T>(ComRead<T> read)
        => ComRead<DdmPolylineSet>.Unread(read.Source, read.Diagnostic ?? read.Status.ToString());

    /// <summary>One difference: what it is, and whether it was measured or only judged unmeasurable.</summary>
    private sealed record Finding(string Why, bool Read);
}
