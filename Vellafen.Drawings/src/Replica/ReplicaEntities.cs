using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Context;
namespace Vellafen.Drawings.Replica;

/// <summary>
/// Puts a measuring tool's operands onto the duplicate.
///
/// A measurement is stored as a list of references on the source
/// document, and the answer is whatever the tool computes over their
/// current geometry. The duplicate has to measure the same thing, so
/// every resolved reference is drawn onto the duplicate first and the
/// tool is then handed those entities, in the order the source listed
/// them.
///
/// A pick that adds nothing new to the selection is not counted as an
/// operand.
/// </summary>
internal static class ReplicaEntities
{
    /// <summary>The selection mark unset.</summary>
    public const int NoMark = 0;

    /// <summary>Clears the whole selection.</summary>
    public const bool ClearAll = true;

    /// <summary>Everything that matched, not just the front of the queue.</summary>
    const int AllMarks = -1;

    /// <summary>
    /// Two geometric coordinates this close are taken as the same
    /// place, in metres.
    /// </summary>
    const double SameCoordinateM = 1e-6;

    /// <summary>
    /// How many of a curve's parameters an edge is compared by: its
    /// start and end, three coordinates each in metres, then the start
    /// and end parameters of its interval.
    /// </summary>
    const int ComparedCurveParams = 8;

    /// <summary>The first endpoint begins the vector.</summary>
    const int StartSlot = 0;

    /// <summary>The second endpoint follows the first.</summary>
    const int EndSlot = 3;

    /// <summary>Where the curve's start parameter sits.</summary>
    const int StartParameterSlot = 6;

    /// <summary>Where the curve's end parameter sits.</summary>
    const int EndParameterSlot = 7;

    /// <summary>One point is three coordinates.</summary>
    const int PointLength = 3;

    /// <summary>Two points are six coordinates end to end.</summary>
    const int BoxLength = 6;

    /// <summary>A curve is evaluated for its position only, with no derivatives.</summary>
    const int NoDerivatives = 0;

    /// <summary>The failure reported when no candidate is a vertex.</summary>
    const string NotAVertex = "the entity is not a vertex";

    /// <summary>
    /// There is no meaningful "unread" type, but the description is easier
    /// to understand with something in its place than with a missing
    /// value.
    /// </summary>
    const string UnreadSelectType = "unread";

    /// <summary>The type name SolidWorks gives an edge.</summary>
    const string EdgeSelectType = "EDGE";

    /// <summary>The type name SolidWorks gives a face.</summary>
    const string FaceSelectType = "FACE";

    /// <summary>
    /// The type name SolidWorks gives a silhouette. Selecting it by type
    /// is what keeps the part's own edge from being a second candidate.
    /// </summary>
    const string SilhouetteSelectType = "SILHOUETTE";

    /// <summary>The type name SolidWorks gives a vertex.</summary>
    const string VertexSelectType = "VERTEX";

    /// <summary>The type name a sketch in the drawing's own tree draws an edge as.</summary>
    const string SketchSegmentSelectType = "SKETCHSEGMENT";

    /// <summary>The type name a sketch in the model documents draws an edge as.</summary>
    const string ModelSketchSegmentSelectType = "EXTSKETCHSEGMENT";

    /// <summary>The type name a sketch in the drawing's own tree draws a point as.</summary>
    const string SketchPointSelectType = "SKETCHPOINT";

    /// <summary>The type name a sketch in the model documents draws a point as.</summary>
    const string ModelSketchPointSelectType = "EXTSKETCHPOINT";

    /// <summary>A sweep's picks keep only the reference's own geometry.</summary>
    const bool OwnGeometryOnly = true;

    private static readonly string[] LineCurves = ["line", "swSketchLINE"];

    private static readonly double[] AlongTheLine = [0.5, 0.25, 0.75];

    /// <summary>How many probes the ring around a place holds.</summary>
    const int PickRingSteps = 8;

    /// <summary>How far from its place, in metres of sheet, the ring probes.</summary>
    const double PickRingRadiusM = 0.0003;

    /// <summary><c>IModelDocExtension.SelectByID2</c>'s option for a plain selection.</summary>
    const int NoSelectOption = 0;

    /// <summary>No point on the sheet: the selection is by name alone.</summary>
    const double ByNameOnly = 0.0;

    /// <summary>The pick replaces what is selected rather than adding to it.</summary>
    const bool ReplaceSelection = false;

    /// <summary>SolidWorks numbers selections from one.</summary>
    const int OneBased = 1;

    /// <summary>Every operand was selected again.</summary>
    const int Reselected = -1;

    /// <summary>
    /// How far across the sheet, in metres, either side of a place a
    /// pick may be zoomed in to.
    /// </summary>
    const double PickZoomHalfM = 0.002;

    /// <summary>Millimetres in a metre, for the message about a zoomed pick.</summary>
    const double MillimetresPerMetre = 1000.0;

    /// <summary>
    /// Where to probe on the sheet for a reference: its own point, or
    /// along a line it records, nearest to <paramref name="toward"/>
    /// first and then its middle and quarters.
    /// </summary>
    public static IEnumerable<double[]> GeometryProbes(
        ReplicaContext context,
        IView view,
        DdmAttachment attachment,
        double[]? toward)
    {
        // The owner's transform is taken from the first owner only; with several candidate owners
        // the probes follow that first one.
        var space = new SheetSpace(ViewRegions.ModelToSheet(view).Value, null);
        var part = Owners(context, view, attachment).FirstOrDefault();
        var toAssembly = TransformOf(part);

        var points = OnGeometry(attachment, point => space.Project(toAssembly, point), toward);
        return points.Select(at => new[] { at.X, at.Y }).ToList();
    }

    /// <summary>
    /// Where the reference's own geometry lies on the sheet.
    /// </summary>
    static IEnumerable<SheetPoint> OnGeometry(
        DdmAttachment attachment,
        Func<double[], SheetPoint?> project,
        double[]? toward)
    {
        var point = attachment.PointM;
        // A recorded point wins over a curve, and nothing else is tried for it even when it cannot
        // be projected.
        if (point is { Length: >= PointLength })
        {
            var at = project(point);
            if (at != null)
                yield return at.Value;
            yield break;
        }

        var curve = attachment.CurveParams;
        if (curve is not { Length: >= BoxLength })
            yield break;

        var from = curve[..PointLength];
        var to = curve[PointLength..BoxLength];
        if (!SameNumbers(from, to, PointLength))
        {
            // Probes along a line are only generated for curves named as lines; for any other
            // curve with two distinct ends nothing is yielded, since the midpoint of its ends need
            // not lie on it.
            if (LineCurves.Contains(attachment.Curve ?? "", StringComparer.OrdinalIgnoreCase)
                && project(from) is { } start
                && project(to) is { } end)
            {
                // The point of the line nearest to the target comes first, then the middle and the
                // quarter points in that order.
                if (toward != null)
                    yield return ClosestOnSegment(start, end, toward);

                foreach (var share in AlongTheLine)
                    yield return new SheetPoint(
                        start.X + (share * (end.X - start.X)),
                        start.Y + (share * (end.Y - start.Y)));
            }

            yield break;
        }

        // A curve whose two ends coincide, such as a closed loop, is probed at that one point.
        if (project(from) is { } on)
            yield return on;
    }

    /// <summary>
    /// Finds the geometry a reference points at, or a visible edge
    /// standing in for it.
    /// </summary>
    /// <remarks>
    /// Found from the reference's own declarations, and matched against
    /// what is visible in the view rather than selected from it, so
    /// nothing is disturbed before the real selection happens.
    /// </remarks>
    public static ReplicaEntity? Resolve(
        ReplicaContext context,
        IView view,
        DdmAttachment attachment,
        double[]? nearSheetM)
    {
        return Identify(context, view, attachment, nearSheetM) ?? StandIn(context, view, attachment, nearSheetM);
    }

