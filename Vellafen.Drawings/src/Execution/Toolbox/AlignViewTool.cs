/*
 * Lines one drawing view up with another on a horizontal or vertical line, or removes a view's
 * alignment to its parent, through the SolidWorks view API. Precondition and Execute both call
 * Target, which canonicalizes the alignment token and resolves the named view and, for a line-up,
 * its partner, so both read the request the same way. Execute sends a release to Release and
 * everything else to LineUp, rebuilds only on success and returns a receipt listing the COM
 * members involved. Verify looks both views up by name afresh and checks either the read-back
 * alignment or the distance between the two views on the shared axis.
 */
using System.Diagnostics;
using System.Globalization;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Puts one view in line with another, or releases a view's projection alignment so it can be moved on
/// its own.
/// </summary>
internal sealed class AlignViewTool : IDrawingTool
{
    /// <summary>
    /// Keys the argument list, schema and op contracts in Spec, and prefixes refusal and failure
    /// messages.
    /// </summary>
    private const string Tool = "align_view";

    /// <summary>
    /// Two views on one axis sit within this many metres of each other on it.
    /// </summary>
    public const double AxisToleranceM = 1e-3;

    /// <summary>
    /// A horizontal alignment puts two views on one horizontal line, so the two of them share a <b>Y</b>.
    /// </summary>
    private const int HorizontalAxis = 1;

    /// <summary>A vertical alignment puts them on one vertical line, so they share an <b>X</b>.</summary>
    private const int VerticalAxis = 0;

    /// <summary>Metres printed to four decimals.</summary>
    private const string MetresFormat = "0.####";

    /// <summary>
    /// Named in LineUp's failure message and listed in Members.
    /// </summary>
    private const string HorizontalMember = "IView.AlignHorizontalTo";

    private const string VerticalMember = "IView.AlignVerticalTo";

    /// <inheritdoc/>
    public ToolSpec Spec { get; } = new(
        Name: Tool,
        "Line ONE view up with another, or release it: horizontal puts the two on the same "
            + "horizontal line, vertical on the same vertical line, and release frees the view from "
            + "the projection alignment it inherits from its parent so it moves in both directions. "
            + "Release only when the user asks — an unaligned projection is a drafting error unless "
            + "they want it.",
        Category: ToolCategory.View,
        EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        ArgumentSchema: DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        ["ViewAlignment"],
        60000,
        ToolUndo.SnapshotOnly);

    /// <inheritdoc/>
    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        // Refusals from Target, such as an unknown alignment, an unresolved view or a missing
        // target, stop the edit before anything runs; only a release gets a further check here.
        AlignTarget target = Target(context, request);
        if (target.Refusal is not null) return target.Refusal;
        if (target.Alignment != "release" || target.View is null) return null;

