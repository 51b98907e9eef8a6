using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>Reapplies baseline-ordinate dimensions as ordinates.</summary>
internal static class ReplicaOrdinates
{
    private const string Phase = "dimensions";

    /// <summary>
    /// Attachment 0 of every ordinate is the set's shared zero; attachment 1 is that ordinate's own
    /// member.
    /// </summary>
    private const int ZeroAttachment = 0;
    private const int MemberAttachment = 1;
    /// <summary>
    /// The zero counts as one more point toward the set's cap, on top of its members.
    /// </summary>
    private const int ZeroOperand = 1;

    /// <summary>The most ordinates, zero included, one set takes.</summary>
    private const int SetCap = 4;

    private const string ListSeparator = ", ";

    /// <summary>
    /// SOLIDWORKS refuses a fifth ordinate: the budget a set takes, counting its zero with its members.
    /// </summary>
    public static int Budgets(IReadOnlyList<DdmDimension> set)
    {
        // Ceiling division in integers, the shared zero counted as one more point.
        int rounded = set.Count + ZeroOperand + SetCap - 1, limit = SetCap;

        // With three members the sum is 3 + 1 + 4 - 1 = 7, and 7 / 4 gives one budget; a fourth
        // member makes 8 / 4, so two.
        return rounded / limit;
    }

    /// <summary>
    /// Named by its own members: a bare "ordinate" would not say which were set.
    /// </summary>
    public static string Label(IReadOnlyList<DdmDimension> set) =>
        "ordinate set " + string.Join(ListSeparator, set.Select(ReplicaDimensions.Label));