    /// <summary>
    /// Found from what the reference records about the geometry it
    /// points at, and only there.
    /// </summary>
    /// <remarks>
    /// Not falling back on what looks close is deliberate: declining
    /// keeps the duplicate faithful about what it could not identify.
    /// </remarks>
    public static ReplicaEntity? Identify(
        ReplicaContext context,
        IView view,
        DdmAttachment attachment,
        double[]? nearSheetM)
    {
        var space = new SheetSpace(ViewRegions.ModelToSheet(view).Value, nearSheetM);

        // Silhouettes are matched by span across every drawn component, while other kinds are
        // matched within their owners.
        var candidates = IsSilhouette(attachment)
            ? SilhouettesAlong(view, attachment, space)
            : Owners(context, view, attachment)
                .SelectMany(owner => Identified(view, owner, attachment))
                .ToList();

        return candidates.Count == 0 ? null : Pick(candidates, space, FoundBy(attachment), IdentifiedBy(attachment));
    }

    /// <summary>
    /// How an identified candidate was found, which decides whether it is
    /// kept over other geometry the view already has at the reference's
    /// point. A face is matched through its owner rather than its place.
    /// </summary>
    static Found FoundBy(DdmAttachment attachment) =>
        KindOf(attachment) == "face" ? Found.ByItsOwner : Found.ByItsGeometry;

    /// <summary>Whether the reference names a silhouette.</summary>
    static bool IsSilhouette(DdmAttachment attachment) =>
        KindOf(attachment) == "silhouette";

