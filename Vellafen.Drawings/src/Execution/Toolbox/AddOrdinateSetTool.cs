/*
 * Chains ordinate dimensions from one zero edge to further edges in a single view. Precondition
 * checks only that the view resolves and that every named id parses. Execute activates the view
 * and resolves the edges through Resolve. It refuses a position that lands on sheet content,
 * selects the zero and then the measured edges in order, and has OrdinatePlacement place the set
 * along the chosen axis. It judges success by counting the view's ordinates before and after a
 * rebuild, and Verify re-resolves the view to read that count back.
 */
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;


namespace Vellafen.Drawings.Execution.Toolbox;


/// <summary>
/// <c>add_ordinate_set</c> — chain ordinate dimensions along ONE axis of ONE view from a shared
/// zero edge, so every position is measured from the same datum and tolerance does not accumulate.
/// The zero edge is selected first and every further edge is appended to the selection before
/// SolidWorks places the set; the receipt counts the ordinates the view gained.
/// </summary>
internal sealed class AddOrdinateSetTool : IDrawingTool
{
    /// <summary>
    /// Passed to the shared resolvers and used in messages, so every refusal and failure names this
    /// tool.
    /// </summary>
    private const string Tool = "add_ordinate_set";

    /// <summary>
    /// The most ordinates one chain carries, besides the zero.
    /// </summary>
    private const int MaxOrdinates = 20;

    /// <summary>The fewest edges a chain can span: a zero and one further edge.</summary>
    private const int MinimumChain = 2;

    /// <summary>
    /// Runs before Execute and walks no edges, so an id that parses but is absent from the view is
    /// caught only later, in Resolve.
    /// </summary>
    public string? Precondition(ToolContext context, Vellafen.Drawings.Contracts.DrawingEditRequest request)
    {
        var resolved = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, request.Component);
        if (resolved.Refusal is not null) return resolved.Refusal;

