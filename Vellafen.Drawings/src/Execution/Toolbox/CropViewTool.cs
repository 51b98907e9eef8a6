using System.Diagnostics;
using System.Globalization;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// <c>crop_view</c> limits one view to a region of itself. The region's boundary is a sketched circle —
/// <see cref="IView.Crop2"/> takes a closed sketch and crops the view to it — selected together with the
/// view, and everything outside the circle stops printing while the model keeps its full extent.
///
/// <para>There is no uncrop call: <c>Crop2</c> replaces the profile it was handed. Reversal is
/// <c>undo_drawing_edit</c>, which is why the Undo is named in the tool's spec.</para>
/// </summary>
internal sealed class CropViewTool : IDrawingTool
{
    private const string Tool = "crop_view";
    private const bool JaggedOutline = false;

    private const bool NoOutline = false;

    /// <summary>
    /// Passed to Crop2 together with the two outline flags above; both flags are false.
    /// </summary>
    private const int ShapeIntensity = 1;

    /// <summary>One tenth of a millimetre, in metres — the precision a crop region is described back at.</summary>
    private const string MetresFormat = "0.####";

    private const string DetailCircleMember = "IView.GetDetailCircleCount2";

    static readonly string[] Members =
    {
        "ISketchManager.CreateCircleByRadius", "ISketchSegment.Select4", "IView.Crop2", "IView.IsCropped", "IView.GetDetailCircleCount2",
    };

    public ToolSpec Spec { get; } = new ToolSpec(
        Name: Tool,
        "Crop ONE view down to a region of itself: the region is a circle centred on an entityId from list_entities or on regionCenterMm from the view's centre, with regionRadiusMm as its radius. Everything " +
              "outside it stops printing. SolidWorks exposes no uncrop call, so undo_drawing_edit is the only way back.",
        Category: ToolCategory.View,
        Kind: EditToolKind.Structural,
        Hops: ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        new[] { "CropView" },
        60000,
        ToolUndo.SnapshotOnly);

    /// <summary>
    /// Cropping a detail view is refused, and a second crop on an already
    /// cropped view would replace the first profile with no way back short of undo.
    /// </summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        ViewRegionResolution resolved = ViewRegions.Resolve(context, Tool, request);
        if (resolved.Refusal is not null)
        {
            return resolved.Refusal;
        }

        ViewRegion? region = resolved.Region;
        // No region and no refusal means nothing to check here, so Execute makes the final
        // decision and refuses there.
        if (region is null)
        {
            return null;
        }

        ComRead<int> type = ComRead.Attempt("IView.Type", () => region.View.Type);
        // Only a measured type can refuse; if the type read fails, the check is skipped and Crop2
        // decides.
        if (type.IsMeasured && IsDetailView(type.Value))
        {
            return $"RC-NOT-CROPPABLE: {Tool}: '{region.ViewName}' is a {(swDrawingViewTypes_e)type.Value} — SolidWorks refuses to crop a detail or broken view " +
                   $"({swCropViewErrors_e.swCropViewErrors_CannotCropDetailOrBrokenView})";
        }

        // A view a detail view was drawn from cannot be cropped either, and Crop2 answers Unknown
        // rather than naming the reason. Refusing here keeps the reason legible.
        ComRead<int> detailCircles = ComRead.Attempt(DetailCircleMember, () => region.View.GetDetailCircleCount2(out _));
        // An unreadable detail-circle count counts as zero, so only a measured positive count
        // refuses the crop.
        if (detailCircles.ValueOr(0) > 0)
        {
            return $"RC-NOT-CROPPABLE: {Tool}: '{region.ViewName}' carries {detailCircles.Value} detail " +
                   $"circle(s) — SolidWorks refuses to crop a view a detail view was drawn from, and Crop2 answers " +
                   $"{swCropViewErrors_e.swCropViewErrors_Unknown} rather than naming the reason. Crop the view " +
                   $"before a detail view is drawn from it";
        }

        ComRead<bool> already = ComRead.Attempt("IView.IsCropped", () => region.View.IsCropped());
        // An IsCropped read that fails is treated as not cropped, so the request goes on to Crop2
        // instead of being refused.
        if (already.ValueOr(false))
        {
            return $"RC-ALREADY-CROPPED: {Tool}: '{region.ViewName}' is already cropped, and a second crop " +
                   $"profile would replace the first with no way back — undo_drawing_edit the first crop if it is wrong";
        }