    /// <summary>The kind a declaration names, trimmed and lower cased alike.</summary>
    static string KindOf(DdmAttachment attachment) =>
        (attachment.Kind ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The silhouettes the reference's part's view has whose own span is
    /// the one the declaration records.
    /// </summary>
    static List<Candidate> SilhouettesAlong(IView view, DdmAttachment attachment, SheetSpace space)
    {
        var span = attachment.CurveParams;
        if (span is not { Length: >= BoxLength })
            return [];

        return Silhouettes(view)
            .Where(candidate => SameSilhouette(attachment, span, candidate, space))
            .ToList();
    }

    /// <summary>The silhouettes a view draws, read per drawn component when the view gives none at once.</summary>
    static IEnumerable<Candidate> Silhouettes(IView view)
    {
        var entities = EntityResolver.Visible(view, null, swViewEntityType_e.swViewEntityType_SilhouetteEdge).Entities;
        // Silhouettes are read from each drawn component only when the view returns none for
        // itself.
        var silhouettes = entities.Count > 0
            ? entities
            : EntityResolver.VisibleComponentsOnceDrawn(view)
                .ValueOr([])
                .SelectMany(component => EntityResolver.Visible(
                    view,
                    component,
                    swViewEntityType_e.swViewEntityType_SilhouetteEdge).Entities);

        return silhouettes
            .OfType<ISilhouetteEdge>()
            .Select(silhouette =>
            {
                var component = SilhouetteGeometry.Component(silhouette);
                return new Candidate(silhouette, component, TransformOf(component));
            });
    }

    /// <summary>
    /// Whether a silhouette answers the declaration's part and line, and
    /// lies where the declaration's own span does.
    /// </summary>
    /// <remarks>
    /// The declaration's curve kind is matched where it names one.
    /// </remarks>
    static bool SameSilhouette(
        DdmAttachment attachment,
        double[] span,
        Candidate candidate,
        SheetSpace space)
    {
        if (candidate.Entity is not ISilhouetteEdge silhouette
            || !Answers(candidate.Component, attachment.Component)
            || (attachment.Curve != null
                && !Same(AttachedEntityReader.CurveKind(SilhouetteGeometry.Curve(silhouette)), attachment.Curve)))
            return false;

        var liveSpan = SilhouetteGeometry.Span(silhouette);
        // A silhouette's live span and the recorded span are both projected with the candidate's
        // transform.
        return liveSpan != null && SameSheetSpan(space, candidate.ToAssembly, liveSpan, candidate.ToAssembly, span);
    }

    /// <summary>
    /// Whether a component answers a declared part name. No name was
    /// declared means any component answers.
    /// </summary>
    /// <remarks>
    /// Through <see cref="EntityResolver.FindComponents"/> rather than a
    /// string comparison, which already accepts the bare name and is the
    /// one every other component lookup agrees with.
    /// </remarks>
    static bool Answers(IComponent2? component, string? wanted)
    {
        // A name that is missing or blank matches any component, including one that is null.
        var name = Supplied.Text(wanted);
        return name == null || component != null && EntityResolver.FindComponents([component], name).Count > 0;
    }

    /// <summary>Whether two sheet segments are the same one, read either way round.</summary>
    static bool SameSheetSpan(
        SheetSpace space,
        double[]? drawnToAssembly,
        double[] drawn,
        double[]? spanToAssembly,
        double[] span)
    {
        var live = SheetEnds(space, drawnToAssembly, drawn);
        var recorded = SheetEnds(space, spanToAssembly, span);
        // A span matches when its ends agree either way round, so a segment recorded from A to B
        // matches one drawn from B to A.
        return live != null
            && recorded != null
            && (SamePoint(live[0], recorded[0]) && SamePoint(live[1], recorded[1])
                || SamePoint(live[0], recorded[1]) && SamePoint(live[1], recorded[0]));
    }

    /// <summary>A span's two ends, projected onto the sheet.</summary>
    static SheetPoint[]? SheetEnds(SheetSpace space, double[]? toAssembly, double[] span)
    {
        var from = space.Project(toAssembly, span[..PointLength]);
        var to = space.Project(toAssembly, span[PointLength..BoxLength]);
        return from == null || to == null ? null : [from.Value, to.Value];
    }

    /// <summary>Whether two sheet points are the same place.</summary>
    static bool SamePoint(SheetPoint point, SheetPoint other) =>
        Math.Abs(point.X - other.X) <= SameCoordinateM && Math.Abs(point.Y - other.Y) <= SameCoordinateM;

    /// <summary>
    /// The transform from a component's own coordinates into the
    /// assembly, which is what the source's spans are in.
    /// </summary>
    static double[]? TransformOf(IComponent2? component) =>
        component == null ? null : ComponentTransform.TryGetTransformArray(component);

    /// <summary>
    /// A visible edge of the reference's owner, standing in for geometry
    /// that could not be identified.
    /// </summary>
    public static ReplicaEntity? StandIn(
        ReplicaContext context,
        IView view,
        DdmAttachment attachment,
        double[]? nearSheetM)
    {
        var candidates = Owners(context, view, attachment)
            .SelectMany(owner => Visible(view, owner, swViewEntityType_e.swViewEntityType_Edge))
            .ToList();

        return candidates.Count == 0
            ? null
            : Pick(candidates, new SheetSpace(ViewRegions.ModelToSheet(view).Value, nearSheetM),
                Found.StandingIn, "a visible edge standing in for a " + attachment.Kind);
    }

    /// <summary>Selects a reference by the name the source recorded.</summary>
    public static ComRead<bool> SelectByName(ReplicaContext context, string name, string type) =>
        ComRead.Attempt(
            $"{nameof(IModelDocExtension)}.{nameof(IModelDocExtension.SelectByID2)}",
            () => context.Doc.Extension.SelectByID2(
                name,
                type,
                ByNameOnly,
                ByNameOnly,
                ByNameOnly,
                ReplaceSelection,
                NoMark,
                null,
                NoSelectOption));

    /// <summary>Draws a reference onto the duplicate.</summary>
    /// <remarks>
    /// Selects the entity through the drawing view, and without the view
    /// when that fails. Returns whether it was drawn.
    /// </remarks>
    public static bool Select(ReplicaContext context, IView view, ReplicaEntity entity, bool append = false, int mark = 0)
    {
        var manager = context.Doc.SelectionManager as ISelectionMgr;
        // When not appending, the previous count is zero, so any nonzero count afterwards counts
        // as a new pick.
        var before = append ? Count(manager) : 0;

        // The view-bound selection is tried first because it ties the pick to this drawing view;
        // only when that is refused is the same entity selected with no view set.
        return (SelectObject(entity.Entity, append, Data(manager, view, mark))
            || SelectObject(entity.Entity, append, Data(manager, null, mark)))

            // The tool counts what is selected rather than what was
            // chosen, so a pick that found nothing new is not recorded
            // as the measurement's next operand.
            && (manager == null || Count(manager) > before);
    }

    /// <summary>
    /// Draws every reference a dimension records, or as many as it can,
    /// for a tool that measures the lot of them.
    /// </summary>
    /// <remarks>
    /// The same queries and the same probing, through <see cref="Select"/>,
    /// which is what keeps a repeated pick from counting as another operand,
    /// in the order the references were recorded.
    /// </remarks>
    public static ReplicaSelection SelectAll(
        ReplicaContext context,
        IView view,
        IReadOnlyList<DdmAttachment> attachments,
        double[]? nearSheetM,
        int limit) =>
        Gather(context, view, attachments, nearSheetM, limit, StandInsAllowed);

    /// <summary>
    /// Draws the references that resolve and says what could not be, for a
    /// duplicate that is never measured.
    /// </summary>
    /// <remarks>
    /// A drawing balloon, say. With nothing measuring them the references
    /// are only what the description should report, so a weaker one is
    /// omitted and named rather than drawn: see
    /// <see cref="GeometryOnly"/>.
    /// </remarks>
    public static ReplicaSelection SelectIdentified(
        ReplicaContext context,
        IView view,
        IReadOnlyList<DdmAttachment> attachments,
        double[]? nearSheetM = null) =>
        Gather(context, view, attachments, nearSheetM, attachments.Count, GeometryOnly);

    static ReplicaSelection Gather(
        ReplicaContext context,
        IView view,
        IReadOnlyList<DdmAttachment> attachments,
        double[]? nearSheetM,
        int limit,
        Resolution resolution)
    {
        context.Doc.ClearSelection2(ClearAll);

        var selected = new List<ReplicaEntity>();
        var notes = new List<string>();

        foreach (var attachment in attachments.Take(limit))
        {
            if (UnnamedLeader(attachment) is { } reason)
            {
                notes.Add(reason);
                continue;
            }

            // Only the first reference is steered by the placement point; later references have no
            // sheet point of their own here, so they are resolved from their record alone and
            // never probed.
            var probe = selected.Count == 0 ? nearSheetM : null;
            var entity = resolution.Resolve(context, view, attachment, probe);
            // A probe pick already selects what it finds, so a reference chosen by probing is not
            // selected a second time below; selecting it again would count it as another operand
            // or fail.
            var picked = probe == null
                ? null
                : PickAt(context, view, attachment, entity, [probe], resolution.StandsIn);
            var chosen = picked ?? entity;

            if (chosen == null)
            {
                notes.Add($"the {Describe(attachment)} {resolution.Unfound}");
                continue;
            }

            // A reference is appended only when something is already selected, so the first
            // operand replaces any stray selection while the rest add to it.
            if (picked == null && !Select(context, view, chosen, selected.Count > 0, NoMark))
            {
                notes.Add($"{chosen.How} could not be selected");
                continue;
            }

            selected.Add(chosen);

            if (Approximated(attachment, chosen) is { } reduced)
                notes.Add(reduced);
        }

        // References past the limit are never looked at, but the note still counts them, so a
        // limit of two over five references reports three not replicated.
        if (attachments.Count > limit)
            notes.Add($"{attachments.Count - limit} more leader(s) of the reference are not replicated");

        return new ReplicaSelection(selected, notes);
    }

    /// <summary>
    /// Positions over one place on the sheet: the place itself, then a ring
    /// of probes a fraction of a millimetre around it.
    /// </summary>
    static IEnumerable<double[]> Around(double[] at)
    {
        yield return at;
        for (var step = 0; step < PickRingSteps; step++)
        {
            // Eight steps around a full turn put the probes 45 degrees apart, 0.3 mm of sheet from
            // the centre, so the first is at (x + 0.0003, y).
            var angle = step * 2 * Math.PI / PickRingSteps;
            yield return
            [
                at[0] + (PickRingRadiusM * Math.Cos(angle)),
                at[1] + (PickRingRadiusM * Math.Sin(angle)),
            ];
        }
    }

    /// <summary>
    /// Picks what lies where a reference was dropped when identifying it did
    /// not answer, against <paramref name="expected"/> when there is one, and
    /// otherwise keeping whatever is found first.
    /// </summary>
    public static ReplicaEntity? PickAt(
        ReplicaContext context,
        IView view,
        DdmAttachment attachment,
        ReplicaEntity? expected,
        IEnumerable<double[]> probes,
        bool standsIn = true,
        bool undrawnSketch = false) =>
        Pick(context, view, attachment, expected, probes, false, standsIn, undrawnSketch).Entity;

    /// <summary>
    /// Picks the reference's geometry at the probes, adding it to what is
    /// already selected.
    /// </summary>
    public static ReplicaPick PickBeside(
        ReplicaContext context,
        IView view,
        DdmAttachment attachment,
        IEnumerable<double[]> probes,
        bool standsIn = true,
        bool undrawnSketch = false) =>
        Pick(context, view, attachment, expected: null, probes, true, standsIn, undrawnSketch);

    /// <summary>Picks the reference's geometry at the first of the probes that holds any.</summary>
    /// <remarks>
    /// The pick type names the geometry the reference records
    /// (<see cref="SelectTypes"/>), because a pick of unstated type lands
    /// on whichever entity at a place is met first.
    /// </remarks>
    static ReplicaPick Pick(
        ReplicaContext context,
        IView view,
        DdmAttachment attachment,
        ReplicaEntity? expected,
        IEnumerable<double[]> probes,
        bool append,
        bool standsIn,
        bool undrawnSketch)
    {
        var centres = probes.ToList();
        var probing = new Probing(context, view, attachment, expected, append,
            append ? Chosen(context) : [], standsIn);
        foreach (var type in SelectTypes(attachment, undrawnSketch))
        {
            // Each select type is swept at the window's own zoom first; zooming in is only tried
            // when some pick met other geometry, because zooming is slower and can drop the
            // selection.
            var swept = Swept(probing, centres, type, zoom: null);
            if (swept.Outcome is { } found)
                return found;

            // Other geometry refused at the window's own zoom: the same
            // places are swept again zoomed in.
            if (swept.Refused
                && ZoomedIn(probing, centres, type) is { } retried)
                return retried;
        }

        return ReplicaPick.Unfound;
    }

    /// <summary>
    /// Sweeps a reference's places again under a zoom, and puts the
    /// selection back when the zoom dropped it.
    /// </summary>
    static ReplicaPick? ZoomedIn(Probing probing, IReadOnlyList<double[]> centres, string type)
    {
        ReplicaPick? at;
        // The zoom is disposed before the selection is checked, so the view is put back whether or
        // not the sweep found anything.
        using (var zoom = new SheetPickZoom(probing.Context.Doc,
            fault => probing.Context.Log.Note("diagnostics", Describe(probing.Attachment), fault)))
        {
            at = Zoomed(probing, centres, type, zoom);
        }

        // A sweep with no entity, including one that lost an operand, is passed on unchanged; only
        // a found pick needs the restoring check.
        if (at?.Entity is not { } picked)
            return at;

        NoteFoundZoomedIn(probing, type);
        return StillSelected(probing, picked, at);
    }

    /// <summary>
    /// Sweeps the places under the zoom, and when only other geometry was
    /// met, accepts that at the first place it showed if the reference may
    /// stand in.
    /// </summary>
    static ReplicaPick? Zoomed(Probing probing, IReadOnlyList<double[]> centres, string type, SheetPickZoom zoom)
    {
        var swept = Swept(probing, centres, type, zoom);
        if (swept.Outcome is { } found)
            return found;

        if (probing.StandsIn
            && swept.Other is { } other
            && !KeptOverOtherGeometry(probing.Expected)
            && zoom.On(SheetPointOf(other.Centre), PickZoomHalfM) != null)
        {
            var piece = SelectAt(probing, other.Point, type, ownGeometryOnly: false);
            if (piece.Ended)
                return piece.Outcome;
        }

        return null;
    }

    /// <summary>Sweeps the probe ring, optionally behind a zoom on each place.</summary>
    static Sweep Swept(Probing probing, IReadOnlyList<double[]> centres, string type, SheetPickZoom? zoom)
    {
        var refused = false;
        OtherGeometryAt? other = null;

        // Under a zoom, each centre gets its own zoom window, and a centre the zoom cannot be put
        // on is skipped instead of being probed at the wrong scale.
        foreach (var centre in centres)
        {
            // A place the zoom cannot be put on is skipped.
            if (zoom != null && zoom.On(SheetPointOf(centre), PickZoomHalfM) == null)
                continue;

            foreach (var at in Around(centre))
            {
                var piece = SelectAt(probing, at, type, OwnGeometryOnly);
                // A pick that found the geometry, or lost an operand, ends the whole sweep at
                // once.
                if (piece.Ended)
                    return new Sweep(piece.Outcome, refused, other);

                refused |= piece.Refused;

                if (zoom != null && piece.OtherGeometry)
                    other ??= new OtherGeometryAt(centre, at);
            }
        }

        return new Sweep(null, refused, other);
    }

    /// <summary>A pick's place as the zoom and the selector both take it.</summary>
    static SheetPoint SheetPointOf(double[] at) => new(at[0], at[1]);

    /// <summary>The note for a pick only the zoomed view found.</summary>
    static void NoteFoundZoomedIn(Probing probing, string type) =>
        probing.Context.Log.Note(
            "diagnostics",
            Describe(probing.Attachment),
            $"{type} found only zoomed in to {2 * PickZoomHalfM * MillimetresPerMetre:0.#} mm of sheet around the reference's point; "
                + "at the window's own zoom the pick reached other geometry");

    /// <summary>
    /// Gives a pick's outcome back the selection it had before the zoom
    /// moved it, or reports the operand that could not be put back.
    /// </summary>
    static ReplicaPick StillSelected(Probing probing, ReplicaEntity entity, ReplicaPick outcome)
    {
        // After the zoom there should be every earlier operand plus the new pick; when at least
        // that many are selected nothing was dropped.
        if (probing.Context.Doc.SelectionManager is not ISelectionMgr manager
            || Count(manager) >= probing.Chosen.Count + 1)
            return outcome;

        // All earlier operands and the new pick are selected again in their original order, so the
        // tool still sees the operands in sequence.
        var restored = Reselect(probing.Context, probing.View, [.. probing.Chosen, entity.Entity]);
        return restored == Reselected
            ? outcome
            : new ReplicaPick(null,
                $"putting the view back after a zoomed pick dropped the selection, and operand {restored + 1} could not be selected again, so nothing is measured on the operands left");
    }

    /// <summary>
    /// The entities already on the duplicate's selection, in the order they
    /// were added, so they can be put back after a zoom discards them.
    /// </summary>
    static IReadOnlyList<object> Chosen(ReplicaContext context)
    {
        if (context.Doc.SelectionManager is not ISelectionMgr manager)
            return [];

        // Selection indices run from one to the count inclusive; the objects are read with every
        // mark, so none are skipped by mark.
        return Enumerable.Range(OneBased, Count(manager))
            .Select(index => manager.GetSelectedObject6(index, AllMarks))
            .OfType<object>()
            .ToList();
    }

    /// <summary>
    /// Puts chosen entities back after the selection was cleared, and says
    /// which one could not be put back.
    /// </summary>
    static int Reselect(ReplicaContext context, IView view, IReadOnlyList<object> objects)
    {
        context.Doc.ClearSelection2(ClearAll);
        var manager = context.Doc.SelectionManager as ISelectionMgr;
        // Every operand after the first is appended; the first replaces, matching how the operands
        // were chosen.
        for (var operand = 0; operand < objects.Count; operand++)
        {
            if (!SelectObject(objects[operand], operand > 0, Data(manager, view, NoMark))
                && !SelectObject(objects[operand], operand > 0, Data(manager, null, NoMark)))
            {
                // A failed reselection leaves nothing selected, so the measurement is not made on
                // an incomplete and reordered set, and the index is returned as the zero-based
                // operand that failed.
                context.Doc.ClearSelection2(ClearAll);
                return operand;
            }
        }

        return Reselected;
    }

    /// <summary>
    /// Puts back the operands a pick took out of the selection, or says why
    /// the measurement could not be kept on the operands left when they
    /// could not be selected again.
    /// </summary>
    static string? RestoreChosen(Probing probing, string type, double[] at)
    {
        var restored = Reselect(probing.Context, probing.View, probing.Chosen);
        if (restored != Reselected)
            return $"a {type.ToLowerInvariant()} probe at ({at[0]:0.####}, {at[1]:0.####}) took operand {restored + 1} "
                + "already chosen out of the selection, and it could not be selected again, so nothing is measured on "
                + "the operands left";

        probing.Context.Log.Note("diagnostics", type, $"{type} at ({at[0]:0.####}, {at[1]:0.####}) landed on an operand "
            + "already chosen, which was selected again in its place");
        return null;
    }

    /// <summary>The pick type names a reference records geometry as, most specific first.</summary>
    static IEnumerable<string> SelectTypes(DdmAttachment attachment, bool undrawnSketch) =>
        KindOf(attachment) switch
        {
            // A sketch in the model documents is tried before one in the
            // drawing's own tree; an undrawn sketch is picked as an edge.
            "sketch_segment" => undrawnSketch
                ?
                [
                    EdgeSelectType
                ]
                :
                [
                    ModelSketchSegmentSelectType,
                    SketchSegmentSelectType,
                    EdgeSelectType,
                ],

            // Selected by type so the part's own edge at the same span is not
            // a candidate.
            "silhouette" =>
            [
                SilhouetteSelectType,
                EdgeSelectType,
            ],

            // A face's type is named before its edge's, so that a place lying
            // on both is settled in the face's favour.
            "face" =>
            [
                FaceSelectType,
                EdgeSelectType,
            ],

            // A vertex's type is named before its edge's, for the same reason.
            "vertex" =>
            [
                VertexSelectType,
                EdgeSelectType,
            ],

            // A sketch point in the model documents first, then one in the
            // drawing's own tree, then a vertex.
            "sketch_point" =>
            [
                ModelSketchPointSelectType,
                SketchPointSelectType,
                VertexSelectType,
            ],

            // A place with no declared kind is picked as an edge, then a face.
            _ =>
            [
                EdgeSelectType,
                FaceSelectType,
            ],
        };

    /// <summary>
    /// Picks at one place with one select type and keeps it when it is the
    /// reference's geometry, or says what else was met there.
    /// </summary>
    static SheetPick SelectAt(Probing probing, double[] at, string type, bool ownGeometryOnly)
    {
        var context = probing.Context;
        var view = probing.View;
        var attachment = probing.Attachment;
        var expected = probing.Expected;
        var manager = context.Doc.SelectionManager as ISelectionMgr;
        var before = Count(manager);

        var selected = ComRead.Attempt(
            $"{nameof(IModelDocExtension)}.{nameof(IModelDocExtension.SelectByID2)}",
            () => context.Doc.Extension.SelectByID2(
                "",
                type,
                at[0],
                at[1],
                0.0,
                probing.Append,
                NoMark,
                null,
                NoSelectOption))
            .ValueOr(false);
        SolidWorksThreadProgress.Report();
        var after = Count(manager);

        // An appended pick that left fewer objects selected than before has dropped operands
        // already chosen; those are selected again before anything else, and the pass ends if that
        // fails.
        if (selected && probing.Append && after < before)
            return new SheetPick(null, false, RestoreChosen(probing, type, at), Refused: true);

        // A refused pick, a missing manager or an unchanged count means nothing new landed here,
        // so the ring moves on without calling it refused.
        if (!selected || manager == null || after <= before)
            return new SheetPick(null, false);

        // The newest selection sits at the last index, because SolidWorks numbers selections from
        // one and appends at the end.
        var picked = manager.GetSelectedObject6(after, AllMarks);
        var component = ComponentOf(picked) ?? manager.GetSelectedObjectsComponent4(after, AllMarks) as IComponent2;
        var space = view == null ? null : new SheetSpace(ViewRegions.ModelToSheet(view).Value, null);
        bool? same = picked == null ? null : SameGeometry(attachment, picked, space, TransformOf(component), at);

        var wanted = attachment.Component;
        var onOwner = string.IsNullOrEmpty(wanted)
            || component?.Name2 != null && EntityResolver.FindComponents([component], wanted).Count > 0;
        // An expected entity is matched by identity; without one, a pick counts as matched only on
        // the declared part and with the recorded geometry.
        var matched = picked != null
            && (expected != null && SameEntity(context, space, picked, component, expected) || onOwner && same == true);
        var mismatched = same == false;

        // A pick that is not the recorded geometry is still accepted on the owner unless an exact
        // or geometry-identified expectation should win; only entities, sketch items and
        // silhouette picks can be operands.
        var accepted = picked != null
            && (matched || onOwner && !KeptOverOtherGeometry(expected))
            && (picked is IEntity or ISketchSegment or ISketchPoint || type == SilhouetteSelectType);

        if (accepted)
        {
            // A pick whose geometry could not be told apart is kept, since only a definite
            // mismatch counts against it.
            if (!mismatched)
            {
                var where = matched ? "" : $" on '{component?.Name2 ?? "the sheet"}'";
                return new SheetPick(
                    new ReplicaEntity(picked!, component, $"the {type.ToLowerInvariant()} at the reference's point{where}")
                    {
                        Exact = matched || expected == null,
                    },
                    false);
            }

            // Outside the own-geometry sweep, a mismatched pick is kept as an approximation and
            // flagged as other geometry.
            if (!ownGeometryOnly)
                return new SheetPick(
                    new ReplicaEntity(picked!, component, $"another {type.ToLowerInvariant()} than the reference's, found at its point"),
                    true);

            // In the own-geometry sweep a mismatched pick is removed again, so it never stays in
            // the selection as an operand, and the place is marked refused so the caller may retry
            // zoomed in.
            manager.DeSelect2(new[] { after }, AllMarks);
            return new SheetPick(null, true, Refused: true);
        }

        var what = picked is IEntity ? "an entity" : picked == null ? "nothing" : "a non-entity";
        var passedOver = onOwner && expected != null && KeptOverOtherGeometry(expected) ? $", not {expected.How}" : "";
        context.Log.Note(
            "diagnostics",
            attachment.Component ?? attachment.Kind,
            $"{type} at ({at[0]:0.####}, {at[1]:0.####}) picked {what} of '{component?.Name2 ?? "no component"}'" + passedOver);
        // Whatever was not accepted is removed from the selection, so a failed probe leaves the
        // operands as they were.
        manager.DeSelect2(new[] { after }, AllMarks);
        return new SheetPick(null, false, Refused: true);
    }

    /// <summary>The component a picked entity belongs to.</summary>
    static IComponent2? ComponentOf(object? picked) =>
        picked switch
        {
            ISilhouetteEdge silhouette => SilhouetteGeometry.Component(silhouette),
            IEntity entity => entity.GetComponent() as IComponent2,
            _ => null,
        };

    /// <summary>
    /// Whether a pick is the expected entity: silhouettes by their span on
    /// the sheet, everything else as SolidWorks compares them.
    /// </summary>
    static bool SameEntity(ReplicaContext context, SheetSpace? space, object picked, IComponent2? pickedComponent, ReplicaEntity expected)
    {
        if (picked is not ISilhouetteEdge silhouette || expected.Entity is not ISilhouetteEdge other)
            return context.Sw.IsSame(picked, expected.Entity) == (int)swObjectEquality_e.swObjectSame;

        return space != null
            && SilhouetteGeometry.Span(silhouette) is { } span
            && SilhouetteGeometry.Span(other) is { } otherSpan
            && SameSheetSpan(space, TransformOf(pickedComponent), span, TransformOf(expected.Component), otherSpan);
    }

    /// <summary>Whether an expected entity is kept over other geometry at its point.</summary>
    static bool KeptOverOtherGeometry(ReplicaEntity? expected) =>
        expected != null && (expected.Exact || expected.ByRecordedGeometry);

    /// <summary>
    /// Whether a pick is the geometry the reference records, or nothing
    /// when that cannot be told.
    /// </summary>
    static bool? SameGeometry(DdmAttachment attachment, object picked, SheetSpace? space, double[]? toAssembly, double[] pickedAt) =>
        KindOf(attachment) switch
        {
            "face" when picked is IFace2 face => SameFace(attachment, face, space, toAssembly, pickedAt),
            "silhouette" when picked is ISilhouetteEdge silhouette => SameSpan(attachment, silhouette, space, toAssembly),
            "sketch_segment" when picked is ISketchSegment segment =>
                SameCurveEnds(attachment.CurveParams, SketchGeometry.LineInModel(segment)),
            "sketch_point" when picked is ISketchPoint point =>
                SamePosition(attachment.PointM, SketchGeometry.PointInModel(point)),
            "edge" when picked is IEdge edge => SameCurveEnds(attachment.CurveParams, CurveParams(edge)),
            "vertex" when picked is IVertex => SamePosition(attachment.PointM, PointOf(picked)),
            _ => null,
        };

    /// <summary>Whether a picked face has the reference's owner and covers the picked place.</summary>
    static bool? SameFace(DdmAttachment attachment, IFace2 face, SheetSpace? space, double[]? toAssembly, double[] pickedAt)
    {
        // A face whose feature or body differs from the declared one is rejected before its place
        // is checked.
        if (NamesAnOwner(attachment)
            && !SameOwner(AttachedEntityReader.Classify(face, AttachmentOwner.DrawingView), attachment))
            return false;

        // Without a sheet space, coverage cannot be told and the result is left undecided.
        return space == null ? null : Covers(face, space, toAssembly, pickedAt);
    }

    /// <summary>Whether a picked silhouette lies along the reference's span on the sheet.</summary>
    static bool? SameSpan(DdmAttachment attachment, ISilhouetteEdge silhouette, SheetSpace? space, double[]? toAssembly)
    {
        if (space == null
            || attachment.CurveParams is not { Length: >= BoxLength } recorded
            || SilhouetteGeometry.Span(silhouette) is not { } drawn)
            return null;

        return SameSheetSpan(space, toAssembly, drawn, toAssembly, recorded);
    }

    /// <summary>Whether a drawn curve has the recorded one's ends.</summary>
    static bool? SameCurveEnds(double[]? recorded, double[]? drawn)
    {
        if (recorded is not { Length: >= BoxLength } || drawn is not { Length: >= BoxLength })
            return null;

        return SameEnds(drawn, recorded);
    }

    /// <summary>Whether a drawn point is the recorded one.</summary>
    static bool? SamePosition(double[]? recorded, double[]? drawn)
    {
        if (recorded is not { Length: >= PointLength } || drawn == null)
            return null;

        return SameNumbers(drawn, recorded, PointLength);
    }

    /// <summary>Whether two curves have the same ends, either way round.</summary>
    static bool SameEnds(double[] drawn, double[] line) =>
        SameNumbers(drawn[StartSlot..], line[StartSlot..], PointLength)
            && SameNumbers(drawn[EndSlot..], line[EndSlot..], PointLength)
        || SameNumbers(drawn[StartSlot..], line[EndSlot..], PointLength)
            && SameNumbers(drawn[EndSlot..], line[StartSlot..], PointLength);

    /// <summary>Why a reference names no entity, or nothing when it does.</summary>
    public static string? Unnamed(DdmAttachment attachment) =>
        attachment.Resolved
            ? null
            : $"the reference names no entity for it (SolidWorks answered select type {SelectTypeOf(attachment)})";

    /// <summary>Why a reference records no geometry, or nothing when it does.</summary>
    public static string? Unrecorded(DdmAttachment attachment) =>
        KindOf(attachment) == "unknown"
            ? $"the reference records no geometry for it (SolidWorks answered select type {SelectTypeOf(attachment)})"
            : null;

    /// <summary>The select type SolidWorks answered for a reference.</summary>
    public static string SelectTypeOf(DdmAttachment attachment) =>
        attachment.SelectType ?? UnreadSelectType;

    /// <summary>Why a leader of the reference is skipped, or nothing when it names an entity.</summary>
    public static string? UnnamedLeader(DdmAttachment attachment) =>
        Unnamed(attachment) is { } reason ? "a leader of the reference: " + reason : null;

    /// <summary>The note for a reference drawn by something other than its exact geometry.</summary>
    public static string? Approximated(DdmAttachment attachment, ReplicaEntity chosen) =>
        chosen.Exact ? null : $"the {Describe(attachment)} was approximated by {chosen.How}";

    /// <summary>A reference as the notes name it.</summary>
    public static string Describe(DdmAttachment attachment) =>
        $"{attachment.Kind} of '{attachment.Component ?? "an unread component"}'";

    /// <summary>
    /// The components the reference may belong to: those drawn in the view,
    /// narrowed to its declared part, or that part looked up in the model
    /// when the view does not draw it.
    /// </summary>
    static IReadOnlyList<IComponent2> Owners(ReplicaContext context, IView view, DdmAttachment attachment)
    {
        var drawn = EntityResolver.VisibleComponentsOnceDrawn(view).ValueOr([]);
        var name = Supplied.Text(attachment.Component);
        if (name == null)
            return drawn;

        var found = EntityResolver.FindComponents(drawn, name);
        // Lookup in the model is only for an assembly; a part drawn alone, or a name it does not
        // know, gives back the empty match.
        if (found.Count > 0 || context.ModelDrawnIn(view) is not IAssemblyDoc assembly)
            return found;

        return assembly.GetComponentByName(name) is IComponent2 named ? [named] : found;
    }

    /// <summary>The entities of one kind a view draws for a component.</summary>
    static List<Candidate> Visible(IView view, IComponent2 owner, swViewEntityType_e kind)
    {
        var toAssembly = ComponentTransform.TryGetTransformArray(owner);
        return EntityResolver.Visible(view, owner, kind).Entities
            .Where(entity => entity != null)
            .Select(entity => new Candidate(entity, owner, toAssembly))
            .ToList();
    }

    /// <summary>The visible entities that match what the reference records.</summary>
    static IEnumerable<Candidate> Identified(IView view, IComponent2 owner, DdmAttachment attachment)
    {
        switch (KindOf(attachment))
        {
            // Edges are compared on all eight recorded numbers, ends and interval, and several
            // matches are narrowed by body and then by feature.
            case "edge" when attachment.CurveParams is { Length: >= ComparedCurveParams } curve:
                return Narrow(
                    Visible(view, owner, swViewEntityType_e.swViewEntityType_Edge)
                        .Where(candidate => SameNumbers(CurveParams(candidate.Entity), curve, ComparedCurveParams))
                        .ToList(),
                    attachment);

            case "face" when NamesAnOwner(attachment):
                return Visible(view, owner, swViewEntityType_e.swViewEntityType_Face)
                    .Where(candidate => SameOwner(
                        AttachedEntityReader.Classify(candidate.Entity, AttachmentOwner.DrawingView),
                        attachment));

            case "vertex" when attachment.PointM is { Length: >= PointLength } point:
                return EdgeEnds(view, owner, point);

            default:
                return [];
        }
    }

    /// <summary>The distinct vertices at a point that end the view's visible edges.</summary>
    static IEnumerable<Candidate> EdgeEnds(IView view, IComponent2 owner, double[] point)
    {
        var ends = new List<Candidate>();
        foreach (var end in Visible(view, owner, swViewEntityType_e.swViewEntityType_Edge)
            .SelectMany(edge => EndsAt(edge, point)))
        {
            // Touching edges share their end vertex, so vertices at the same place are kept once
            // and do not appear as several candidates.
            if (!ends.Any(kept => SameVertex(kept.Entity, end.Entity)))
                ends.Add(end);
        }

        return ends;
    }

    /// <summary>The ends of an edge that lie at a point.</summary>
    static IEnumerable<Candidate> EndsAt(Candidate candidate, double[] point)
    {
        if (candidate.Entity is not IEdge edge || CurveParams(edge) is not { Length: >= BoxLength } curve)
            yield break;

        if (SameNumbers(curve[StartSlot..], point, PointLength) && edge.GetStartVertex() is IVertex start)
            yield return candidate with { Entity = start };

        if (SameNumbers(curve[EndSlot..], point, PointLength) && edge.GetEndVertex() is IVertex end)
            yield return candidate with { Entity = end };
    }

    /// <summary>Whether two vertices are at the same place.</summary>
    static bool SameVertex(object vertex, object other) =>
        PointOf(vertex) is { } point && SameNumbers(PointOf(other), point, PointLength);

    /// <summary>
    /// Narrows several matches to those on the reference's body, then to
    /// those of its feature, where any are.
    /// </summary>
    static IEnumerable<Candidate> Narrow(List<Candidate> matches, DdmAttachment attachment)
    {
        if (matches.Count < 2)
            return matches;

        var classified = matches
            .Select(candidate => (Candidate: candidate, Live: AttachedEntityReader.Classify(candidate.Entity, AttachmentOwner.DrawingView)))
            .ToList();
        // Narrowing by body or feature only removes candidates when something survives; when
        // nothing does, the broader set is kept.
        var onBody = classified.Where(pair => Same(pair.Live.Body, attachment.Body)).ToList();
        var bodies = onBody.Count > 0 ? onBody : classified;
        var ofFeature = bodies.Where(pair => Same(pair.Live.Feature, attachment.Feature)).ToList();
        return (ofFeature.Count > 0 ? ofFeature : bodies).Select(pair => pair.Candidate);
    }

    /// <summary>How an identified candidate is described.</summary>
    static string IdentifiedBy(DdmAttachment attachment) =>
        IsSilhouette(attachment)
            ? "the silhouette with the reference's span on the sheet"
            : KindOf(attachment) switch
            {
                "edge" => "the edge with the reference's curve",
                "face" => $"a face of '{attachment.Feature}' on body '{attachment.Body}'",
                _ => $"the {attachment.Kind} at the reference's point",
            };

    /// <summary>Whether the reference names the feature or body that owns it.</summary>
    static bool NamesAnOwner(DdmAttachment attachment) =>
        attachment.Feature != null || attachment.Body != null;

    /// <summary>
    /// The candidate to use: nearest to the ranking point when there are
    /// several and a point to rank by, otherwise the first listed.
    /// </summary>
    static ReplicaEntity? Pick(List<Candidate> candidates, SheetSpace space, Found found, string rule)
    {
        // Ranking only happens with more than one candidate and a usable placement point;
        // otherwise the listed order decides.
        var near = candidates.Count > 1 ? space.RankingPoint : null;
        // Candidates that are neither entities nor silhouettes are skipped, so the first
        // selectable one in rank order is taken.
        var chosen = (near != null ? Ranked(candidates, space, near) : candidates)
            .FirstOrDefault(candidate => candidate.Entity is IEntity or ISilhouetteEdge);
        if (chosen == null)
            return null;

        var among = candidates.Count <= 1
            ? ""
            : near != null
                ? $", nearest of {candidates.Count}"
                : $", first of {candidates.Count} listed";

        return new ReplicaEntity(chosen.Entity, chosen.Component, $"{rule} of '{NameOf(chosen.Component)}'{among}")
        {
            Exact = found != Found.StandingIn && candidates.Count == 1,
            ByRecordedGeometry = found == Found.ByItsGeometry,
        };
    }

    /// <summary>A component's name for the notes.</summary>
    static string NameOf(IComponent2? component) =>
        component == null ? "the part" : EntityResolver.ComponentName(component);

    /// <summary>Candidates ordered by how far they reach from a point, then by how much sheet they cover.</summary>
    static List<Candidate> Ranked(List<Candidate> candidates, SheetSpace space, double[] near)
    {
        // A candidate that cannot be placed on the sheet is ranked last, by the largest distance
        // and area.
        var unreachable = new Reach(double.MaxValue, double.MaxValue);
        return candidates
            .Select(candidate => (Candidate: candidate, Reach: ReachOf(candidate, space, near) ?? unreachable))
            .OrderBy(pair => pair.Reach.Distance)
            .ThenBy(pair => pair.Reach.Area)
            .Select(pair => pair.Candidate)
            .ToList();
    }

    /// <summary>How far a candidate lies from a point on the sheet, or nothing when it cannot be placed.</summary>
    static Reach? ReachOf(Candidate candidate, SheetSpace space, double[] near)
    {
        switch (candidate.Entity)
        {
            case IEdge edge:
                return Along(EdgeSamples(edge).Select(point => space.Project(candidate.ToAssembly, point)).ToList(), near);

            case IFace2 face:
                return FaceReach(face, space, candidate.ToAssembly, near);

            case IVertex vertex:
                return space.Project(candidate.ToAssembly, PointOf(vertex)) is { } at
                    ? new Reach(Distance(at, near), 0)
                    : null;

            case ISilhouetteEdge silhouette:
                return SilhouetteGeometry.Span(silhouette) is { } span
                    && SheetEnds(space, candidate.ToAssembly, span) is { } ends
                    ? Along(ends.Cast<SheetPoint?>().ToList(), near)
                    : null;

            default:
                return null;
        }
    }

    /// <summary>An edge's start, middle and end.</summary>
    static IEnumerable<double[]> EdgeSamples(IEdge edge)
    {
        var curve = CurveParams(edge);
        if (curve is not { Length: >= ComparedCurveParams })
            yield break;

        yield return curve[StartSlot..PointLength];

        // The middle sample is taken at the average of the interval's start and end parameters, so
        // an interval 0 to 2 is evaluated at 1; on a curved edge that point is off the chord
        // between the ends.
        var middle = (curve[StartParameterSlot] + curve[EndParameterSlot]) / 2;
        var at = ComRead.Attempt(
            "ICurve.Evaluate2",
            () => (edge.GetCurve() as ICurve)?.Evaluate2(middle, NoDerivatives) as double[]).Value;
        // When the curve cannot be evaluated, the edge is ranked by its ends alone.
        if (at is { Length: >= PointLength })
            yield return at;

        yield return curve[EndSlot..BoxLength];
    }

    /// <summary>How far a face's box on the sheet lies from a point.</summary>
    static Reach? FaceReach(IFace2 face, SheetSpace space, double[]? toAssembly, double[] at) =>
        Within(BoxCorners(face).Select(point => space.Project(toAssembly, point)).ToList(), at);

    /// <summary>Whether a face's box on the sheet covers a point.</summary>
    static bool? Covers(IFace2 face, SheetSpace space, double[]? toAssembly, double[] at) =>
        FaceReach(face, space, toAssembly, at) is { } reach ? reach.Distance <= SameCoordinateM : null;

    /// <summary>The eight corners of a face's box.</summary>
    static IEnumerable<double[]> BoxCorners(IFace2 face)
    {
        var box = ComRead.Attempt("IFace2.GetBox", () => face.GetBox() as double[]).Value;
        if (box is not { Length: >= BoxLength })
            yield break;

        // Two choices on each of three axes give the eight corners of the face's box, from its low
        // corner at slots 0 to 2 and its high corner at slots 3 to 5.
        foreach (var x in new[] { box[0], box[3] })
            foreach (var y in new[] { box[1], box[4] })
                foreach (var z in new[] { box[2], box[5] })
                    yield return [x, y, z];
    }

    /// <summary>How far a polyline of sheet points lies from a point.</summary>
    static Reach? Along(List<SheetPoint?> projected, double[] near)
    {
        var points = projected.OfType<SheetPoint>().ToList();
        if (points.Count == 0)
            return null;

        return new Reach(
            points.Count == 1
                ? Distance(points[0], near)
                : points.Zip(points.Skip(1), (from, to) => SegmentDistance(from, to, near)).Min(),
            0);
    }

    /// <summary>How far the box around sheet points lies from a point, and its area.</summary>
    static Reach? Within(List<SheetPoint?> projected, double[] near)
    {
        var points = projected.OfType<SheetPoint>().ToList();
        if (points.Count == 0)
            return null;

        var left = points.Min(p => p.X);
        var right = points.Max(p => p.X);
        var bottom = points.Min(p => p.Y);
        var top = points.Max(p => p.Y);
        // Each distance is zero inside the box and grows outside it, so a point at x 5 against a
        // box from 1 to 3 is 2 away across.
        var dx = Math.Max(Math.Max(left - near[0], 0), near[0] - right);
        var dy = Math.Max(Math.Max(bottom - near[1], 0), near[1] - top);
        return new Reach(Math.Sqrt((dx * dx) + (dy * dy)), (right - left) * (top - bottom));
    }

    /// <summary>The distance between a sheet point and a point.</summary>
    static double Distance(SheetPoint point, double[] near) =>
        Math.Sqrt(((point.X - near[0]) * (point.X - near[0])) + ((point.Y - near[1]) * (point.Y - near[1])));

    /// <summary>The distance between a segment and a point.</summary>
    static double SegmentDistance(SheetPoint from, SheetPoint to, double[] near) =>
        Distance(ClosestOnSegment(from, to, near), near);

    /// <summary>The point of a segment closest to a point.</summary>
    static SheetPoint ClosestOnSegment(SheetPoint from, SheetPoint to, double[] near)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = (dx * dx) + (dy * dy);
        // A segment of zero length reduces to its start point, avoiding a division by zero.
        var share = length <= 0
            ? 0
            : Math.Clamp((((near[0] - from.X) * dx) + ((near[1] - from.Y) * dy)) / length, 0, 1);
        return new SheetPoint(from.X + (share * dx), from.Y + (share * dy));
    }

