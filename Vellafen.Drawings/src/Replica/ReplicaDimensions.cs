using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

using Ddm = Vellafen.Drawings.Reference.Ddm.DdmShown;

/// <summary>
/// Puts the reference's dimensions and hole callouts on the replica's sheet. Each is seated at the
/// position the reference recorded for its text, on the entities the reference recorded it measuring.
/// </summary>
/// <remarks>
/// <para>
/// The entities are selected first (see <see cref="SelectOne"/>), with the dimension's view activated
/// for the duration and put back afterwards; then the dimension is added at its recorded position.
/// </para>
/// <para>
/// Strict: a dimension whose place or entities cannot be reproduced is counted as missed, with the
/// reason, and a drawn dimension that shows a number other than the reference's is removed.
/// </para>
/// </remarks>
internal static class ReplicaDimensions
{
    /// <summary>
    /// A dimension with one operand: a diameter, a radius, a hole callout.
    /// </summary>
    private const int OneOperand = 1;

    /// <summary>
    /// How far inside an operand's span the probing points are aimed when the entity itself could
    /// not be identified.
    /// </summary>
    private const double ProbeInsetM = 0.0015;

    /// <summary>The label of the element that reads the document's units.</summary>
    internal const string UnitsElement = "document units";

    /// <summary>The fewest attachments a dimension must record to be seated.</summary>
    private const int SingleAttachment = 1;

    /// <summary>A seat index is counted from one, as a person reads a list.</summary>
    private const int OneBased = 1;

    /// <summary>
    /// A placement is two numbers — an <c>x, y</c> position on the sheet.
    /// </summary>
    private const int PlacementsPerDimension = 2;

    /// <summary>
    /// How many selections a dimension's own placement could make.
    /// </summary>
    internal const int SelectionsPerDimension = 4;

    /// <summary>
    /// One element per dimension and callout on the sheet, in the reference's order, after the
    /// units element; ordinate dimensions follow as one element per set.
    /// </summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        // The units element is yielded first and overwrites this captured variable when it runs,
        // so every later closure reads the document fallback only if the elements are run in the
        // order they are yielded. A closure run before the units element sees
        // DimensionUnits.Document.
        var units = DimensionUnits.Document;

        yield return new ReplicaElement("dimensions", UnitsElement,
            context => { units = ReplicaDimensionFinish.DocumentFallback(context); });

        // Sheet ids are matched without regard to case.
        var dimensions = reference.Dimensions
            .Where(d => string.Equals(d.Sheet, sheet.Id, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var dimension in dimensions)
        {
            // Every dimension on the sheet is offered here, shown or not. An element is yielded
            // only when the reference gives a reason the dimension is not shown.
            var empty = ReplicaUnshown.Element(PhaseOf(dimension), Label(dimension), Ddm.Why(dimension));
            if (empty is not null) yield return empty;
        }

        // Only shown dimensions are seated. Unshown ones are reported above and never drawn.
        var shown = dimensions.Where(Ddm.Shows).ToList();
        foreach (var dimension in shown.Where(d => !IsOrdinate(d)))
        {
            yield return new ReplicaElement(PhaseOf(dimension), Label(dimension),
                context => Single(context, dimension, units))
            {
                Printed = Vellafen.Drawings.Reference.Ddm.DdmDimensionText.Printed(dimension)
            };
        }

        // An ordinate set goes down as one: its members selected together and dimensioned onto one
        // land, the way the reference's were dimensioned (see OrdinateGeometry).
        foreach (var set in OrdinateGeometry.Sets(shown.Where(IsOrdinate)))
        {
            // Each ordinate set is one element with its own budgets, so a set succeeds or is
            // missed as a whole.
            yield return new ReplicaElement("dimensions", ReplicaOrdinates.Label(set),
                context => ReplicaOrdinates.Build(context, set, units),
                ReplicaOrdinates.Budgets(set));
        }
    }

    /// <summary>
    /// Names a dimension by its name and view, for example "D1@Drawing View1". The same label is
    /// used in every log entry for it.
    /// </summary>
    internal static string Label(DdmDimension dimension) => $"{dimension.Name}@{dimension.View}";