        return null;
    }

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        Stopwatch timer = Stopwatch.StartNew();
        // The region is resolved again rather than reused, because Execute cannot assume
        // Precondition ran against the same drawing state.
        ViewRegionResolution resolved = ViewRegions.Resolve(context, Tool, request);
        ViewRegion? region = resolved.Region;
        if (region is null)
        {
            return ToolReceipt.Refused(resolved.Refusal ?? $"RC-NO-REGION: {Tool}: the crop region could not be resolved", timer.ElapsedMilliseconds);
        }

        List<string> warnings = new();
        // The outline is read before cropping, so the success message reports the extent the view
        // had before the crop.
        ComRead<double[]?> regionOutline = ViewRegions.Outline(region.View);
        // The profile must be sketched while the view is active; otherwise the circle lands in
        // sheet space and Crop2 has no view sketch to use.
        using (ActiveViewScope activation = ActiveViewScope.Activate(context.Drawing, region.ViewName, warnings))
        {
            if (!activation.Activated)
            {
                return ToolReceipt.Failed($"{Tool}: view '{region.ViewName}' could not be activated, so the crop profile would have been sketched on the sheet instead of inside it",
                    timer.ElapsedMilliseconds, Members);
            }

            SketchedRegion sketched = ViewRegions.SketchAndSelect(context.SwApp, context.Doc, Tool, region);
            string? sketchFailure = sketched.Failure;
            if (sketchFailure is not null)
            {
                // A sketch that failed part-way can still leave a circle behind, so it is removed
                // before the failure is returned.
                DrawingViewStage.RemoveOrphanSketch(context.Doc, sketched.Circle, Tool, warnings);
                return ToolReceipt.Failed(sketchFailure, timer.ElapsedMilliseconds, Members).WithWarnings(warnings);
            }

            ComRead<int> crop = ComRead.Attempt("IView.Crop2", () => region.View.Crop2(JaggedOutline, NoOutline, ShapeIntensity));
            // Anything other than an explicit NoError, including a Crop2 call that threw or could
            // not be read, counts as failure; the sketched circle is removed first so no orphan
            // profile is left on the view.
            if (!crop.IsMeasured || crop.Value != (int)swCropViewErrors_e.swCropViewErrors_NoError)
            {
                DrawingViewStage.RemoveOrphanSketch(context.Doc, sketched.Circle, Tool, warnings);
                return ToolReceipt.Failed($"{Tool}: Crop2 answered {Describe(crop)} for {region.Describe()}", timer.ElapsedMilliseconds, Members).WithWarnings(warnings);
            }

            // Makes the cropped view authoritative before the settle read.
            context.Doc.EditRebuild3();
            ViewLayoutInfo state = DrawingDocumentProbe.ReadViewState(region.View, context.SheetWidthM, context.SheetHeightM);
            double[]? outline = regionOutline.Value;
            // Outline carries two corners as x1, y1, x2, y2; anything shorter is left out of the
            // message rather than indexed.
            string size = outline is not null && outline.Length >= 4 ? " — it spanned " + Span(outline) + " m" : "";
            return ToolReceipt.Altered(ToolHandles.View(region.ViewName), $"cropped '{region.ViewName}' to {region.Describe()}{size}",
                timer.ElapsedMilliseconds) with { Warnings = warnings, ComMembers = Members, View = state };
        }
    }

    /// <summary>
    /// Re-reads the named view: <c>IView::IsCropped</c> answering true, with a measurable outline,
    /// is the crop reaching the sheet.
    /// </summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // Verification goes by the requested view name, so a request that named none cannot be
        // re-read.
        string? viewName = Supplied.Text(request.ViewName);
        if (viewName is null)
        {
            return receipt.Unverified("no view was named, so nothing could be re-read");
        }

        IView? view = DrawingDocumentProbe.FindView(context.Drawing, viewName);
        if (view is null)
        {
            return receipt.Unverified($"view '{viewName}' is not on the sheet after Crop2 reported success");
        }

        ComRead<bool> cropped = ComRead.Attempt("IView.IsCropped", () => view.IsCropped());
        if (!cropped.IsMeasured)
        {
            return receipt.Unverified(cropped.Describe());
        }

        // A NoError from Crop2 is not trusted alone; the view must read back as cropped.
        if (!cropped.Value)
        {
            return receipt.Unverified($"'{viewName}' reads back uncropped — Crop2 returned {swCropViewErrors_e.swCropViewErrors_NoError} but the view still prints in full");
        }

        ComRead<double[]?> regionOutline = ViewRegions.Outline(view);
        double[]? outline = regionOutline.Value;
        // Being cropped is not enough; the new outline must also be measurable before the receipt
        // is confirmed.
        if (outline is null || outline.Length < 4)
        {
            return receipt.Unverified($"'{viewName}' reads back cropped but its new outline could not be measured " +
                                      $"({regionOutline.Describe()})");
        }

        return receipt with { Message = receipt.Message + "; it now spans " + Span(outline) + " m" };
    }

    private static bool IsDetailView(int type) => type == (int)swDrawingViewTypes_e.swDrawingDetailView;

    private static string Describe(ComRead<int> outcome)
    {
        if (!outcome.IsMeasured)
        {
            return outcome.Describe();
        }

        // Codes outside the enum are shown as plain invariant numbers, so an unexpected return
        // still gets reported.
        return Enum.IsDefined(typeof(swCropViewErrors_e), outcome.Value)
            ? ((swCropViewErrors_e)outcome.Value).ToString()
            : outcome.Value.ToString(CultureInfo.InvariantCulture);
    }

    private static string Span(double[] outline) =>
        $"({Metres(outline[0])}, {Metres(outline[1])}) to ({Metres(outline[2])}, {Metres(outline[3])})";

    private static string Metres(double value) => value.ToString(MetresFormat, CultureInfo.InvariantCulture);
}