    /// <summary>An edge's curve parameters, or nothing for anything else.</summary>
    static double[]? CurveParams(object? entity) =>
        entity is IEdge edge
            ? ComRead.Attempt("IEdge.GetCurveParams2", () => edge.GetCurveParams2() as double[]).Value
            : null;

    /// <summary>A vertex's point.</summary>
    static double[]? PointOf(object? entity) =>
        VisibleEntity.PointOf(entity as IEntity, NotAVertex).Value;

    /// <summary>Whether the first numbers of two vectors are the same, within tolerance.</summary>
    static bool SameNumbers(double[]? live, double[] reference, int count) =>
        live is { } read
        && read.Length >= count
        && reference.Length >= count
        && Enumerable.Range(0, count).All(i => Math.Abs(read[i] - reference[i]) <= SameCoordinateM);

    /// <summary>Whether a live entity has the feature and body the reference names.</summary>
    static bool SameOwner(DdmAttachment live, DdmAttachment reference) =>
        (reference.Feature == null || Same(live.Feature, reference.Feature))
        && (reference.Body == null || Same(live.Body, reference.Body));

    /// <summary>Whether two names are given and equal.</summary>
    static bool Same(string? left, string? right) =>
        left != null && right != null && string.Equals(left, right, StringComparison.Ordinal);