    /// <summary>
    /// How each kind of dimension arrives on the sheet: which API adds it, which phase it is
    /// reported under, how many entities it takes, and how its result is checked.
    /// </remarks>
    /// <remarks>
    /// A table, not a switch, because the kind is data from the reference: a kind the table does
    /// not name is reported as not replicated rather than added as something else. <c>Printed</c>
    /// kinds have their shown text compared with the reference's; <c>Measured</c> kinds have their
    /// measured value compared. A chamfer prints its label rather than a value, so it is printed but
    /// not measured.
    /// </remarks>
    private static readonly Dictionary<string, DimensionKind> Kinds =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["linear"] = new(2, (c, at) => (object)c.Doc.AddDimension2(at[0], at[1], 0)),
            ["angular"] = new(2, (c, at) => (object)c.Doc.AddDimension2(at[0], at[1], 0)),
            ["diameter"] = new(1, (c, at) => (object)c.Doc.AddDiameterDimension2(at[0], at[1], 0)),
            ["radial"] = new(1, (c, at) => (object)c.Doc.AddRadialDimension2(at[0], at[1], 0)),

            // A chamfer is two edges and is seated where its text is recorded.
            ["chamfer"] = new(2, (c, at) => (object)c.Drawing.AddChamferDim(at[0], at[1], 0))
            {
                Phase = "chamfer dimensions", Printed = true, Measured = false
            },
        };

    /// <summary>
    /// The oriented kinds, which the unoriented API does not take. Their orientation is the
    /// reference's <c>IDisplayDimension.Type2</c>.
    /// </summary>
    private static readonly Dictionary<int, DimensionKind> Oriented =
        new()
        {
            [(int)swDimensionType_e.swHorLinearDimension] =
                new DimensionKind(2, (c, at) => (object)c.Doc.AddHorizontalDimension2(at[0], at[1], 0)),
            [(int)swDimensionType_e.swVertLinearDimension] =
                new DimensionKind(2, (c, at) => (object)c.Doc.AddVerticalDimension2(at[0], at[1], 0)),
        };

    /// <summary>
    /// A hole callout takes a single operand and is compared by its printed text. It keeps the
    /// default Measured setting.
    /// </summary>
    private static readonly DimensionKind HoleCallout =
        new(OneOperand, (c, at) => Vellafen.Drawings.Execution.DrawingAnnotationInsertOps.HoleCallout(c.Drawing, at))
        {
            Phase = "hole callouts", Printed = true
        };

    /// <summary>
    /// Whether a dimension is an ordinate, which goes down with its set rather than alone. A hole
    /// callout is never one.
    /// </summary>
    private static bool IsOrdinate(DdmDimension dimension) =>
        string.Equals(dimension.Type, "ordinate", StringComparison.OrdinalIgnoreCase)
        && dimension.IsHoleCallout != true;

    internal static DimensionKind? KindOf(DdmDimension dimension)
    {
        // A hole callout is recognised before its type is looked at, so its recorded type never
        // selects a different add method.
        if (dimension.IsHoleCallout == true) return HoleCallout;
        // A null TypeRaw becomes -1, which no oriented type uses, so the lookup falls through to
        // the named kinds. The oriented table is checked first, so a horizontal or vertical linear
        // dimension gets the oriented add even though its Type also names a kind.
        if (Oriented.TryGetValue(dimension.TypeRaw ?? -1, out var oriented)) return oriented;
        return dimension.Type is { } type && Kinds.TryGetValue(type, out var kind) ? kind : null;
    }

    /// <summary>
    /// A kind that sets no phase, or a dimension with no known kind, is reported under
    /// "dimensions".
    /// </summary>
    internal static string PhaseOf(DdmDimension dimension) => KindOf(dimension)?.Phase ?? "dimensions";

    /// <summary>
    /// The reference document's witness-line gap, or zero when it records none.
    /// </summary>
    internal static double WitnessGap(ReplicaContext context) =>
        ReplicaStyle.ReferenceDouble(context.Reference.Document,
            swUserPreferenceDoubleValue_e.swDetailingWitnessLineGap) ?? 0;

    /// <summary>
    /// A short description of an attachment for the log: its kind, component, feature or body, and
    /// curve.
    /// </summary>
    private static string Describe(DdmAttachment attachment)
    {
        // A missing component reads as "the sheet". A missing feature falls back to the body, then
        // to "?".
        var what = $"{attachment.Kind} of {attachment.Component ?? "the sheet"}/{attachment.Feature ?? attachment.Body ?? "?"}";
        return attachment.Curve is { } curve ? $"{what} ({curve})" : what;
    }

    private sealed record Placed(IDisplayDimension? Display, string Why, string How = "");

    /// <summary>
    /// One selection within a dimension's placement: <see cref="Missing"/> is null when it was
    /// made, and <see cref="How"/> names what it was made from.
    /// </summary>
    /// <remarks>
    /// <see cref="SelectionLost"/> marks a failure the pick itself reported, as opposed to one where
    /// the entity could not be identified, found or selected.
    /// </remarks>
    internal sealed record Selected(string? Missing, string How, bool SelectionLost = false);

    /// <summary>
    /// Where a dimension is seated, and — when that cannot be determined — why.
    /// </summary>
    private sealed record Seat(IView? View, double[]? At, string Refusal);

    /// <summary>
    /// Seats one dimension. The geometry to dimension is selected first; then the kind's add
    /// method is called at the reference's text position.
    /// </summary>
    private static void Single(ReplicaContext context, DdmDimension dimension, DimensionUnits units)
    {
        // The label and phase are worked out before the kind check, so an unsupported kind is
        // still logged under the default phase.
        var label = Label(dimension);
        var phase = PhaseOf(dimension);
        if (KindOf(dimension) is not { } kind)
        {
            context.Log.Missed(phase, label, $"a {dimension.Type} dimension is not replicated");
            return;
        }

        var seat = SeatOf(context, dimension);
        // A seat counts only when it has both a view and a position. Otherwise its refusal text is
        // the reason logged.
        if (seat is not { View: { } view, At: { } position }) { context.Log.Missed(phase, label, seat.Refusal); return; }

        // Attachments beyond the kind's operand count are ignored. Fewer attachments than operands
        // pass through, and the selection loop then selects only those.
        var attachments = dimension.Attachments.Take(kind.Operands).ToList();

        // An operand the reference did not identify is not selected: a dimension selected with
        // fewer entities than it has operands does not fail, it dimensions what is selected, with a
        // different meaning.
        if (Unnamed(attachments) is { } unnamed) { context.Log.Missed(phase, label, unnamed); return; }

        // The points each operand is aimed at come from where the reference's dimension put its
        // witness lines, allowing for the reference's witness-line gap.
        var near = ReplicaDimensionGeometry.NearPoints(
            dimension, attachments.Count, WitnessGap(context));

        var placed = Place(context, view, dimension.View, kind, attachments, position, near);

        // A two-operand dimension whose value does not match the reference's is drawn again with
        // its operands the other way round, and the closer of the two is kept.
        if (placed.Display is { } drawn
            && !kind.Printed && !ReplicaDimensionFinish.Measures(drawn, dimension) && attachments.Count == 2)
            placed = Closer(context, view, label, dimension, placed, drawn,
                Place(context, view, dimension.View, kind, attachments, position,
                    near.AsEnumerable().Reverse().ToList()));

        // The callout definition is written on every drawn dimension, including one that the check
        // below then removes.
        if (placed.Display is { } dim) ReplicaCalloutDefinition.Write(context, dim, dimension, label);

        // A drawn dimension that shows a number other than the reference's is removed rather than
        // left on the sheet with the wrong one.
        if (placed.Display is { } unstated
            && Wrong(kind, unstated, dimension, placed.How) is { } wrong)
        {
            var removal = DrawingViewAnnotations.Remove(
                context.Doc, view, unstated.GetAnnotation() as IAnnotation);
            // Both outcomes are logged as missed; they differ only in whether the wrong number is
            // still on the sheet.
            context.Log.Missed(phase, label, removal is null ? wrong + ", so the dimension was removed rather than show a wrong number"
                : wrong + ", and the dimension could not be removed (" + removal + "), so it stays on the sheet with that wrong number");
        }
        else if (placed.Display is { } drawnAndRight) ReplicaDimensionFinish.Apply(context, drawnAndRight, dimension, units, label);
        else context.Log.Missed(phase, label, placed.Why + context.TakeBackThisElement());
    }

    /// <summary>
    /// What is wrong with a drawn dimension's number, or null if nothing is.
    /// </summary>
    /// <remarks>
    /// A measured kind is wrong when the entities found measure something other than the
    /// reference's value; a printed kind when its text shows values other than the reference's.
    /// </remarks>
    private static string? Wrong(DimensionKind kind, IDisplayDimension drawn, DdmDimension dimension, string how) =>
        kind.Measured && ReplicaDimensionFinish.MeasuresSomethingElse(drawn, dimension)
            ? $"the entities found ({how}) measure {ReplicaDimensionFinish.Off(drawn, dimension)} away from the reference's value"
            : kind.Printed
                ? ReplicaPrintedText.OtherValues(drawn, dimension)
                : null;

    private static string? Unnamed(IReadOnlyList<DdmAttachment> operands)
    {
        // Only the first unidentified operand is reported. The count in the message is of the
        // operands that are identified, for example "operand 2 of 2: …, so it is not dimensioned
        // on the 1 operand(s)".
        var seat = operands.ToList().FindIndex(operand => Unidentified(operand) is not null);

        return seat < 0
            ? null
            : $"operand {seat + 1} of {operands.Count}: {Unidentified(operands[seat])}, "
              + $"so it is not dimensioned on the {operands.Count(operand => Unidentified(operand) is null)} operand(s) the reference does name";
    }

    /// <summary>
    /// Why an attachment's operand cannot be identified as the one the reference dimensioned, or
    /// null if it can.
    /// </summary>
    private static string? Unidentified(DdmAttachment operand) =>
        ReplicaEntities.Unnamed(operand) ?? ReplicaEntities.Unrecorded(operand);

    private static Placed Place(ReplicaContext context, IView view, string viewName, DimensionKind kind,
        IReadOnlyList<DdmAttachment> attachments, double[] at, IReadOnlyList<DimensionOperand> near)
    {
        // Disposing the scope puts the previously active view back, on every return path below.
        using var scope = Vellafen.Drawings.Execution.ActiveViewScope.Activate(context.Drawing, view.GetName2());
        if (!scope.Activated)
            return new Placed(null, $"'{view.GetName2()}' could not be activated");

        // Sketch geometry for the operands is drawn in the view so it can be selected.
        ReplicaViewSketch.Draw(context, view, attachments);

        // The model's own sketches the operands lie on are shown in the view.
        ReplicaModelSketches.ShowForDimension(context, view, viewName, attachments);

        // Whatever is left selected is cleared before the operands are selected.
        context.Doc.ClearSelection2(true);

        var hows = new List<string>();
        // Only the first operand replaces the selection; every later one is appended, so all
        // operands end up selected together.
        for (var i = 0; i < attachments.Count; i++)
        {
            // An operand held by a sketch drawn in the view is selected there.
            var selection = ReplicaViewSketch.Holds(attachments[i])
                ? ReplicaViewSketch.Select(context, view, attachments[i], i > 0)
                : SelectOne(context, view, viewName, attachments[i], near[i], i > 0, standIns: kind.StandsIn);
            // The first operand that cannot be selected ends the placement, and nothing is added.
            // Operands after it are not tried.
            if (selection.Missing is { } missing) return new Placed(null, $"attachment {i + 1} {missing}");
            hows.Add(selection.How);
        }

        var how = string.Join(" + ", hows);

        IDisplayDimension? drawn;
        using (var prompts = Vellafen.FeatureEngine.Operations.SketchRelation.SketchDimensionPrompts.Suppress(context.Sw))
        {
            // With the prompts on, every dimension would open a dialog and wait for its value.
            if (prompts is null)
            {
                // The operands were already selected, so they are cleared here rather than left
                // for the next dimension.
                context.Doc.ClearSelection2(true);
                return new Placed(null,
                    "SolidWorks' dimension-entry prompts could not be switched off, so each dimension would have opened a dialog.", how);
            }
            // The add runs while the prompts are suppressed. A result that is not an
            // IDisplayDimension becomes null and is reported as no dimension.
            drawn = kind.Add.Invoke(context, at) as IDisplayDimension;
        }

        context.Doc.ClearSelection2(true);

        // Why is read only when Display is null, so the text is always built but only used on
        // failure.
        return new Placed(drawn, "SolidWorks stated no dimension on " + how, how);
    }

    /// <summary>
    /// Keeps whichever operand order measures closer to what the reference recorded. The losing
    /// instance is removed.
    /// </summary>
    private static Placed Closer(ReplicaContext context, IView view, string label, DdmDimension dimension,
        Placed first, IDisplayDimension drawn, Placed swapped)
    {
        // When the reversed attempt draws nothing, the first drawing stays, even though its value
        // already disagreed. The failure is only noted for diagnostics.
        if (swapped.Display is not { } second)
        {
            context.Log.Note("diagnostics", label, $"drawn on its operands the other way round: {swapped.Why}");
            return first;
        }

        // The swap is true only when the reversed instance measures strictly closer. On a tie, the
        // first instance is kept.
        var swap = ReplicaDimensionFinish.Error(second, dimension) < ReplicaDimensionFinish.Error(drawn, dimension);
        // Despite its name, this holds the losing instance, the one removed below: the first
        // drawing when the swap wins, otherwise the reversed one.
        var keep = swap ? drawn : second;

        // A redundant dimension over the same entities changes no number, so the losing copy is
        // removed rather than left beside the winner.
        if (DrawingViewAnnotations.Remove(context.Doc, view, keep.GetAnnotation() as IAnnotation) is { } why)
            context.Log.Approximate(PhaseOf(dimension), label,
                "the dimension drawn on its operands the other way round measured further from the reference's value and could not be removed (" + why + "), so it stays on the sheet beside it");

        // The winner's Placed record is returned, so its How names the operand order that was
        // actually kept.
        return swap ? swapped : first;
    }

    private static Seat SeatOf(ReplicaContext context, DdmDimension dimension)
    {
        var view = context.ViewFor(dimension.View);
        if (view is null)
            return new Seat(null, null, $"its view '{dimension.View}' was not replicated");

        // The add methods read at[0] and at[1], so a position with fewer than two numbers cannot
        // seat the dimension.
        if (dimension.PositionM is not { Length: >= 2 } position)
            return new Seat(null, null, "the reference records no text position");

        // A dimension the reference records no attachments for has nothing to be measured from.
        if (dimension.Attachments.Count < SingleAttachment)
            return new Seat(null, null, "the reference records too little of what it measures");

        return new Seat(view, position, "");
    }

    /// <summary>
    /// Selects one dimension operand, where <paramref name="near"/> is the point the operand is
    /// aimed at. The entity the reference recorded is selected where it is identified; otherwise
    /// the view is probed around the operand, and failing that a stand-in is selected.
    /// </summary>
    /// <remarks>
    /// The <paramref name="append"/> form of a select call replaces nothing already selected.
    /// </remarks>
    internal static Selected SelectOne(ReplicaContext context, IView view, string viewName, DdmAttachment attachment,
        DimensionOperand near, bool append, double[] toward = null, bool standIns = true)
    {
        if (Unidentified(attachment) is { } why)
            return new Selected(why, "");

        var entity = ReplicaEntities.Identify(context, view, attachment, near?.At ?? toward);

        // Probing is done only when the recorded entity could not be identified. An identified
        // entity is selected directly further down.
        var probes = entity is not null ? [] :
            // With no identified entity, the view is probed at the geometry around the operand.
            ReplicaEntities.GeometryProbes(context, view, attachment, toward ?? near?.At)
                .Concat(near?.Probes(ProbeInsetM) ?? [])
                .ToList();

        var pick = probes.Count == 0
            ? ReplicaPick.Unfound
            : Probe(context, view, attachment, probes, append, standIns,
                ReplicaModelSketches.Undrawn(context, viewName, attachment));
        if (pick.Lost is { } lost)
            return new Selected(lost, "", SelectionLost: true);

        // An entity the probes picked is already selected by the pick.
        if (pick.Entity is { } picked)
            return new Selected(null, picked.How);

        // Otherwise the entity the reference stated is selected, or a stand-in for it.
        var chosen = entity;
        if (chosen is null)
        {
            chosen = !standIns ? null : ReplicaEntities.StandIn(context, view, attachment, near?.At ?? toward);
            if (chosen is null)
                return new Selected($"({Describe(attachment)}) was not found in the replica view", "");
        }

        // A found entity that fails to select still reports how it was found, for the log.
        return !ReplicaEntities.Select(context, view, chosen, append)
            ? new Selected($"({Describe(attachment)}) was found by {chosen.How} but could not be selected", chosen.How)
            : new Selected(null, chosen.How);
    }

    /// <summary>
    /// Picks the entity at the probing points: beside what is already selected when appending,
    /// otherwise at the points alone.
    /// </summary>
    private static ReplicaPick Probe(ReplicaContext context, IView view, DdmAttachment attachment,
        IReadOnlyList<double[]> probes, bool append, bool standIns, bool undrawnSketch) =>
        append
            ? ReplicaEntities.PickBeside(context, view, attachment, probes, standIns, undrawnSketch)
            : new ReplicaPick(ReplicaEntities.PickAt(context, view, attachment, null, probes, standIns, undrawnSketch), null);

}
