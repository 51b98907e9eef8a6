using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// <c>add_detail_view</c>: a <c>swDrawingDetailView</c> of a region of ONE view, drawn with a circle
/// and labelled with a letter. The circle comes from <see cref="ViewRegions"/>, which either sits
/// on an entityId the caller read back or on a point given as an offset from the host view's centre;
/// <c>center</c> is where the detail view itself lands. A circle that encloses nothing is refused
/// and the empty view is removed — an empty detail view is never left behind.
/// </summary>
internal sealed class AddDetailViewTool : IDrawingTool
{
    private const string Tool = "add_detail_view";

    private const int ShapeIntensity = 0;

    private const bool FullOutline = false;
    private const bool JaggedOutline = false;
    private const bool NoOutline = false;

    /// <summary>The gap a re-read detail scale may leave from what was asked for.</summary>
    private const double DetailScaleReadBackTolerance = 0.0001;

    /// <summary>
    /// The gap, in metres on the sheet, the detail view may sit from the point it was placed on.
    /// </summary>
    private const double PlacementToleranceM = 0.005;

    private const string MetresFormat = "0.####";

    public ToolSpec Spec { get; } = new(
        Name: "add_detail_view",
        Description:
            "Create a detail view of a region of ONE view: the region is a circle centred on an entityId from " +
            "list_entities (preferred — it puts the circle on a specific edge) or on regionCenterMm from the " +
            "view's centre, with regionRadiusMm as its radius. center is where the detail view itself lands. " +
            "A circle that encloses no geometry is refused and nothing is left on the sheet.",
        Category: ToolCategory.View,
        Kind: EditToolKind.Structural,
        Hops: ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        [
            "CreateDetailView",
        ],
        60_000,
        Undo: ToolUndo.DeleteCreated);

    private static readonly string[] Members =
    [
        "ISketchManager.CreateCircleByRadius",
        "ISketchSegment.Select4",
        "IDrawingDoc.CreateDetailViewAt4",
        "IView.GetVisibleEntities2",
    ];

    private static string NoRegion => $"RC-NO-REGION: {Tool}: the detail region could not be resolved";

    public string? Precondition(ToolContext context, DrawingEditRequest request) =>
        ViewRegions.Resolve(context, Tool, request).Refusal;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        Stopwatch clock = Stopwatch.StartNew();

        ViewRegionResolution resolution = ViewRegions.Resolve(context, Tool, request);
        ViewRegion? region = resolution.Region;
        if (region is null)
        {
            // Resolve returns a refusal when it has no region; NoRegion covers a null region that
            // came back with no refusal text.
            return ToolReceipt.Refused(resolution.Refusal ?? NoRegion, clock.ElapsedMilliseconds);
        }

        // Center is read as at least an (x, y) pair, and extra items are ignored. A missing or
        // short array is refused before anything is sketched, so nothing needs cleaning up.
        if (request.Center is not { Length: >= 2 })
        {
            return ToolReceipt.Refused(
                $"RC-MISSING-ARGUMENT: {Tool}: center was not given, so the detail view has nowhere to land",
                clock.ElapsedMilliseconds);
        }

        List<string> warnings = [];
        // A label the caller supplies is used as given. Otherwise the next free letter is taken
        // from the view names already on the drawing, so two details don't share a letter.
        string label = Supplied.Text(request.Label) ?? SectionLabelSequence.NextFreeLetter(
            DrawingDocumentProbe.ListViewNames(context.Drawing));
        // With no scale asked for, the detail takes its scale from the host view. Verify only
        // checks the scale when one was asked for.
        double scale = request.Scale ?? ViewRegions.Scale(region.View);
        (double xM, double yM) = SheetGeometry.ToSheetMetres(request.Center, context.SheetWidthM, context.SheetHeightM);

        using ActiveViewScope scope = ActiveViewScope.Activate(context.Drawing, region.ViewName, warnings);
        // The circle has to be sketched while the host view is active. Otherwise it lands on the
        // sheet and the detail has nothing inside the view to enlarge.
        if (!scope.Activated)
        {
            return ToolReceipt
                .Failed(
                    $"{Tool}: view '{region.ViewName}' could not be activated, so the detail " +
                    "circle would have been sketched on the sheet instead of inside it",
                    clock.ElapsedMilliseconds, Members);
        }

        SketchedRegion drawn = ViewRegions.SketchAndSelect(context.SwApp, context.Doc, Tool, region);
        if (drawn.Failure is { } failed)
        {
            // The circle is already in the document, so it is removed here. Otherwise a failed
            // attempt would leave a stray sketch circle behind.
            DrawingViewStage.RemoveOrphanSketch(context.Doc, drawn.Circle, $"detail '{label}'", warnings);

            return ToolReceipt.Failed(failed, clock.ElapsedMilliseconds, Members).WithWarnings(warnings);
        }

        (int numerator, int denominator) = SheetGeometry.ToRatio(scale);