    /// <summary>Selects an entity, sketch segment, sketch point or silhouette.</summary>
    static bool SelectObject(object entity, bool append, SelectData? data) =>
        entity switch
        {
            IEntity picked => ComRead.Attempt("IEntity.Select4", () => picked.Select4(append, data)).ValueOr(false),
            ISketchSegment segment => ComRead.Attempt("ISketchSegment.Select4", () => segment.Select4(append, data)).ValueOr(false),
            ISketchPoint point => ComRead.Attempt("ISketchPoint.Select4", () => point.Select4(append, data)).ValueOr(false),
            ISilhouetteEdge silhouette => ComRead.Attempt("ISilhouetteEdge.Select2", () => silhouette.Select2(append, data)).ValueOr(false),
            _ => false,
        };

    /// <summary>The selection data for a mark, made in a view when one is given.</summary>
    static SelectData? Data(ISelectionMgr? manager, IView? view, int mark)
    {
        if (manager == null)
            return null;

        var data = ComRead.Attempt("ISelectionMgr.CreateSelectData", () => manager.CreateSelectData()).Value;
        if (data == null)
            return null;

        data.Mark = mark;
        // Only a drawing view of the concrete View type can be set on the selection data; any
        // other view leaves it unbound.
        if (view is View drawn)
            data.View = drawn;

        return data;
    }

