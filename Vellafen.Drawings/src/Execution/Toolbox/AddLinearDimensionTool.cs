/*
 * Adds one linear dimension between two entities of a single drawing view and then re-reads it to
 * check it. Execute activates the view and resolves the target pair, either from named entity ids
 * or from a default pick of the visible edge whose ends span furthest along the orientation's
 * sheet axis. It then clears the selection, selects both operands in order and calls the add
 * member that the orientation maps to. The new dimension is styled, measured and named, and its
 * name becomes the handle and the key of the inverse delete request. Verify finds the dimension
 * again by that name, rejects unreadable or non-positive values, and calls Resolve again to
 * compare the value with the model distance when one is known.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The class keeps no state between calls; every method takes the drawing from the ToolContext it
/// is given.
/// </summary>
internal sealed class AddLinearDimensionTool : IDrawingTool
{
    /// <summary>
    /// The same name prefixes every message, labels the inverse's reason, and keys the argument,
    /// schema and contract lookups in Spec.
    /// </summary>
    private const string Tool = "add_linear_dimension";
    /// <summary>
    /// Prints up to three decimals and drops trailing zeros, so 12.5 mm prints as "12.5" and
    /// 12.3456 mm prints as "12.346".
    /// </summary>
    private const string MmFormat = "0.###";

    /// <summary>
    /// Members reported before the orientation is known, for example when activation or selection
    /// fails; MembersOf appends the orientation's add member once it is.
    /// </summary>
    private static readonly string[] Members =
    [
        "IView.GetVisibleEntities2",
        "IEdge.GetStartVertex",
        "IVertex.GetPoint",
        "IView.ModelToViewTransform",
        "IEntity.Select4",
        "IDimension.GetSystemValue2",
    ];

    /// <summary>
    /// The description states the default-pick rules (no ends on a full circle, no horizontal span
    /// between ends at one sheet X), which WidestEdgeAcrossTheAxis enforces through its refusals.
    /// </summary>
    public ToolSpec Spec { get; } = new ToolSpec(
        Tool,
        "State a linear dimension between two entities of ONE view — the reference dimensions a drafter adds by hand. " +
        "Send entityIds from list_entities (two edges, or two vertices with entityKind vertex), or omit them to " +
        "dimension the ends of the visible edge that spans furthest in the direction orientation names — a full " +
        "circle has no ends, and ends at the same sheet X carry no horizontal dimension — of the view, or of " +
        "component when it is named. orientation picks horizontal, vertical or aligned; position is where the text " +
        "sits. precision, toleranceKind, prefix, suffix, dimensionUnit and fractionDenominator apply to THIS " +
        "dimension only, which is how a fractional-inch dimension sits on an otherwise decimal sheet.",
        ToolCategory.Dimension,
        EditToolKind.Annotation,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        ["LinearDimensionOnVertices"],
        20000,
        ToolUndo.DeleteCreated);

    /// <summary>
    /// The COM members touched for one orientation: the shared reads followed by the add member
    /// that orientation uses.
    /// </summary>
    private static string[] MembersOf(string orientation) => Members.Concat([MemberFor(orientation)]).ToArray();

    /// <summary>
    /// Pure arguments: the named view must exist on the addressed sheet, and every named entity
    /// must parse as an entity of that view, before any member is touched.
    /// </summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        // This is the same view resolution Resolve performs, so a request that passes here cannot
        // be refused for its view later unless the drawing changes.
        var view = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, request.Component);
        if (view.Refusal != null)
        {
            return view.Refusal;
        }
        // A null EntityIds counts as none, so the default-pick path passes. Only the syntax of
        // each id is checked here; the requirement of exactly two ids is enforced later in Named.
        foreach (var id in request.EntityIds ?? Enumerable.Empty<string>())
        {
            EntityOperands.Parse(Tool, id, request.ViewName, out var refusal);
            if (refusal != null)
            {
                return refusal;
            }
        }
        return null;
    }

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        // The watch starts before activation, so every receipt's elapsed time includes activating
        // the view.
        var watch = Stopwatch.StartNew();
        var warnings = new List<string>();
        // The using block disposes the scope on every return path below, the failure returns
        // included.
        using (var activation = ActiveViewScope.Activate(context.Drawing, request.ViewName, warnings))
        {
            if (!activation.Activated)
            {
                return ToolReceipt.Failed(
                    $"{Tool}: view '{request.ViewName}' could not be activated, so the dimension would not have measured inside it",
                    watch.ElapsedMilliseconds,
                    Members);
            }

            // Entities are walked only after activation, because a dimension added outside the
            // active view would not measure inside it.
            var target = Resolve(context, request);
            if (target.Refusal != null)
            {
                return ToolReceipt.Refused(target.Refusal, watch.ElapsedMilliseconds);
            }
            // The add call dimensions whatever is selected. Clearing first, and selecting the
            // first operand without append, leaves exactly the two operands selected.
            context.Doc.ClearSelection2(true);
            var selected = Select(target);
            if (selected != null)
            {
                return ToolReceipt.Failed(selected, watch.ElapsedMilliseconds, Members);
            }

            // Any canonical value other than horizontal or vertical goes to the AddDimension2 arm
            // in both Add and MemberFor.
            var orientation = DrawingDimensionOrientations.Canonical(request.Orientation);
            // The request's position is converted into sheet metres using the sheet size, which is
            // the coordinate space the add members take.
            var (x, y) = SheetGeometry.ToSheetMetres(request.Position, context.SheetWidthM, context.SheetHeightM);
            // The result is cast with "as", so a return of any other type reads as null, just as a
            // refused pair does.
            var added = ComRead.Attempt(MemberFor(orientation),
                () => Add(context.Doc, orientation, x, y) as IDisplayDimension);
            if (added.Value == null)
            {
                return ToolReceipt.Failed(
                    $"{Tool}: {MemberFor(orientation)} stated no dimension between {target.Described} " +
                    $"({added.Describe()}) — SolidWorks will not measure a {orientation} distance between those two " +
                    "entities; two vertices are the shape it always accepts",
                    watch.ElapsedMilliseconds,
                    MembersOf(orientation));
            }

            // The style is applied before the value, the id and the layout are read. The styled
            // list holds the requested changes that did not apply; its count drives the Incomplete
            // result below.
            var created = CreatedDimension.Of(added.Value);
            var styled = created.ApplyStyle(context.Doc, Tool, request);
            // When the value cannot be read, the message simply leaves out the measurement instead
            // of failing the add.
            var value = created.ValueM();
            var message = $"added a {orientation} dimension between {target.Described} in '{request.ViewName}'" +
                (value.IsMeasured ? $" measuring {Millimetres(value.Value)} mm" : "");
            var id = created.Id;
            // Without a name there is no handle and no inverse to build. The receipt therefore
            // lists no created handle and reports the layout, and Verify will later find nothing
            // to re-read.
            if (id == null)
            {
                return new ToolReceipt(ToolStatus.Incomplete,
                    $"{message} — its name could not be read, so nothing can address it later",
                    [],
                    ["sheet:active"],
                    null,
                    [.. warnings, .. styled],
                    ["IAnnotation.GetName"],
                    MembersOf(orientation),
                    watch.ElapsedMilliseconds,
                    null, null,
                    Layout(created, request),
                    null, null, null);
            }
            // The handle wraps the dimension's name, and the inverse deletes the dimension by that
            // same name within the request's view.
            var done = ToolReceipt.Ok(ToolHandles.Dimension(id), message, watch.ElapsedMilliseconds) with
            {
                Inverse = Inverse(request, id, orientation),
                Warnings = warnings,
                ComMembers = MembersOf(orientation),
                Dimension = Layout(created, request),
            };
            // Style failures keep the handle and the inverse but lower the status to Incomplete,
            // with each failure added as a warning.
            if (styled.Count == 0)
            {
                return done;
            }
            return done.WithWarnings(styled) with
            {
                Status = ToolStatus.Incomplete,
                Message = $"{message} — {styled.Count} requested style change(s) did not apply",
            };
        }
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // The first created handle that parses as a dimension id is used; a receipt from the
        // nameless path has none and is reported unverified.
        var name = receipt.Created.Select(ToolHandles.DimensionId).FirstOrDefault(static id => id != null);
        if (name == null)
        {
            return receipt.Unverified("the dimension has no readable name, so its value could not be re-read");
        }
        // The lookup is scoped to the request's view, so a dimension with the same name elsewhere
        // is not matched.
        var found = DrawingDocumentProbe.ResolveDimension(context.Drawing, name, null, request.ViewName);
        if (found.Dimension == null)
        {
            return receipt.Unverified(
                $"dimension '{name}' is not on the sheet after SolidWorks reported it ({found.Error})");
        }

        var created = CreatedDimension.Of(found.Dimension);
        var value = created.ValueM();
        if (!value.IsMeasured)
        {
            return receipt.Unverified($"dimension '{name}' states a value nothing can read ({value.Describe()})");
        }
        // A zero is not a distance, so a dimension that reads back as one states nothing.
        if (value.Value <= 0.0)
        {
            return receipt.Unverified(
                $"dimension '{name}' reads back as {Millimetres(value.Value)} mm, so it " +
                "states no distance at all");
        }
        // The text is read only for the message; unreadable text does not make the receipt
        // unverified.
        var text = created.Text();
        var read = $"read back: {Millimetres(value.Value)} mm" +
                   (text.IsMeasured ? $", text \"{text.Value}\"" : $", text unread ({text.Describe()})");
        // When the model distance between the two entities is known, the read-back value must agree
        // with it for the orientation asked for.
        if (Resolve(context, request).ModelDistanceM is not { } modelDistanceM)
        {
            // Resolve runs again here and walks the view afresh. When either named operand's point
            // cannot be read, or the default pick yields no distance, only the read-back values
            // are appended.
            return receipt with { Message = receipt.Message + " — " + read };
        }
        // The orientation is canonicalised the same way Execute did it, so the comparison uses the
        // rule for the member that was actually called.
        var disagreement = Disagreement(
            DrawingDimensionOrientations.Canonical(request.Orientation), value.Value, modelDistanceM);
        return disagreement == null
            ? receipt with { Message = $"{receipt.Message} — {read} against {Millimetres(modelDistanceM)} mm of model" }
            : receipt.Unverified(disagreement);
    }

    /// <summary>
    /// Whether a read-back dimension agrees with the model distance it was added from.
    /// <see langword="null"/> when it agrees; otherwise the reason.
    /// </summary>
    /// <remarks>
    /// An aligned dimension must match the model distance to within half a millimetre. A horizontal
    /// or vertical dimension is a projection of that distance, so it may not exceed it by more than
    /// half a millimetre.
    /// </remarks>
    private static string? Disagreement(string orientation, double valueM, double modelDistanceM)
    {
        // The formatted strings are used only in messages; the comparisons below use the unrounded
        // millimetre values, so rounding for display cannot change the outcome.
        var stated = Millimetres(valueM);
        var model = Millimetres(modelDistanceM);
        var statedMm = UnitConvert.MetersToMm(valueM);
        var modelMm = UnitConvert.MetersToMm(modelDistanceM);
        // Example: with a model distance of 50.0 mm, an aligned value of 50.3 mm passes
        // (difference 0.3) and 50.7 mm fails (difference 0.7).
        if (orientation == "aligned")
        {
            return Math.Abs(statedMm - modelMm) <= 0.5
                ? null
                : $"the dimension states {stated} mm but the model measures {model} mm between the two entities";
        }
        // Only an upper bound is checked, because a projection may be any shorter length. Example:
        // with a 50.0 mm diagonal edge, a horizontal value of 30 or 50.4 passes and 50.6 fails.
        return statedMm <= modelMm + 0.5
            ? null
            : $"the {orientation} dimension states {stated} mm, more than the {model} mm the model measures between " +
              "the two entities — a projection cannot exceed the distance it projects";
    }

    /// <summary>
    /// The pair of entities a linear dimension is stated between, and the model-space distance
    /// between them (<c>null</c> when it could not be read).
    /// </summary>
    private sealed record LinearTarget(
        IReadOnlyList<IEntity> Selectable,
        double? ModelDistanceM,
        string Described,
        string? Refusal);

    /// <summary>
    /// Operands are selected in list order. The first replaces the selection and every later one
    /// appends to it; the first failure stops the loop, and the caller fails the add.
    /// </summary>
    private static string? Select(LinearTarget target)
    {
        for (var index = 0; index < target.Selectable.Count; index++)
        {
            var append = index > 0;
            var entity = target.Selectable[index];
            var selected = ComRead.Attempt("IEntity.Select4",
                () => entity.Select4(append, null));
            // ValueOr(false) treats a failed COM read the same as a selection that returned false.
            if (!selected.ValueOr(false))
            {
                return $"{Tool}: operand {index + 1} of {target.Described} could not be selected " +
                       $"({selected.WhyFalse()}), so SolidWorks would have dimensioned whatever was selected before";
            }
        }
        return null;
    }

    /// <summary>
    /// The third argument is the z coordinate, passed as 0.0 with the x and y sheet position. The
    /// arms here must stay in step with MemberFor so that receipts name the member actually called.
    /// </summary>
    private static object? Add(IModelDoc2 doc, string orientation, double x, double y) =>
        orientation switch
        {
            "horizontal" => doc.AddHorizontalDimension2(x, y, 0.0),
            "vertical" => doc.AddVerticalDimension2(x, y, 0.0),
            _ => doc.AddDimension2(x, y, 0.0),
        };

    private static string MemberFor(string orientation) => orientation switch
    {
        "horizontal" => "IModelDoc2.AddHorizontalDimension2",
        "vertical" => "IModelDoc2.AddVerticalDimension2",
        _ => "IModelDoc2.AddDimension2",
    };

    /// <summary>
    /// Both Execute and Verify rely on this method, so any change to the target choice changes what
    /// Verify compares against.
    /// </summary>
    private static LinearTarget Resolve(ToolContext context, DrawingEditRequest request)
    {
        var view = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, request.Component);
        if (view.Refusal != null)
        {
            return Refused(view.Refusal);
        }
        // The walk is filtered to the entity kind the request names and limited to the component
        // when one was resolved.
        var walk = EntityResolver.Walk(
            view.View!, request.ViewName, view.Component,
            EntityResolver.EntityType(request.EntityKind), 400);
        if (walk.Diagnostic != null)
        {
            return Refused($"{Tool}: {walk.Diagnostic}");
        }

        var ids = request.EntityIds;
        // A null or empty id list falls through to the default pick.
        return ids is not { Count: > 0 }
            ? WidestEdgeAcrossTheAxis(view.View!, walk, request)
            : Named(walk, request, ids);
    }

    private static LinearTarget Named(EntityWalk walk, DrawingEditRequest request, IReadOnlyList<string> ids)
    {
        var (resolved, operandRefusal) = EntityOperands.Resolve(Tool, walk, request.ViewName, ids);
        if (operandRefusal != null)
        {
            return Refused(operandRefusal);
        }
        // OfType drops entities with no selectable IEntity, and the count must be exactly two, so
        // one id, three ids or a non-selectable operand is refused.
        var picks = resolved!.Select(static entity => entity.Selectable).OfType<IEntity>().ToList();
        if (picks.Count != 2)
        {
            return Refused(
                $"RC-NO-ENTITY: {Tool}: {string.Join(" and ", ids)} did not both resolve to " +
                $"a selectable {walk.Kind} of '{walk.View}'");
        }
        // The described pair uses the resolved ids, which become part of every later message about
        // this target.
        return new LinearTarget(picks, VertexDistance(resolved), $"{resolved[0].Id} and {resolved[1].Id}", null);
    }

    /// <summary>
    /// The pick when the request names no entities: the visible edge whose ends span furthest on
    /// the sheet in the direction the orientation names.
    /// </summary>
    private static LinearTarget WidestEdgeAcrossTheAxis(IView view, EntityWalk walk, DrawingEditRequest request)
    {
        // The default pick exists only for edges; any other kind must come with two named ids.
        if (walk.Kind != "edge")
        {
            return Refused(
                $"RC-NO-ENTITY: {Tool}: entityKind '{walk.Kind}' names no default pick — " +
                "send two entityIds, or drop entityKind to dimension the ends of a visible edge");
        }
        var scope = request.Component == null ? "edge" : $"edge of '{request.Component}'";
        // An empty list here means no edge of the view had a readable length.
        var candidates = EntityResolver.LongestFirst(walk.Entities);
        if (candidates.Count == 0)
        {
            return Refused(
                $"RC-NO-ENTITY: {Tool}: '{walk.View}' shows no {scope} with a readable " +
                $"length — {EdgeCensus.Of(walk)}");
        }
        var orientation = DrawingDimensionOrientations.Canonical(request.Orientation);
        // The model-to-sheet transform is required because the widest span is measured along a
        // sheet axis, not along a model axis.
        var sheet = ViewRegions.ModelToSheet(view);
        if (sheet.Value is not { } transform)
        {
            return Refused(
                $"RC-NO-ENTITY: {Tool}: '{walk.View}' states no transform onto the sheet " +
                $"({sheet.Describe()}), so which way an edge runs on the paper — and with it whether it can " +
                $"carry a {orientation} dimension — cannot be told; send two entityIds from " +
                "list_entities");
        }
        // A pick supplies the edge's two end entities as operands, together with the model
        // distance used later by Verify.
        var search = DimensionAxis.WidestSpan(transform, candidates, orientation);
        if (search.Widest is { } pick)
        {
            return new LinearTarget(
                pick.Ends, pick.ModelDistanceM, $"the ends of {pick.Edge.Id}", null);
        }
        // The refusals run from the most basic cause to the least. If no candidate had two ends
        // (circular edges, for example), the diameter tool is suggested. If ends existed but none
        // could be placed on the sheet, that is reported. Otherwise every measurable edge was
        // degenerate along the requested axis.
        return Refused(search.WithEnds == 0
            ? $"RC-NO-ENTITY: {Tool}: none of the {candidates.Count} measurable {scope}(s) " +
              $"of '{walk.View}' has the 2 endpoints a linear dimension " +
              $"measures between (IEdge.GetStartVertex read nothing on each) — " +
              $"{EdgeCensus.Of(walk)}; send two " +
              "entityIds from list_entities, or state a circular edge with " +
              "add_diameter_dimension"
            : search.Measured == 0
                ? $"RC-NO-ENTITY: {Tool}: the ends of the {search.WithEnds} {scope}(s) of " +
                  $"'{walk.View}' could not be placed on the sheet ({search.Unread}), so no {orientation} distance " +
                  "between them can be stated — send two entityIds from list_entities"
                : $"RC-NO-ENTITY: {Tool}: each of the {search.Measured} {scope}(s) of " +
                  $"'{walk.View}' with two endpoints carries both at {Degenerate(orientation)} — {EdgeCensus.Of(walk)}; " +
                  $"send two entityIds from list_entities{Instead(orientation)}");
    }

    /// <summary>
    /// The wording is used only in the refusal for edges whose ends coincide along the measured
    /// axis.
    /// </summary>
    private static string Degenerate(string orientation) => orientation switch
    {
        "horizontal" => "the same sheet X, where a horizontal dimension measures nothing",
        "vertical" => "the same sheet Y, where a vertical dimension measures nothing",
        _ => "one point of the sheet, where an aligned dimension measures nothing",
    };

    /// <summary>
    /// Horizontal and vertical refusals suggest the other axis; aligned gets no suggestion, since
    /// it is degenerate only when both ends fall on one sheet point.
    /// </summary>
    private static string Instead(string orientation) => orientation switch
    {
        "horizontal" => ", or ask for a vertical dimension",
        "vertical" => ", or ask for a horizontal dimension",
        _ => "",
    };

    /// <summary>
    /// The model distance between two resolved entities whose points can be read; <c>null</c>
    /// otherwise.
    /// </summary>
    private static double? VertexDistance(IReadOnlyList<VisibleEntity> entities)
    {
        // This guard keeps the index reads below in range even if a caller passes a list of
        // another size.
        if (entities.Count != 2)
        {
            return null;
        }
        // If either point cannot be read the result is null, and Verify then skips its comparison
        // with the model distance.
        return entities[0].PointM().Value is not { } first
            ? null
            : entities[1].PointM().Value is not { } second
                ? null
                : DimensionAxis.DistanceM(first, second);
    }

    private static LinearTarget Refused(string refusal) => new([], null, "", refusal);

    /// <summary>
    /// The inverse deletes the new dimension by its name.
    /// </summary>
    private static DrawingEditRequest Inverse(DrawingEditRequest request, string dimensionId, string orientation) =>
        new()
        {
            Tool = "delete_drawing_dimension",
            Mode = request.Mode,
            DimensionId = dimensionId,
            DimensionOwnerView = request.ViewName,
            Reason = $"remove the {orientation} dimension {Tool} added",
        };

    /// <summary>
    /// An unreadable type falls back to code 0, and an unmeasured value leaves ValueMm null instead
    /// of failing the receipt.
    /// </summary>
    private static DimensionLayoutInfo Layout(CreatedDimension created, DrawingEditRequest request) =>
        new()
        {
            DimensionId = created.Id,
            Type = DrawingReadVocabulary.DimensionType(created.Type().ValueOr(0)),
            ValueMm = created.ValueM().OrNull() is { } value ? UnitConvert.MetersToMm(value) : null,
            Text = created.Text().Value,
            OwnerView = request.ViewName,
        };

    /// <summary>
    /// Millimetres formatted with the invariant culture, so the same request reads the same on
    /// every machine.
    /// </summary>
    private static string Millimetres(double metres) =>
        UnitConvert.MetersToMm(metres).ToString(MmFormat, CultureInfo.InvariantCulture);
}