        // The position is where the detail VIEW lands; the circle is already sketched and selected.
        ComRead<IView> created = ComRead.Attempt("IDrawingDoc.CreateDetailViewAt4", ()
            => context.Drawing.CreateDetailViewAt4(
                xM, yM, 0.0, (int)swDetViewStyle_e.swDetViewSTANDARD,
                numerator, denominator, label,
                (int)swDetCircleShowType_e.swDetCircleCIRCLE,
                FullOutline, JaggedOutline, NoOutline, ShapeIntensity) as IView);
        // A null view or a thrown call both count as no view, and the sketched circle is removed
        // the same way as a sketch failure.
        IView? detail = created.Value;
        if (detail is null)
        {
            DrawingViewStage.RemoveOrphanSketch(context.Doc, drawn.Circle, $"detail '{label}'", warnings);

            return ToolReceipt
                .Failed(
                    $"{Tool}: CreateDetailViewAt4 created no view from {region.Describe()} ({created.Describe()})",
                    clock.ElapsedMilliseconds, Members)
                .WithWarnings(warnings);
        }

        // The view is rebuilt before its name and visible edges are read, so those reads see the
        // finished detail and not a half-built one.
        context.Doc.EditRebuild3();

        ComRead<string> readName = ComRead.Attempt("IView.GetName2", () => Supplied.Text(detail.GetName2()));

        // Without a name the view can't be deleted or addressed later. The call is reported as
        // incomplete, with no created handle, so nothing tries to undo or verify it.
        if (readName.Value is not { } detailName)
        {
            return new ToolReceipt(
                ToolStatus.Incomplete,
                $"{Tool}: a detail view was created from {region.Describe()} but its name could not be read " +
                $"({readName.Describe()}), so nothing can address or remove it later",
                System.Array.Empty<string>(), ["sheet:active"], null, warnings, [readName.Describe()], Members,
                clock.ElapsedMilliseconds, null);
        }

        // A detail circle over nothing does not throw: SOLIDWORKS builds an empty view and reports
        // success.
        if (Shows(detail) is 0)
        {
            // A null count, meaning the count couldn't be read, does not take this path. Only a
            // count read as zero removes the view.
            return Empty(context, request, region, detailName, label, warnings, clock);
        }

        ViewLayoutInfo layout = DrawingDocumentProbe.ReadViewState(detail, context.SheetWidthM, context.SheetHeightM);
        // This undo deletes the detail view by its read name. The host view and its circle
        // annotation are left for the delete tool to handle.
        DrawingEditRequest inverse = new()
        {
            Tool = "delete_drawing_view",
            Mode = request.Mode,
            ViewName = detailName,
            Reason = $"remove detail view '{detailName}'",
        };

        return ToolReceipt
            .Ok(ToolHandles.View(detailName),
                $"created detail view '{detailName}' at {Ratio(scale)} from {region.Describe()}", clock.ElapsedMilliseconds)
            with
            {
                Inverse = inverse,
                Warnings = warnings,
                ComMembers = Members,
                View = layout,
            };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        string? name = receipt.Created.Select(ToolHandles.ViewName).FirstOrDefault(name => name != null);
        if (name is null)
        {
            // The handle comes from Execute, so an incomplete receipt with no handles ends here.
            return receipt.Unverified("the detail view has no readable name, so it could not be re-read");
        }

        IView? detail = DrawingDocumentProbe.FindView(context.Drawing, name);
        if (detail is null)
        {
            return receipt.Unverified(
                $"view '{name}' is not on the sheet after CreateDetailViewAt4 reported it");
        }

        ComRead<int> type = ComRead.Attempt("IView.Type", () => detail.Type);
        if (!type.IsMeasured)
        {
            return receipt.Unverified(type.Describe());
        }

        if (type.Value != (int)swDrawingViewTypes_e.swDrawingDetailView)
        {
            return receipt.Unverified(
                $"'{name}' reads back as {(swDrawingViewTypes_e)type.Value}, " +
                $"not {swDrawingViewTypes_e.swDrawingDetailView}");
        }

        // Shows gives null when it couldn't count and 0 when it counted nothing. The two are
        // reported differently, so only a real zero blames the circle.
        if (Shows(detail) is not { } shown)
        {
            return receipt.Unverified($"the geometry '{name}' shows could not be re-read");
        }

        if (shown is 0)
        {
            return receipt.Unverified(
                $"'{name}' shows no edge — the detail circle enclosed nothing");
        }

        ComRead<double> scale = ComRead.Attempt("IView.ScaleDecimal", () => detail.ScaleDecimal);
        if (!scale.IsMeasured)
        {
            return receipt.Unverified(scale.Describe());
        }

        // The tolerance of 0.0001 is on the decimal scale. For example, 2:1 asks for 2.0 and still
        // passes if it reads back as 2.00005.
        if (request.Scale is { } asked
            && System.Math.Abs(scale.Value - asked) > DetailScaleReadBackTolerance)
        {
            return receipt.Unverified(
                $"'{name}' reads back at {Ratio(scale.Value)}, not the {Ratio(asked)} the call asked for");
        }

        ComRead<double[]> position = ComRead.Attempt("IView.Position", () => detail.Position as double[]);
        if (position.Value is not { Length: >= 2 } where)
        {
            return receipt.Unverified(position.Describe());
        }