    /// <summary>How many objects are selected.</summary>
    static int Count(ISelectionMgr? manager) =>
        manager == null
            ? 0
            : ComRead.Attempt("ISelectionMgr.GetSelectedObjectCount2", () => manager.GetSelectedObjectCount2(AllMarks)).ValueOr(0);

    /// <summary>
    /// What a reference allows when it is to be measured: geometry
    /// identified from its record, or a visible edge of its owner standing
    /// in for it.
    /// </summary>
    static readonly Resolution StandInsAllowed = new(
        Resolve: static (context, view, attachment, nearSheetM) =>
            Resolve(context, view, attachment, nearSheetM),
        Unfound: "is not visible in the view",
        StandsIn: true);

    /// <summary>
    /// What a reference allows when nothing is measured with the duplicate:
    /// only geometry identified from its record.
    /// </summary>
    static readonly Resolution GeometryOnly = new(
        Resolve: static (context, view, attachment, nearSheetM) =>
            Identify(context, view, attachment, nearSheetM),
        Unfound: "was not found in the view by the geometry the reference records",
        StandsIn: false);

    /// <summary>
    /// How a reference's own geometry was found.
    /// </summary>
    enum Found
    {
        /// <summary>A visible edge standing in for geometry that was not identified.</summary>
        StandingIn,