        IView view = target.View;
        string viewName = DrawingViewNames.OrPlaceholder(view);
        ComRead<int> alignment = ComRead.Attempt("IView.GetAlignment", view.GetAlignment);
        // An alignment that cannot be read does not block the release; the call runs and Verify
        // judges what reads back.
        if (!alignment.IsMeasured) return null;
        // A view not aligned to its parent has nothing to release; when it reads as
        // swProjectionAligned, the refusal adds that each view projected from it is released on
        // its own side.
        if (!DrawingViewRelationOps.AlignedToParent(alignment.Value))
        {
            return $"RC-NOT-ALIGNED: {Tool}: '{viewName}' reads back as {(swViewAlignment_e)alignment.Value}, "
                + "so it is not aligned to a parent and there is nothing to "
                + "release" + (alignment.Value == (int)swViewAlignment_e.swProjectionAligned
                    ? " — the views projected FROM it are aligned to it, and each is released from its own side"
                    : "");
        }
        return null;
    }

    /// <summary>
    /// Attached to both failed and altered receipts so they name the COM calls this tool can make.
    /// </summary>
    static readonly string[] Members =
    [
        HorizontalMember,
        VerticalMember,
        "IView.RemoveAlignment",
        "IView.GetAlignment",
    ];

    /// <inheritdoc/>
    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        // Every receipt, refused or not, carries the elapsed milliseconds from this watch.
        var stopwatch = Stopwatch.StartNew();
        // Execute resolves the target again instead of relying on Precondition, so a bad request
        // is refused here too.
        AlignTarget target = Target(context, request);
        if (target.Refusal is not null)
            return ToolReceipt.Refused(target.Refusal, stopwatch.ElapsedMilliseconds);
        // A null view that came back without a refusal is refused here rather than dereferenced.
        if (target.View is not IView view)
            return ToolReceipt.Refused("RC-NO-VIEW: align_view: the view to align could not be resolved",
                stopwatch.ElapsedMilliseconds);

        string viewName = DrawingViewNames.OrPlaceholder(view);
        // Every canonical alignment other than release goes to LineUp, which takes anything not
        // "horizontal" as vertical.
        Applied done = target.Alignment switch
        {
            "release" => Release(view, viewName),
            _ => LineUp(view, viewName, target.Alignment, target.Other),
        };

        // A failed COM call returns before the rebuild, so a failed edit is not regenerated.
        if (done.Failure is { } failure)
            return ToolReceipt.Failed(failure, stopwatch.ElapsedMilliseconds, Members);

        // Rebuilding before ReadViewState lets the receipt report the view after the alignment has
        // been applied.
        context.Doc.EditRebuild3();
        return ToolReceipt.Altered(
            ToolHandles.View(viewName), done.Message, stopwatch.ElapsedMilliseconds) with
        {
            ComMembers = Members,
            View = DrawingDocumentProbe.ReadViewState(view, context.SheetWidthM, context.SheetHeightM),
        };
    }

    static Applied Release(IView view, string viewName)
    {
        // RemoveAlignment returns nothing, so the lambda's true only marks that the call returned;
        // a failed attempt falls to false through ValueOr, and WhyFalse supplies the reason.
        ComRead<bool> removed = ComRead.Attempt("IView.RemoveAlignment", () => { view.RemoveAlignment(); return true; });
        if (!removed.ValueOr(false))
            return new Applied("", $"{Tool}: RemoveAlignment failed on '{viewName}' ({removed.WhyFalse()})");
        return new Applied(
            $"released the projection alignment of '{viewName}' — it now moves freely in both directions",
            null);
    }

    /// <summary>
    /// A missing partner view ends as a failure, not a refusal, so Execute returns a Failed
    /// receipt.
    /// </summary>
    static Applied LineUp(IView view, string viewName, string alignment, IView? other)
    {
        if (other is null)
            return new Applied("", $"align_view: the view '{viewName}' should line up with is not on this sheet");

        string otherName = DrawingViewNames.OrPlaceholder(other);
        // Any alignment other than "horizontal" takes the vertical call.
        bool horizontal = alignment == "horizontal";
        string member = horizontal
            ? HorizontalMember
            : VerticalMember;

        // The partner is passed by its name, and as in Release, true only records that the call
        // returned.
        ComRead<bool> aligned = ComRead.Attempt(member, () =>
        {
            if (horizontal) view.AlignHorizontalTo(otherName);
            else view.AlignVerticalTo(otherName);
            return true;
        });
        if (!aligned.ValueOr(false))
            return new Applied("", $"{Tool}: {member}('{otherName}') failed on '{viewName}' ({aligned.WhyFalse()})");

        return new Applied($"lined '{viewName}' up with '{otherName}' on one {alignment} line", null);
    }

    // ---------------------------------------------------------- targets

    private sealed record AlignTarget(IView? View, IView? Other, string Alignment, string? Refusal);

    /// <summary>
    /// The view to align, the view to line it up with when the alignment needs one, and the canonical
    /// alignment. Two suppliers that each normalize the token would drift, so both facts are fixed here.
    /// </summary>
    static AlignTarget Target(ToolContext context, DrawingEditRequest request)
    {
        // Canonical maps the raw token to one spelling or null; null refuses and lists every
        // accepted alignment.
        string? alignment = DrawingViewAlignments.Canonical(request.Alignment);
        if (alignment is null)
            return new AlignTarget(null, null, "",
                $"{Tool}: '{request.Alignment}' is not an alignment — use one of "
                + string.Join(", ", DrawingViewAlignments.All));

        // Refusals from ViewTarget.Resolve pass through unchanged, keeping the canonical
        // alignment.
        ViewTarget view = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName,
            null, false);
        if (view.Refusal is not null) return new AlignTarget(null, null, alignment, view.Refusal);

        // An alignment needing no partner returns with Other null, so LineUp never sees one
        // without a partner being resolved.
        if (!DrawingViewAlignments.NeedsTargetView(alignment))
            return new AlignTarget(view.View, null, alignment, null);

        string? targetName = Supplied.Text(request.TargetViewName);
        // A line-up without targetViewName is refused before any lookup of the second view.
        if (targetName is null)
            return new AlignTarget(view.View, null, alignment,
                $"RC-NO-TARGET-VIEW: {Tool}: alignment {alignment} needs targetViewName — the view "
                + $"'{request.ViewName}' lines up with");

        ViewTarget other = ViewTarget.Resolve(context.Drawing, Tool, targetName, null, false);
        // An unresolvable partner returns its own refusal while keeping the first view.
        if (other.Refusal is not null) return new AlignTarget(view.View, null, alignment, other.Refusal);

        return new AlignTarget(view.View, other.View, alignment, null);
    }

    /// <summary>
    /// Gives the index into a position array: horizontal maps to 1 (Y), and every other token,
    /// including release or an unrecognized one, maps to 0 (X).
    /// </summary>
    internal static int SharedAxis(string alignment) =>
        DrawingViewAlignments.Canonical(alignment) == "horizontal"
            ? HorizontalAxis
            : VerticalAxis;

    /// <summary>
    /// A non-null Failure makes Execute return a failed receipt and ignore Message; on success
    /// Message becomes the receipt text.
    /// </summary>
    private sealed record Applied(string Message, string? Failure);

    /// <summary>
    /// Reads a released view's alignment back, or reads the aligned view's position back next to the
    /// view that should share its axis, and checks the two sit on that axis together.
    /// </summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // The view is found by name on the sheet as it now stands, not through Target.
        string? viewName = Supplied.Text(request.ViewName);
        if (viewName is null)
            return receipt.Unverified("no view was named, so nothing could be re-read");

        IView? view = DrawingDocumentProbe.FindView(context.Drawing, viewName);
        if (view is null)
            return receipt.Unverified($"view '{viewName}' is not on the sheet after the alignment call");

        ComRead<int> alignment = ComRead.Attempt("IView.GetAlignment", () => view.GetAlignment());
        // An unreadable alignment leaves the receipt unverified, carrying the read's own
        // description.
        if (!alignment.IsMeasured)
            return receipt.Unverified(alignment.Describe());

        var now = (swViewAlignment_e)alignment.Value;
        // A release is checked by its alignment alone; the position check below applies only to
        // line-ups.
        if (DrawingViewAlignments.Canonical(request.Alignment) == "release")
        {
            // On success the read-back enum name is appended to the original message.
            if (!DrawingViewRelationOps.AlignedToParent(alignment.Value))
                return receipt with { Message = $"{receipt.Message} — read back: {now}" };
            return receipt.Unverified($"'{viewName}' still reads back as {now} — RemoveAlignment ran but the view "
                + "is still tied to its parent");
        }

        // A missing target name and a view that cannot be found both end as "no longer on the
        // sheet".
        string? targetName = Supplied.Text(request.TargetViewName);
        IView? other = targetName is null ? null : DrawingDocumentProbe.FindView(context.Drawing, targetName);
        if (other is null)
            return receipt.Unverified("the view it was lined up with is no longer on the sheet");

        double[]? position = ViewRegions.Position(view);
        double[]? target = ViewRegions.Position(other);
        // Both positions need X and Y, since SharedAxis may index either one.
        if (position is not { Length: >= 2 } || target is not { Length: >= 2 })
            return receipt.Unverified($"the positions of '{viewName}' and '{targetName}' could not both be read");

        int shared = SharedAxis(request.Alignment);
        // Horizontal example: Y values of 0.1500 and 0.1504 m give apart = 0.0004 m, within the
        // 0.001 m tolerance, so the alignment verifies.
        double apart = Math.Abs(position[shared] - target[shared]);
        // A gap exactly equal to AxisToleranceM still counts as lined up.
        if (!(apart > AxisToleranceM))
            return receipt with
            {
                Message = $"{receipt.Message} — read back: '{viewName}' at {Point(position)} m, "
                    + $"'{targetName}' at {Point(target)} m, GetAlignment {now}",
            };

        // The unverified text gives the gap in millimetres, so 0.004 m apart reads as 4 mm.
        return receipt.Unverified($"'{viewName}' sits at {Point(position)} m and '{targetName}' at {Point(target)} m — "
            + $"{Vellafen.FeatureEngine.Base.UnitConvert.MillimetreText(apart)} mm apart on the axis a {request.Alignment} alignment shares, " +
            $"so the call did not move it onto that line (GetAlignment reads {now})");
    }

    /// <summary>
    /// Formats only the first two coordinates, so position (0.21254, 0.1) prints as (0.2125, 0.1).
    /// </summary>
    static string Point(double[] position) => $"({Metres(position[0])}, {Metres(position[1])})";

    /// <summary>
    /// InvariantCulture keeps a dot as the decimal separator whatever the machine's locale.
    /// </summary>
    static string Metres(double value) => value.ToString(MetresFormat, CultureInfo.InvariantCulture);
}
