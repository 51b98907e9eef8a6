/*
 * Cuts a broken-out section into a single drawing view and proves the cut by counting the view's
 * broken-out sections rather than trusting the call's return value. Precondition and Execute both
 * resolve the region through ViewRegions, so they refuse for the same reasons. Execute counts the
 * sections, activates the view, sketches and selects the circular profile, cuts it to the depth
 * given in metres, rebuilds and counts again. Verify finds the view again by the name in the
 * request and checks that it carries at least one section.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Sw = SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Cuts a broken-out section into <b>one</b> view, so what is inside the part
/// shows without a separate section view.
///
/// The region resolved by <see cref="ViewRegions"/> is sketched and selected
/// inside the activated view, then cut to the requested depth; the view's
/// broken-out section count is read before and after, so the cut is proved
/// rather than the return value trusted.
/// </summary>
internal sealed class AddBrokenOutSectionTool : IDrawingTool
{
    public ToolSpec Spec { get; } = new(
        Name: "add_broken_out_section",
        Description:
            "Cut a broken-out section into ONE view so what is inside the part shows " +
            "without a separate section view: the region is a circle centred on an " +
            "entityId from list_entities or on regionCenterMm from the view's centre, " +
            "with regionRadiusMm as its radius, and depthMm is how far into the model " +
            "the cut goes.",
        Category: ToolCategory.View,
        Kind: EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For("add_broken_out_section"),
        DrawingToolSchemas.For("add_broken_out_section"),
        DrawingOpContracts.For("add_broken_out_section"),
        new[] { "BreakOutSection" },
        BudgetMs: 60000,
        Undo: ToolUndo.SnapshotOnly);

    /// <summary>
    /// COM members named on every Failed, Incomplete and Altered receipt from Execute.
    /// </summary>
    private static readonly string[] Members =
    {
        "ISketchManager.CreateCircleByRadius",
        "ISketchSegment.Select4",
        "IDrawingDoc.CreateBreakOutSection",
        "IView.GetBreakOutSectionCount",
    };

    private const string Tool = "add_broken_out_section";

    /// <summary>
    /// Returns null when the region resolves; otherwise it returns the same refusal text Execute
    /// would give.
    /// </summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request) =>
        ViewRegions.Resolve(context, Tool, request).Refusal;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var sw = Stopwatch.StartNew();

        // The region is resolved again rather than carried over from Precondition; the fallback
        // text covers a result that has neither a region nor a refusal.
        var resolved = ViewRegions.Resolve(context, Tool, request);
        if (resolved.Region is not { } region)
        {
            return ToolReceipt.Refused(
                resolved.Refusal ?? "RC-NO-REGION: add_broken_out_section: the break-out region could not be resolved",
                sw.ElapsedMilliseconds);
        }

        // The depth is checked only after the region, so a missing region is reported first.
        if (request.DepthMm is not { } depthMm)
        {
            return ToolReceipt.Refused(
                "RC-MISSING-ARGUMENT: add_broken_out_section: depthMm was not given, so the cut has no depth",
                sw.ElapsedMilliseconds);
        }

        var warnings = new List<string>();

        // This count is null when it cannot be read, and then the comparison below is skipped and
        // only the later count is needed.
        var countBefore = Count(region.View);

        // The profile has to be sketched inside the view, so the view is
        // activated for everything that follows.
        using var entered = ActiveViewScope.Activate(context.Drawing, region.ViewName, warnings);
        // The scope lives until Execute returns, so every return below passes through its
        // disposal.
        if (!entered.Activated)
        {
            return ToolReceipt.Failed(
                $"add_broken_out_section: view '{region.ViewName}' could not be activated, so " +
                "the break-out profile would have been sketched on the sheet instead of inside it",
                sw.ElapsedMilliseconds, Members);
        }

        var sketched = ViewRegions.SketchAndSelect(context.SwApp, context.Doc, Tool, region);
        if (sketched.Failure is { } sketchFailure)
        {
            // The circle sketched before the failure is removed, and any warnings from that
            // removal go onto the receipt.
            DrawingViewStage.RemoveOrphanSketch(context.Doc, sketched.Circle, Tool, warnings);
            return ToolReceipt.Failed(sketchFailure, sw.ElapsedMilliseconds, Members).WithWarnings(warnings);
        }

        // CreateBreakOutSection takes the depth in metres.
        var depthM = UnitConvert.MmToMeters(depthMm);
        // ComRead.Attempt turns a COM exception into a failed read, and ValueOr(false) below
        // treats that the same as a false answer.
        var cut = ComRead.Attempt("IDrawingDoc.CreateBreakOutSection",
            () => context.Drawing.CreateBreakOutSection(depthM));

        if (!cut.ValueOr(false))
        {
            DrawingViewStage.RemoveOrphanSketch(context.Doc, sketched.Circle, Tool, warnings);
            return ToolReceipt.Failed(
                $"{Tool}: CreateBreakOutSection({UnitConvert.MillimetreText(depthM)} mm) answered {cut.WhyFalse()} for {region.Describe()}",
                sw.ElapsedMilliseconds, Members).WithWarnings(warnings);
        }

        context.Doc.EditRebuild3();
        var view = DrawingDocumentProbe.ReadViewState(region.View, context.SheetWidthM, context.SheetHeightM);

        // The count is read rather than the return value trusted alone.
        var countAfter = Count(region.View);
        // This gives Incomplete rather than Failed: the call claimed success, but without a count
        // nothing can confirm or deny it.
        if (countAfter is not int after)
        {
            return new ToolReceipt(ToolStatus.Incomplete,
                $"{Tool}: CreateBreakOutSection({UnitConvert.MillimetreText(depthM)} mm) returned true on " +
                $"'{region.ViewName}' but its broken-out sections could not be counted, so nothing proves it cut",
                System.Array.Empty<string>(),
                new[] { ToolHandles.View(region.ViewName) },
                null,
                warnings,
                new[] { "IView.GetBreakOutSectionCount" },
                Members,
                sw.ElapsedMilliseconds,
                view,
                null, null, null, null, null);
        }

        // For example, a before count of 2 and an after count of 2 means no new section, so this
        // fails; when the before count is null, any count that can be read is accepted.
        if (countBefore is int before && after <= before)
        {
            return ToolReceipt.Failed(
                $"{Tool}: '{region.ViewName}' still carries {after} broken-out section(s) after " +
                $"CreateBreakOutSection({UnitConvert.MillimetreText(depthM)} mm) returned true",
                sw.ElapsedMilliseconds, Members).WithWarnings(warnings);
        }

        // The success message reports the count that was read after the cut.
        return ToolReceipt.Altered(
            ToolHandles.View(region.ViewName),
            $"cut a {UnitConvert.MillimetreText(depthM)} mm deep broken-out section into '{region.ViewName}' " +
            $"through {region.Describe()} — it now carries {after}",
            sw.ElapsedMilliseconds) with { Warnings = warnings, ComMembers = Members, View = view };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // Verify re-reads only a view named in the request, so a request without a view name ends
        // as unverified even when Execute succeeded.
        var viewName = Supplied.Text(request.ViewName);
        if (viewName is null)
        {
            return receipt.Unverified("no view was named, so nothing could be re-read");
        }

        if (DrawingDocumentProbe.FindView(context.Drawing, viewName) is not { } view)
        {
            return receipt.Unverified(
                $"view '{viewName}' is not on the sheet after CreateBreakOutSection reported success");
        }

        if (Count(view) is not int count)
        {
            return receipt.Unverified(
                $"the broken-out sections of '{viewName}' could not be counted");
        }

        // Verify has no before count, so it accepts any count of one or more.
        return count >= 1
            ? receipt with { Message = $"{receipt.Message} (re-read {count})" }
            : receipt.Unverified(
                $"'{viewName}' carries {count} broken-out section(s) — CreateBreakOutSection " +
                "returned true but nothing was cut");
    }

    /// <summary>
    /// Gives null when the read fails, and callers treat null as unknown rather than as zero.
    /// </summary>
    private static int? Count(Sw.IView view) => ComRead.Attempt("IView.GetBreakOutSectionCount",
        () => view.GetBreakOutSectionCount()).OrNull();
}