        /// <summary>Found through the feature or body that owns the face it names.</summary>
        ByItsOwner,

        /// <summary>Found through the geometry it records.</summary>
        ByItsGeometry,
    }

    /// <summary>One geometry a reference may be, with its component and transform.</summary>
    sealed record Candidate(object Entity, IComponent2? Component, double[]? ToAssembly);

    /// <summary>What a reference's declaration allows identifying it by.</summary>
    sealed record Resolution(
        Func<ReplicaContext, IView, DdmAttachment, double[]?, ReplicaEntity?> Resolve,
        string Unfound,
        bool StandsIn);

    /// <summary>
    /// What a pick probes for: the reference, the geometry it is expected
    /// to be, and what was chosen before it.
    /// </summary>
    sealed record Probing(
        ReplicaContext Context,
        IView View,
        DdmAttachment Attachment,
        ReplicaEntity? Expected,
        bool Append,
        IReadOnlyList<object> Chosen,
        bool StandsIn);

    /// <summary>
    /// What one pick at a place found: the reference's geometry, other
    /// geometry, or an operand lost from the selection.
    /// </summary>
    readonly record struct SheetPick(ReplicaEntity? Entity, bool OtherGeometry, string? Lost = null, bool Refused = false)
    {
        /// <summary>Whether the pass along the ring is already done, answer or fault.</summary>
        public bool Ended => Entity != null || Lost != null;

        /// <summary>The pick as the caller reports it.</summary>
        public ReplicaPick Outcome => new(Entity, Lost);
    }