        // Position is in sheet metres, like the point passed to CreateDetailViewAt4. A drift of up
        // to 0.005 m (5 mm) on either axis is accepted.
        if (request.Center is { Length: >= 2 })
        {
            (double xM, double yM) = SheetGeometry.ToSheetMetres(request.Center, context.SheetWidthM, context.SheetHeightM);
            if (System.Math.Abs(where[0] - xM) > PlacementToleranceM
                || System.Math.Abs(where[1] - yM) > PlacementToleranceM)
            {
                return receipt.Unverified(
                    $"'{name}' sits at " +
                    $"({Metres(where[0])}, {Metres(where[1])}) m, not the ({Metres(xM)}, {Metres(yM)}) m it was placed at");
            }
        }

        return receipt with
        {
            Message = receipt.Message +
                $" — read back: {swDrawingViewTypes_e.swDrawingDetailView} at {Ratio(scale.Value)} showing {shown} edge(s)",
        };
    }

    /// <summary>
    /// Removes the empty detail view the pass just made and refuses the call in its place. A removal
    /// that fails leaves the empty detail view on the sheet, so it is reported with the name to delete.
    /// </summary>
    private static ToolReceipt Empty(
        ToolContext context, DrawingEditRequest request, ViewRegion region,
        string detailName, string label, List<string> warnings, System.Diagnostics.Stopwatch clock)
    {
        // The removal reuses the delete tool's own operation. If it fails, the call reports a
        // failure and names the empty view, rather than refusing the call.
        DrawingEditResult removed = DrawingViewEditOps.DeleteView(context.Doc, context.Drawing, new DrawingEditRequest
        {
            Tool = "delete_drawing_view",
            Mode = request.Mode,
            ViewName = detailName,
            Reason = $"remove the empty detail '{label}'",
        });

        string cause = $"{Tool}: {region.Describe()} encloses no geometry, so detail '{label}' came out empty";

        if (!removed.Success)
        {
            return ToolReceipt
                .Failed(
                    $"{cause}, and the empty view '{detailName}' could not be removed " +
                    $"({removed.Message}) — delete it with delete_drawing_view",
                    clock.ElapsedMilliseconds, Members)
                .WithWarnings(warnings);
        }

        // This is a refusal because the sheet is back as it was. The message points to the two
        // arguments that change what the circle covers.
        return ToolReceipt
            .Refused($"RC-EMPTY-DETAIL: {cause} — it was removed; widen regionRadiusMm or " +
                "anchor the region on an edge from list_entities",
                clock.ElapsedMilliseconds)
            .WithWarnings(warnings);
    }

    /// <summary>
    /// What a view shows: its own visible edges, or else the visible edges of its components.
    /// <c>null</c> only when that count was tried and could not be read.
    /// </summary>
    private static int? Shows(IView view)
    {
        // The view's own edges are counted first. Component edges are only walked when the view
        // shows none of its own.
        RawEntityWalk own = EntityResolver.Visible(view, null, swViewEntityType_e.swViewEntityType_Edge);
        if (own.Diagnostic is not null)
        {
            return null;
        }

        // A non-zero count here is final. Any non-zero count proves the detail is not empty.
        if (own.Entities.Count > 0)
        {
            return own.Entities.Count;
        }

        ComRead<IReadOnlyList<IComponent2>> components = EntityResolver.VisibleComponentsOnceDrawn(view);
        if (!components.IsMeasured)
        {
            return null;
        }

        // No components: a part's view really shows nothing, but an assembly's view that lists none
        // could not be read.
        if (components.Value is not { Count: > 0 } bodyDrawingComponents)
        {
            // An assembly whose view lists no components gives null (unknown), not 0. This way an
            // unreadable assembly view is never deleted as empty.
            return OfAnAssembly(view) ? null : 0;
        }

        int total = 0;
        foreach (IComponent2 item in bodyDrawingComponents)
        {
            RawEntityWalk on = EntityResolver.Visible(view, item, swViewEntityType_e.swViewEntityType_Edge);
            if (on.Diagnostic is not null)
            {
                // A single unreadable component makes the whole count unknown, because a partial
                // total could understate what the view shows.
                return null;
            }

            total += on.Entities.Count;
        }

        return total;
    }

    /// <summary>
    /// Whether the view's model is an assembly, by the file it references. A read that cannot be
    /// made answers no.
    /// </summary>
    private static bool OfAnAssembly(IView view)
    {
        ComRead<string?> path = ComRead.Attempt("IView.GetReferencedModelName", () => view.GetReferencedModelName());

        // If the path can't be read, it is treated as not an assembly. In that case a view with no
        // components counts as empty.
        return (path.Value ?? "").TrimEnd().EndsWith(".sldasm", System.StringComparison.OrdinalIgnoreCase);
    }

    private static string Ratio(double scale)
    {
        (int numerator, int denominator) = SheetGeometry.ToRatio(scale);

        // The ratio comes from SheetGeometry.ToRatio, so the text matches the numerator and
        // denominator sent to CreateDetailViewAt4.
        return $"{numerator}:{denominator}";
    }

    private static string Metres(double value) => value.ToString(MetresFormat, CultureInfo.InvariantCulture);
}
