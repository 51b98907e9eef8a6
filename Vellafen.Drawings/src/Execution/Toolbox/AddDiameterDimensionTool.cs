/*
 * Adds a diameter dimension to a circular edge in one named drawing view, then re-reads it.
 * Precondition checks the view target and, when an entityId is sent, parses it against that view.
 * Execute activates the view, resolves the edge, clears the selection and selects only that edge,
 * then calls AddDiameterDimension2 at the requested sheet position. It then forces diameter
 * display, applies any requested style, and returns a receipt whose inverse is a
 * delete_drawing_dimension call. Verify finds the dimension again by the name stored in the
 * receipt and checks that its type is a diameter and its value is above zero.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// <c>add_diameter_dimension</c>: a diameter on a circular edge of one view, made with
/// <c>IModelDoc2.AddDiameterDimension2</c> on the selected edge and read back as a diameter dimension.
/// </summary>
internal sealed class AddDiameterDimensionTool : IDrawingTool
{
    private const string Tool = "add_diameter_dimension";

    /// <summary>Millimetres shown with up to three decimals.</summary>
    private const string MmFormat = "0.###";

    public ToolSpec Spec { get; } = new(
        Name: Tool,
        Description:
            "State a DIAMETER on a circular edge of ONE view — the dimension a hole or a boss carries in the " +
            "view that looks along its axis. Send entityId from list_entities for the exact edge, or omit it for " +
            "the largest circular edge the view shows, or the component's when component is named. Use " +
            "add_radial_dimension instead for a fillet or an arc that is not a full circle.",
        Category: ToolCategory.Dimension,
        Kind: EditToolKind.Annotation,
        Hops: ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        [
            "DiameterDimension",
        ],
        20_000,
        Undo: ToolUndo.DeleteCreated);

    /// <summary>
    /// COM members reported with every failed or successful receipt.
    /// </summary>
    private static readonly string[] Members =
    [
        "IView.GetVisibleEntities2",
        "IEntity.Select4",
        "IModelDoc2.AddDiameterDimension2",
        "IDisplayDimension.Diametric",
        "IDisplayDimension.Type2",
        "IDimension.GetSystemValue2",
    ];

    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        ViewTarget target = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, request.Component, false);
        if (target.Refusal is { } refusal)
        {
            return refusal;
        }

        if (request.EntityId is not null)
        {
            // The parse result is discarded; only the out text is used, returned as the refusal,
            // so null lets the call through.
            EntityOperands.Parse(Tool, request.EntityId, request.ViewName, out string? belongs);

            return belongs;
        }

        return null;
    }

    /// <summary>
    /// The active view scope is a using declaration, so the view stays active until Execute
    /// returns, across selection and creation.
    /// </summary>
    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        Stopwatch clock = Stopwatch.StartNew();
        List<string> warnings = [];

        using ActiveViewScope scope = ActiveViewScope.Activate(context.Drawing, request.ViewName, warnings);
        if (!scope.Activated)
        {
            return ToolReceipt.Failed(
                $"{Tool}: view '{request.ViewName}' could not be activated, so the diameter would not have measured inside it",
                clock.ElapsedMilliseconds, Members);
        }

        CircularEdgeTarget target = CircularEdgeTarget.Resolve(context, Tool, request);
        // An edge that does not resolve is a refusal, not a failure: nothing has been changed on
        // the sheet yet.
        if (target.Edge is not { } edge)
        {
            return ToolReceipt.Refused(target.Refusal, clock.ElapsedMilliseconds);
        }

        // Clear first: AddDiameterDimension2 dimensions whatever is currently selected.
        context.Doc.ClearSelection2(true);
        ComRead<bool> selected = edge.Select(false);
        // A selection whose result could not be read counts as not selected.
        if (!selected.ValueOr(false))
        {
            return ToolReceipt.Failed(
                $"{Tool}: circular edge {edge.Id} could not be selected ({selected.WhyFalse()}), so SolidWorks " +
                "would have dimensioned whatever was selected before",
                clock.ElapsedMilliseconds, Members);
        }

        (double xM, double yM) = SheetGeometry.ToSheetMetres(request.Position, context.SheetWidthM, context.SheetHeightM);

        ComRead<IDisplayDimension?> made = ComRead.Attempt("IModelDoc2.AddDiameterDimension2", ()
            => context.Doc.AddDiameterDimension2(xM, yM, 0.0) as IDisplayDimension);

        if (made.Value is not { } display)
        {
            return ToolReceipt.Failed(
                $"{Tool}: AddDiameterDimension2 stated no diameter on {edge.Id} ({made.Describe()}) — " +
                "SolidWorks takes a diameter only from a circular edge, and list_entities prints which edges are circles",
                clock.ElapsedMilliseconds, Members);
        }

        // Only whether the write went through is checked. A refused write is a warning, not a
        // failure, because the dimension already exists by then.
        ComRead<bool> diametric = ComRead.Attempt("IDisplayDimension.Diametric", () => display.Diametric = true);
        if (!diametric.IsMeasured)
        {
            warnings.Add(
                $"{Tool}: the dimension was created but SolidWorks refused the diameter display " +
                $"({diametric.Describe()}) — it may print as a radius");
        }

        var created = CreatedDimension.Of(display);
        // Each entry is a style change that did not apply. The list is kept apart from the
        // warnings so it can downgrade the status further down.
        IReadOnlyList<string> refusedStyle = created.ApplyStyle(context.Doc, Tool, request);
        ComRead<double> value = created.ValueM();

        // The measured value is appended only when it could be read. Otherwise the message stops
        // at the view name.
        string done = $"added a diameter on {edge.Id} in '{request.ViewName}'" +
            (value.IsMeasured ? $" measuring Ø{Millimetres(value.Value)} mm" : "");

        // The annotation was made before its name could be read; say the name could not
        // be read rather than calling a created dimension a failure.
        string? name = created.Id;
        if (name is null)
        {
            // No created handle is recorded here, so Verify finds no id for this receipt and
            // answers unverified.
            return new ToolReceipt(
                ToolStatus.Incomplete,
                $"{done} — its name could not be read, so nothing can address it later",
                System.Array.Empty<string>(), ["sheet:active"], null,
                [.. warnings, .. refusedStyle], ["IAnnotation.GetName"], Members, clock.ElapsedMilliseconds, null,
                null, Layout(created, request));
        }

        DrawingEditRequest inverse = new()
        {
            Tool = "delete_drawing_dimension",
            Mode = request.Mode,
            DimensionId = name,
            DimensionOwnerView = request.ViewName,
            Reason = "remove the diameter add_diameter_dimension added",
        };

        // The request's view name is recorded as the dimension's owner view, so the inverse can
        // find and delete this dimension.
        ToolReceipt receipt = ToolReceipt.Ok(ToolHandles.Dimension(name), done, clock.ElapsedMilliseconds) with
        {
            Inverse = inverse,
            Warnings = warnings,
            ComMembers = Members,
            Dimension = Layout(created, request),
        };

        // If any style change was refused, the receipt carries those entries as warnings and
        // becomes Incomplete. For example, two refusals give the message "— 2 requested style
        // change(s) did not apply".
        return refusedStyle.Count == 0 ? receipt : receipt.WithWarnings(refusedStyle) with
        {
            Status = ToolStatus.Incomplete,
            Message = $"{done} — {refusedStyle.Count} requested style change(s) did not apply",
        };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // Takes the first created handle that yields a dimension id and ignores any other handles.
        string? id = receipt.Created.Select(ToolHandles.DimensionId).FirstOrDefault(id => id != null);
        if (id is null)
        {
            return receipt.Unverified("the diameter has no readable name, so its value could not be re-read");
        }

        DrawingDocumentProbe.DimensionLookup found = DrawingDocumentProbe.ResolveDimension(context.Drawing, id, null, request.ViewName);
        if (found.Dimension is not { } display)
        {
            return receipt.Unverified(
                $"dimension '{id}' is not on the sheet after AddDiameterDimension2 reported it " +
                $"({found.Error})");
        }

        // The wrapper is rebuilt around the dimension that was read back, not the one Execute
        // held.
        var created = CreatedDimension.Of(display);

        // A selection that was not a full circle can still yield a dimension that is not a
        // diameter; only its type read back says so.
        ComRead<int> type = created.Type();
        if (!type.IsMeasured)
        {
            return receipt.Unverified(type.Describe());
        }

        // A diameter is checked by type alone. Any other type, radial included, leaves the receipt
        // unverified even though the value may be readable.
        if (type.Value is not (int)swDimensionType_e.swDiameterDimension)
        {
            return receipt.Unverified(
                $"dimension '{id}' reads back as {DrawingReadVocabulary.DimensionType(type.Value)}, not a diameter — the selected edge was not " +
                "a full circle, so the sheet states half of what the hole measures");
        }

        ComRead<double> optimised = created.ValueM();
        if (!optimised.IsMeasured)
        {
            return receipt.Unverified($"diameter '{id}' states a value nothing can read ({optimised.Describe()})");
        }

        // A zero or negative value counts as no diameter, even though it was read.
        if (optimised.Value <= 0.0)
        {
            return receipt.Unverified($"diameter '{id}' reads back as {Millimetres(optimised.Value)} mm, so " +
                "it states no diameter at all");
        }

        // Text that cannot be read does not make the receipt unverified. It is only noted in the
        // message.
        ComRead<string> text = created.Text();

        return receipt with
        {
            Message = receipt.Message + $" — read back: diameter, Ø{Millimetres(optimised.Value)} mm" +
                (text.IsMeasured ? $", text \"{text.Value}\"" : $", text unread ({text.Describe()})"),
        };
    }

    /// <summary>
    /// The layout of the created dimension, owned by the view the call named.
    /// </summary>
    private static DimensionLayoutInfo Layout(CreatedDimension created, DrawingEditRequest request) =>
        new()
        {
            DimensionId = created.Id,
            Type = DrawingReadVocabulary.DimensionType(created.Type().ValueOr((int)swDimensionType_e.swDimensionTypeUnknown)),
            ValueMm = created.ValueM().OrNull() is { } value ? UnitConvert.MetersToMm(value) : null,
            Text = created.Text().Value,
            OwnerView = request.ViewName,
        };

    /// <summary>
    /// The format keeps at most three decimals and drops trailing zeros, so 12.3456 mm prints as
    /// 12.346 and 12.0 prints as 12, always with a dot.
    /// </summary>
    private static string Millimetres(double metres) => UnitConvert.MetersToMm(metres).ToString(MmFormat, System.Globalization.CultureInfo.InvariantCulture);
}
