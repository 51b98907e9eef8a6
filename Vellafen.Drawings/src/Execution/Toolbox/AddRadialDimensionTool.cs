/*
 * Places one radial dimension on a circular edge of a named view and records how to remove it.
 * Execute activates the view, lets CircularEdgeTarget choose the edge, selects only that edge and
 * calls AddRadialDimension2 at the sheet position. It then applies the requested style and reads
 * the value and name back through CreatedDimension. The name becomes the receipt's handle and the
 * target of a delete_drawing_dimension inverse. Verify finds the dimension again by that handle
 * and checks that it is radial with a positive value.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;


namespace Vellafen.Drawings.Execution.Toolbox;


/// <summary>
/// <c>add_radial_dimension</c> — a radius on a circular edge of ONE view, styled and positioned in
/// the same call.
/// </summary>
internal sealed class AddRadialDimensionTool : IDrawingTool
{
    private const string Tool = "add_radial_dimension";

    /// <summary>Millimetres to at most three decimals.</summary>
    private const string MmFormat = "0.###";

    /// <summary>
    /// Only the view and, when sent, the syntax of the entity id are checked; a null EntityId
    /// passes because CircularEdgeTarget then chooses the edge.
    /// </summary>
    public string? Precondition(ToolContext context, Vellafen.Drawings.Contracts.DrawingEditRequest request)
    {
        var resolved = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, request.Component);
        if (resolved.Refusal is not null) return resolved.Refusal;

        if (request.EntityId is null) return null;
        EntityOperands.Parse(Tool, request.EntityId, request.ViewName, out var malformed);
        return malformed;
    }

    public ToolReceipt Execute(ToolContext context, Vellafen.Drawings.Contracts.DrawingEditRequest request)
    {
        var sw = Stopwatch.StartNew();
        var warnings = new List<string>();

        // The radius measures the view the caller named.
        using var view = ActiveViewScope.Activate(context.Drawing, request.ViewName, warnings);
        if (!view.Activated)
            return ToolReceipt.Failed(
                $"add_radial_dimension: view '{request.ViewName}' could not be activated, so the " +
                "radius would not have measured inside it", sw.ElapsedMilliseconds, Members);

        // The circular edge the caller named, or the one the view offers.
        var target = CircularEdgeTarget.Resolve(context, Tool, request);
        var edge = target.Edge;
        // A missing edge carries the refusal, and Refused is returned before anything is selected.
        if (edge is null) return ToolReceipt.Refused(target.Refusal!, sw.ElapsedMilliseconds);

        // Clear the selection so SolidWorks dimensions only this edge.
        context.Doc.ClearSelection2(true);
        var selected = edge.Select(append: false);
        // ValueOr(false) counts an unreadable selection result as a failure.
        if (!selected.ValueOr(false))
        {
            return ToolReceipt.Failed(
                $"{Tool}: circular edge {edge.Id} could not be selected ({selected.WhyFalse()}), so " +
                "SolidWorks would have dimensioned whatever was selected before", sw.ElapsedMilliseconds, Members);
        }

        var (x, y) = SheetGeometry.ToSheetMetres(request.Position, context.SheetWidthM, context.SheetHeightM);

        // The third argument is the z coordinate, 0 on the sheet. A result that is not an
        // IDisplayDimension also yields null through the as cast, and Describe then explains what
        // the read returned.
        var read = ComRead.Attempt("IModelDoc2.AddRadialDimension2",
            () => context.Doc.AddRadialDimension2(x, y, 0) as IDisplayDimension);
        var dimension = read.Value;

        if (dimension is null)
        {
            return ToolReceipt.Failed(
                $"{Tool}: AddRadialDimension2 stated no radius on {edge.Id} ({read.Describe() }) — " +
                "SolidWorks takes a radius only from a circular edge, and list_entities " +
                "prints which edges are circles", sw.ElapsedMilliseconds, Members);
        }

        var created = CreatedDimension.Of(dimension);
        // ApplyStyle returns the style changes that did not take; below they become warnings and
        // downgrade the receipt to Incomplete.
        var unapplied = created.ApplyStyle(context.Doc, Tool, request);

        // The measured value only enriches the message; an unreadable value leaves the R text out
        // rather than failing the call.
        var value = created.ValueM();
        string message = $"added a radius on {edge.Id} in '{request.ViewName}'" +
            (value.IsMeasured ? $" measuring R{Millimetres(value.Value)} mm" : "");
        var handle = created.Id;

        // Without a readable name there is no handle, so the receipt is Incomplete, names
        // IAnnotation.GetName next to Members, and carries no inverse delete request.
        if (handle is null)
        {
            return new ToolReceipt(ToolStatus.Incomplete, message +
                " — its name could not be read, so nothing can address it later", Array.Empty<string>(),
                new[] { "sheet:active" }, null, warnings.Concat(unapplied).ToList(),
                new[] { "IAnnotation.GetName" }, Members, sw.ElapsedMilliseconds,
                null, null, Layout(created, request), null, null, null);
        }

        // The inverse deletes by dimension name and owner view, so an undo removes exactly this
        // radius.
        var placed = ToolReceipt.Ok(ToolHandles.Dimension(handle), message, sw.ElapsedMilliseconds) with
        {
            Inverse = new Vellafen.Drawings.Contracts.DrawingEditRequest
            {
                Tool = "delete_drawing_dimension", Mode = request.Mode,
                DimensionId = handle, DimensionOwnerView = request.ViewName,
                Reason = "remove the radius add_radial_dimension added",
            },
            Warnings = warnings,
            ComMembers = Members,
            Dimension = Layout(created, request),
        };
        // Style misses keep the dimension but mark the receipt Incomplete and replace its message
        // with the count of changes that failed; the with applies to the result of WithWarnings.
        return unapplied.Count == 0 ? placed : placed.WithWarnings(unapplied) with
        {
            Status = ToolStatus.Incomplete,
            Message = $"{message} — {unapplied.Count} requested style change(s) did not apply",
        };
    }

    public ToolReceipt Verify(ToolContext context, Vellafen.Drawings.Contracts.DrawingEditRequest request,
        ToolReceipt receipt)
    {
        // The first created handle that parses as a dimension id is used; the checks below run in
        // order: it exists, it is radial, its value is readable, and that value is above zero.
        var handle = receipt.Created.Select(ToolHandles.DimensionId).FirstOrDefault(id => id is not null);
        if (handle is null)
            return receipt.Unverified("the radius has no readable name, so its value could not be re-read");

        var located = DrawingDocumentProbe.ResolveDimension(context.Drawing, handle, null, request.ViewName);
        var dimension = located.Dimension;
        if (dimension is null)
            return receipt.Unverified($"dimension '{handle}' is not on the sheet after " +
                                      $"AddRadialDimension2 reported it ({located.Error})");

        var created = CreatedDimension.Of(dimension);

        var type = created.Type();
        if (!type.IsMeasured) return receipt.Unverified(type.Describe());
        if (type.Value != (int)swDimensionType_e.swRadialDimension)
        {
            return receipt.Unverified($"dimension '{handle}' reads back as " +
                $"{DrawingReadVocabulary.DimensionType(type.Value)}, not a radius — the selected edge was " +
                "not a circle");
        }

        var value = created.ValueM();
        if (!value.IsMeasured)
        {
            return receipt.Unverified($"radius '{handle}' states a value nothing can read " +
                                      $"({value.Describe()})");
        }

        if (value.Value <= 0)
        {
            return receipt.Unverified(
                $"radius '{handle}' reads back as {Millimetres(value.Value)} mm, so it " +
                "states no radius at all");
        }

        // The text is supporting evidence only: unread text is described in the message instead of
        // leaving the receipt unverified.
        var text = created.Text();
        return receipt with
        {
            Message = receipt.Message + $" — read back: radial, R{Millimetres(value.Value)} mm" +
                (text.IsMeasured ? $", text \"{text.Value}\"" : ", text unread (" + text.Describe() + ")"),
        };
    }

    /// <summary>
    /// An unmeasured type falls back to 0 in the vocabulary lookup, and an unmeasured value leaves
    /// ValueMm null, so a layout is built even when those reads fail.
    /// </summary>
    private static Vellafen.Drawings.Contracts.DimensionLayoutInfo Layout(CreatedDimension created,
        Vellafen.Drawings.Contracts.DrawingEditRequest request) => new()
        {
            DimensionId = created.Id, Type = DrawingReadVocabulary.DimensionType(created.Type().ValueOr(0)),
            ValueMm = created.ValueM().OrNull() is { } metres ? UnitConvert.MetersToMm(metres) : null,
            Text = created.Text().Value, OwnerView = request.ViewName,
        };

    /// <summary>
    /// With the invariant culture, 0.0125 m prints as 12.5 and 0.00312345 m as 3.123, always with a
    /// dot as separator.
    /// </summary>
    private static string Millimetres(double metres) =>
        UnitConvert.MetersToMm(metres).ToString(MmFormat, CultureInfo.InvariantCulture);

    public ToolSpec Spec { get; } = new(
        Name: "add_radial_dimension",
        Description: "State a radius on a circular edge of ONE view. Send entityId from " +
                     "list_entities for the exact edge, or omit it for the largest circular edge the " +
                     "view shows, or the component's when component is named. position is where the " +
                     "text sits; precision, prefix, suffix, dimensionUnit and fractionDenominator " +
                     "apply to THIS dimension only.",
        Category: ToolCategory.Dimension,
        Kind: EditToolKind.Annotation,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For("add_radial_dimension"),
        DrawingToolSchemas.For("add_radial_dimension"),
        DrawingOpContracts.For("add_radial_dimension"),
        new[] { nameof(DimensionClick.RadialDimension) },
        20000,
        Undo: ToolUndo.DeleteCreated);

    /// <summary>
    /// Attached to receipts as the COM members this tool depends on.
    /// </summary>
    private static readonly string[] Members =
    {
        "IView.GetVisibleEntities2", "IEntity.Select4", "IModelDoc2.AddRadialDimension2",
        "IDisplayDimension.Type2", "IDimension.GetSystemValue2",
    };
}