    /// <summary>
    /// Every ordinate of a set shares one zero: select the zero, then the members, then let SOLIDWORKS place the set once.
    /// </summary>
    public static void Build(ReplicaContext context, IReadOnlyList<DdmDimension> set, DimensionUnits units)
    {
        // A set is expected to hold at least one ordinate, since its first gives the view, the
        // zero and the placement for the whole set.
        DdmDimension first = set[0];

        IView? view = context.ViewFor(first.View);

        // One set, one fate, and the fate is known before anything is clicked: a view that did not replicate takes the whole set, not the first of it.
        if (view is null)
        {
            MissAll(context, set, "its view '" + first.View + "' was not replicated");

            return;
        }

        double witnessGap = ReplicaDimensions.WitnessGap(context);

        List<(DdmDimension Ordinate, DimensionOperand? Member)> members = set.Select(ordinate =>
            (ordinate, OrdinateGeometry.Member(ordinate, witnessGap))).ToList();

        // Placed where the reference placed the set, else at the first member, else mid-sheet.
        double[] at = first.PositionM ?? members[0].Member?.At ?? [context.SheetWidthM / 2, context.SheetHeightM / 2];

        // The empty-space click below picks whatever lies under it, and on a close spacing that is one of the dimension blocks already here.
        PickTargets sheet = PickTargets.On(context.Drawing);

        // The click point is tested before any selection is made, so a set that would land on
        // existing text never disturbs the selection.
        string? hidden = sheet.At(at);

        if (hidden is not null)
        {
            MissAll(context, set, "its zero sits on " + hidden + " on this sheet, where SOLIDWORKS takes the point as a pick instead of placing it");

            return;
        }

        // Text that could not be read is only noted, not counted as a miss, so the set still goes
        // ahead.
        if (sheet.Unread.Count > 0)
        {
            context.Log.Note(Phase, Label(set), "whether its zero sits on other text was not checked against " + string.Join("; ", sheet.Unread));
        }

        string viewName = view.GetName2();

        using ActiveViewScope scope = ActiveViewScope.Activate(context.Drawing, viewName);

        if (!scope.Activated)
        {
            MissAll(context, set, "'" + viewName + "' could not be activated");

            return;
        }

        // The zero is then selected into an empty selection, so nothing left selected earlier
        // joins the set.
        context.Doc.ClearSelection2(true);

        ReplicaDimensions.Selected picked = ReplicaDimensions.SelectOne(
            context, view, first.View, first.Attachments[ZeroAttachment], null, append: false, toward: members[0].Member?.At);

        // Without a zero there is nothing to measure from, so every member is missed along with
        // it.
        if (picked.Missing is { } zeroMiss)
        {
            MissAll(context, set, "its zero " + zeroMiss);

            return;
        }

        List<(DdmDimension Ordinate, ReplicaDimensions.Selected Member)> selections = [];

        foreach ((DdmDimension ordinate, DimensionOperand? member) in members)
        {
            // A member that fails to select is kept and logged later, unless its failure also lost
            // the selection made so far.
            ReplicaDimensions.Selected selected = ReplicaDimensions.SelectOne(
                context, view, ordinate.View, ordinate.Attachments[MemberAttachment], member, append: true, toward: null);

            if (selected.SelectionLost)
            {
                MissAll(context, set, ReplicaDimensions.Label(ordinate) + ": " + selected.Missing);

                return;
            }

            selections.Add((ordinate, selected));
        }

        IReadOnlyList<IDisplayDimension> shown = DrawingViewAnnotations.DisplayDimensions(view);

        // Names are taken before placement, so whatever is new afterwards is what this set drew.
        HashSet<string> before = shown.Select(NameOf).ToHashSet(StringComparer.Ordinal);

        // The ordinates already in the view before this set are its anchors.
        HashSet<string> anchors = shown
            .Where(DrawingViewAnnotations.IsOrdinate)
            .Select(DrawingViewAnnotations.NameOf)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        // Dimension-entry prompts off before the drawing takes the click, or each ordinate opens its dialog.
        OrdinatePlacement placed;

        // The prompts stay off only for the placement, and the using block restores them once it
        // returns or throws.
        using (var prompts = FeatureEngine.Operations.SketchRelation.SketchDimensionPrompts.Suppress(context.Sw))
        {
            if (prompts is null)
            {
                // The zero and members are still selected here, so they are cleared before giving
                // up.
                context.Doc.ClearSelection2(true);

                MissAll(context, set, "SolidWorks' dimension-entry prompts could not be switched off, so each dimension would have opened a dialog.");

                return;
            }

            placed = OrdinatePlacement.At(
                context.Doc, context.Drawing, viewName, (swAddOrdinateDims_e)OrdinateGeometry.Direction(first), at[0], at[1], anchors.ToReadOnlySet());
        }

        if (placed is OrdinatePlacement.NotPlaced none)
        {
            string why = none.Why;

            MissAll(context, set, "SOLIDWORKS placed no ordinate (" + why + ")");

            // A drawing that received no ordinate is not allowed to carry on; the thrown exception
            // stops the whole replica.
            throw new OrdinatePickedException(
                $"the replica stopped at {Label(set)}: SOLIDWORKS placed no ordinate ({why}), so the drawing it was building was closed " +
                $"unsaved and discarded before anything else read it");
        }

        // Pick mode before the annotations are read: after placing a dimension SolidWorks keeps the annotation selection, and DisplayDimension
        // is refused while an annotation is selected ("object is not currently available"). Clearing the selection does not return to pick mode,
        // so it is asserted explicitly.
        context.Doc.SetPickMode();
        // This runs only after a placement was attempted; a refusal that still drew something
        // falls through to the matching below.
        context.Doc.ClearSelection2(true);

        string how = placed is OrdinatePlacement.Refused refused ? " (" + refused.Why + ")" : "";

        IList<IDisplayDimension> placedNow = DrawingViewAnnotations.DisplayDimensions(view)
            .Where(display => !before.Contains(NameOf(display)))
            .ToList();

        int matched = 0;

        foreach ((DdmDimension ordinate, ReplicaDimensions.Selected member) in selections)
        {
            string label = ReplicaDimensions.Label(ordinate);

            if (member.Missing is { } memberMiss)
            {
                context.Log.Missed(Phase, label, memberMiss);

                continue;
            }

            // Each display dimension that gets matched is removed from the pool, so two ordinates
            // of equal value never claim the same one.
            IDisplayDimension? drawn = placedNow.FirstOrDefault(display => ReplicaDimensionFinish.Measures(display, ordinate));

            if (drawn is null)
            {
                context.Log.Missed(Phase, label, $"SOLIDWORKS drew no ordinate of the reference's {ordinate.SystemValueMm:0.###} mm from {picked.How} to {member.How}{how}");

                continue;
            }

            placedNow.Remove(drawn);

            matched++;

            ReplicaDimensionFinish.Apply(context, drawn, ordinate, units, label);
        }

        // What measures none of the reference's was not drawn here, and walking away from it leaves it on the sheet carrying numbers the reference never had.
        // The zero is kept once a member matched: it belongs to the set.
        foreach (IDisplayDimension leftOver in placedNow.Where(display => matched == 0 || !ReplicaDimensionFinish.MeasuresZero(display)))
        {
            // A dimension that cannot be removed is only logged as approximate, so the set still
            // counts as placed.
            string? removal = DrawingViewAnnotations.Remove(context.Doc, view, leftOver.GetAnnotation() as IAnnotation);

            if (removal is not null)
            {
                context.Log.Approximate(Phase, ReplicaDimensions.Label(first), "an ordinate SolidWorks drew that measures none of the reference's could not be removed (" + removal + "), so it stays on the sheet");
            }
        }
    }

    private static void MissAll(ReplicaContext context, IEnumerable<DdmDimension> set, string why)
    {
        foreach (DdmDimension ordinate in set)
        {
            context.Log.Missed(Phase, ReplicaDimensions.Label(ordinate), why);
        }
    }

    /// <summary>The annotation's name, or an empty one where it cannot be read — a name match against it simply fails.</summary>
    private static string NameOf(IDisplayDimension display) => ComRead.Attempt(
        "IAnnotation.GetName",
        () => (display.GetAnnotation() as IAnnotation)?.GetName()).Value ?? "";
}