    /// <summary>A sweep's answer, whether any pick was refused, and where other geometry was first met.</summary>
    readonly record struct Sweep(
        ReplicaPick? Outcome,
        bool Refused,
        OtherGeometryAt? Other);

    /// <summary>Where some other geometry showed against the reference's own place.</summary>
    readonly record struct OtherGeometryAt(double[] Centre, double[] Point);

    /// <summary>How far a candidate lies from the ranking point, in metres over the sheet, and how much sheet it covers.</summary>
    readonly record struct Reach(double Distance, double Area);

    /// <summary>The view's space as a sheet makes it: one way to project a part's own geometry onto it.</summary>
    sealed record SheetSpace(double[] ModelToSheet, double[]? Near)
    {
        /// <summary>
        /// The point a partial match is ranked by: the placement on the
        /// sheet, when there is one and it carries enough to be a point.
        /// </summary>
        public double[]? RankingPoint => ModelToSheet is null || Near is not { Length: >= 2 } near
            ? null
            : near;

        /// <summary>
        /// A point in the component's own coordinates, carried into the
        /// assembly and onto the sheet, or nothing when it cannot be.
        /// </summary>
        /// <remarks>
        /// A point with fewer than three coordinates gets none.
        /// </remarks>
        public SheetPoint? Project(double[]? toAssembly, double[]? point)
        {
            // A point with fewer than three coordinates, or a view without a transform, has no
            // place on the sheet.
            if (ModelToSheet == null || point is not { Length: >= 3 })
                return null;

            var inAssembly = ComponentTransform.TransformPointMeters(
                toAssembly,
                new Vec3(point[0], point[1], point[2]));

            // The point goes into the assembly first, then onto the sheet, because the recorded
            // spans are in assembly coordinates.
            return ViewRegions.OnSheet(ModelToSheet, [inAssembly.X, inAssembly.Y, inAssembly.Z]);
        }
    }
}