        foreach (var id in Requested(request))
        {
            EntityOperands.Parse(Tool, id, request.ViewName, out var malformed);
            if (malformed is not null) return malformed;
        }
        return null;
    }

    public ToolReceipt Execute(ToolContext context, Vellafen.Drawings.Contracts.DrawingEditRequest request)
    {
        // Elapsed time is stamped on every receipt, including each early return.
        var sw = Stopwatch.StartNew();
        var warnings = new List<string>();

        // Measure inside the view the caller named.
        using var view = ActiveViewScope.Activate(context.Drawing, request.ViewName, warnings);
        if (!view.Activated)
            return ToolReceipt.Failed(
                $"add_ordinate_set: view '{request.ViewName}' could not be activated, so the " +
                "ordinates would not have measured inside it", sw.ElapsedMilliseconds, Members);

        // Resolve repeats the view lookup Precondition did and then walks the edges; its refusal
        // returns as Refused rather than Failed, since nothing has been selected or drawn yet.
        var target = Resolve(context, request);
        if (target.Refusal is not null) return ToolReceipt.Refused(target.Refusal, sw.ElapsedMilliseconds);

        // A position that lands on sheet content is refused before anything is selected, because
        // SolidWorks would take it as a pick of that content.
        var (sheetX, sheetY) = SheetGeometry.ToSheetMetres(
            request.Position, context.SheetWidthM, context.SheetHeightM);

        // At yields what lies under the sheet point, or null when the point is clear; Unread lists
        // the targets whose extent could not be read.
        var picks = PickTargets.On(context.Drawing);
        var onModel = picks.At(sheetX, sheetY);
        if (onModel is not null)
        {
            return ToolReceipt.Refused(
                $"{DrawingErrorCodes.PlacementRefused}: {Tool}: the position lands on {onModel}, where " +
                "SolidWorks takes the point as a pick of it instead of placing the zero ordinate; " +
                "send a position clear of the sheet's text and lines",
                sw.ElapsedMilliseconds);
        }

        // Pick targets that could not be read are reported, not refused.
        if (picks.Unread.Count > 0)
            warnings.Add(
                $"{Tool}: whether the position lands on other text was not checked against " +
                string.Join("; ", picks.Unread));

        // These ordinates are the baseline for how many the set adds. Names that cannot be read
        // are dropped by OfType, so beforeNames can hold fewer entries than before.Count.
        var before = DrawingViewAnnotations.Ordinates(target.View!);
        var beforeNames = before.Select(DrawingViewAnnotations.NameOf).OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        // Clearing first keeps a stale selection out of the set.
        context.Doc.ClearSelection2(true);
        var selected = new List<VisibleEntity> { target.Zero! };
        selected.AddRange(target.Measured!);
        // The zero is selected alone (append false) and every later edge is appended, so the
        // selection order is the zero and then the measured edges.
        for (int i = 0; i < selected.Count; i++)
        {
            var ok = selected[i].Select(append: i > 0);
            // ValueOr(false) treats an unreadable Select result as a failure; the first edge that
            // fails ends the run with the earlier selections still in place.
            if (!ok.ValueOr(false))
            {
                return ToolReceipt.Failed(
                    $"{Tool}: {(i == 0 ? "the zero edge" : $"edge {selected[i].Id}")} could not be " +
                    $"selected ({ok.WhyFalse()}), so the set would have measured from the wrong datum",
                    sw.ElapsedMilliseconds, Members);
            }
        }

        // CanonicalAxis normalises the requested orientation before AxisOf turns it into the
        // SolidWorks ordinate type.
        var axis = DrawingDimensionOrientations.CanonicalAxis(request.Orientation);
        var axisType = AxisOf(axis);

        // The sheet point is where the zero ordinate sits; beforeNames carries the names already
        // on the view into the placement.
        var placement = OrdinatePlacement.At(context.Doc, context.Drawing, request.ViewName,
            axisType, sheetX, sheetY, beforeNames.ToReadOnlySet());
        switch (placement)
        {
            case OrdinatePlacement.NotPlaced declined:
                    return ToolReceipt.PlacementRefused(
                        $"{Tool}: SolidWorks placed no ordinate from {target.Zero!.Id} in " +
                        $"'{request.ViewName}' ({declined.Why})",
                        sw.ElapsedMilliseconds, Members);

            // SetPickMode returns SolidWorks to its selection pick mode before the failure is
            // reported.
            case OrdinatePlacement.Refused refused:
                context.Doc.SetPickMode();
                return ToolReceipt.Failed(
                    $"{Tool}: SolidWorks refused the ordinate set from {target.Zero!.Id} in " +
                    $"'{request.ViewName}' ({refused.Why}) — nothing was drawn", sw.ElapsedMilliseconds, Members);

            case OrdinatePlacement.Placed:
                break;

            // Any other OrdinatePlacement subtype is thrown as an exception rather than reported
            // in a receipt.
            default:
                throw new InvalidOperationException($"{placement.GetType().Name} is not an ordinate placement " +
                                                    $"{Tool} knows");
        }

        // Pick mode is restored and the document rebuilt before counting, so the count reflects
        // the set as kept after the rebuild.
        context.Doc.SetPickMode();
        context.Doc.EditRebuild3();

        int after = DrawingViewAnnotations.CountOrdinates(target.View!);
        // added counts every ordinate the view gained. Example: 2 before, the zero plus 4 edges
        // selected, and 6 after gives added 4.
        int added = after - before.Count;

        string summary = $"{added} ordinate(s) of {selected.Count} requested edge(s) along the {axis} " +
            $"axis of '{request.ViewName}' from {target.Zero!.Id}";

        // Zero or fewer means the rebuild kept nothing, even though the placement reported Placed.
        if (added <= 0)
        {
            return ToolReceipt.Failed(
                $"{Tool}: SolidWorks placed the zero ordinate, but once rebuilt '{request.ViewName}' still " +
                $"carries {after} ordinate dimension(s) — nothing was kept",
                sw.ElapsedMilliseconds, Members);
        }

        var base_ = ToolReceipt.Ok("sheet:active",
            "added " + summary, sw.ElapsedMilliseconds) with
            {
                Warnings = warnings,
                ComMembers = Members,
            };

        // selected.Count includes the zero. With 5 selected edges and added 4, the receipt warns
        // that 1 of the 5 got no ordinate; added at or above 5 returns the receipt unchanged.
        return added >= selected.Count
            ? base_
            : base_.WithWarnings(new[]
            {
                $"{Tool}: {selected.Count - added} of the {selected.Count} edge(s) got no ordinate in the set",
            });
    }

    /// <summary>
    /// Reads the view again rather than trusting the receipt: at least one ordinate must exist, and
    /// the message reports how many named ids that count could cover.
    /// </summary>
    public ToolReceipt Verify(ToolContext context, Vellafen.Drawings.Contracts.DrawingEditRequest request,
        ToolReceipt receipt)
    {
        var target = Resolve(context, request);
        var view = target.View;
        if (view is null)
            return receipt.Unverified($"the view the set was drawn in could not be re-read " +
                                      $"({target.Refusal})");

        int count = DrawingViewAnnotations.CountOrdinates(view);
        if (count < 1)
            return receipt.Unverified("'" + request.ViewName + "' carries no ordinate dimension after " +
                                      $"{Tool}'s AddOrdinateDimension reported one");

        int requested = Requested(request).Count;
        // covered is a cap, not a match: with 3 named ids and 5 ordinates on the view it reports 3
        // of 3. With no ids it equals the full count, and the message then leaves it out.
        int covered = requested == 0 ? count : Math.Min(count, requested);

        return receipt with
        {
            Message = $"{receipt.Message} — read back: {count} ordinate dimension(s) on " +
                      $"'{request.ViewName}'" + (requested == 0 ? "" : $", {covered} of the {requested} " +
                      "named entities"),
        };
    }

    /// <summary>
    /// Only an exact match with Vertical yields swVerticalOrdinate; null or any other string gives
    /// a horizontal set.
    /// </summary>
    private static swAddOrdinateDims_e AxisOf(string? axis) =>
        axis == DrawingDimensionOrientations.Vertical ? swAddOrdinateDims_e.swVerticalOrdinate :
        swAddOrdinateDims_e.swHorizontalOrdinate;

    /// <summary>The ids the request names, the zero first — the order the chain is measured in.</summary>
    private static IReadOnlyList<string> Requested(Vellafen.Drawings.Contracts.DrawingEditRequest request)
    {
        var ids = new List<string>();
        // An empty or null zero id is skipped, leaving the EntityIds alone, and Resolve then takes
        // the first resolved edge as the zero.
        if (!string.IsNullOrEmpty(request.ZeroEntityId)) ids.Add(request.ZeroEntityId);
        if (request.EntityIds is { Count: > 0 } others) ids.AddRange(others);
        return ids;
    }

    /// <summary>
    /// Which view, which zero and which measured edges the request names. The zero comes first
    /// because it is the datum; without named ids the view's line edges are taken, the first as the zero.
    /// </summary>
    private static OrdinateTarget Resolve(ToolContext context, Vellafen.Drawings.Contracts.DrawingEditRequest request)
    {
        var resolved = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, request.Component);
        if (resolved.Refusal is not null) return new(null, null, Array.Empty<VisibleEntity>(), resolved.Refusal);

        // The edges are walked once, and both paths below draw on the result.
        var walked = EntityResolver.Walk(resolved.View!, request.ViewName, resolved.Component,
            swViewEntityType_e.swViewEntityType_Edge, 400);
        if (walked.Diagnostic is not null)
            return new(resolved.View, null, Array.Empty<VisibleEntity>(), $"{Tool}: " + walked.Diagnostic);

        var requested = Requested(request);

        if (requested.Count > 0)
        {
            var operands = EntityOperands.Resolve(Tool, walked, request.ViewName, requested);
            if (operands.Refusal is not null)
                return new(resolved.View, null, Array.Empty<VisibleEntity>(), operands.Refusal);

            var chain = operands.Edges;
            if (chain.Count < MinimumChain)
                return new(resolved.View, null, Array.Empty<VisibleEntity>(),
                    $"{DrawingErrorCodes.NoEntity}: {Tool}: an ordinate set needs the zero and at least one " +
                    $"further entity to measure, and {chain.Count} was named");

            // The zero is kept and at most MaxOrdinates further edges follow it; extra named ids
            // are dropped without a warning.
            return new(resolved.View, chain[0], chain.Skip(1).Take(MaxOrdinates).ToList(), null);
        }

        // Without named ids, only edges whose Curve is exactly "line" count, in walk order, up to
        // 21 of them so that the first can serve as the zero.
        var straight = walked.Entities.Where(entity => string.Equals(entity.Curve, "line", StringComparison.Ordinal))
            .Take(MaxOrdinates + 1).ToList();
        if (straight.Count < MinimumChain)
        {
            return new(resolved.View, null, Array.Empty<VisibleEntity>(),
                $"{DrawingErrorCodes.NoEntity}: {Tool}: '{walked.View}' shows {straight.Count} straight " +
                $"{(request.Component is null ? "edge(s)" : $"edge(s) of '{request.Component}'")} and an " +
                $"ordinate set needs at least {MinimumChain} — {EdgeCensus.Of(walked)}");
        }

        // No Take is needed here, because the list already holds at most MaxOrdinates + 1 edges.
        return new(resolved.View, straight[0], straight.Skip(1).ToList(), null);
    }

    public ToolSpec Spec { get; } = new(
        Name: "add_ordinate_set",
        Description: "Chain ordinate dimensions along ONE axis of ONE view from a zero edge — every " +
                     "position measured from the same datum, so tolerance does not accumulate. Send " +
                     "zeroEntityId and entityIds from list_entities, or omit both to take the line " +
                     "edges the view shows, the first as the zero. position is where the zero " +
                     "ordinate sits.",
        Category: ToolCategory.Dimension,
        Kind: EditToolKind.Annotation,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For("add_ordinate_set"),
        DrawingToolSchemas.For("add_ordinate_set"),
        DrawingOpContracts.For("add_ordinate_set"),
        new[] { "OrdinateDimensionSet" },
        60000,
        Undo: ToolUndo.DeleteCreated)
    {
        // Marks the position as one SolidWorks may read as a pick, which Execute guards against
        // with its PickTargets check.
        MayBeTakenAsAPick = true,
    };

    /// <summary>
    /// Attached to failed and successful receipts as the COM members this tool relies on.
    /// </summary>
    private static readonly string[] Members =
    {
        "IView.GetVisibleEntities2", "IEntity.Select4", "IModelDocExtension.AddOrdinateDimension",
        "IDrawingDoc.ActiveDrawingView", "ISelectionMgr.GetSelectedObject6",
        "IModelDoc2.SetPickMode", "IView.GetFirstDisplayDimension5",
    };


    /// <summary>The view, the zero and the measured edges the request names, or why it refuses.</summary>
    private sealed record OrdinateTarget(IView? View, VisibleEntity? Zero,
        IReadOnlyList<VisibleEntity> Measured, string? Refusal);
}
