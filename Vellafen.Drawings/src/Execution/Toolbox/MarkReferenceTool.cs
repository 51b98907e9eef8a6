using System.Diagnostics;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// <c>mark_reference</c> (<see cref="ToolCategory.Dimension"/>): make one existing dimension print in
/// parentheses, the way a drawing shows a reference dimension.
///
/// <para>A dimension that cannot be resolved, or whose parentheses flag cannot be read, is refused
/// rather than written. After the write the flag is read back before the tool reports success.</para>
///
/// <para>The flag is drawing state inside the document, so undo restores the state from before the
/// edit (<see cref="ToolUndo.RestoreBeforeState"/>).</para>
/// </summary>
internal sealed class MarkReferenceTool : IDrawingTool
{
    private const string Tool = "mark_reference";

    /// <summary>The index of the primary value passed to <see cref="IDisplayDimension.GetDimension2"/>.</summary>
    private const int PrimaryDimension = 0;

    /// <summary>
    /// The precondition refuses only an unresolved dimension; an unreadable driven dimension still
    /// passes, because it affects only the message.
    /// </summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request) =>
        Resolve(context, request).Refusal;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var clock = Stopwatch.StartNew();
        var target = Resolve(context, request);
        if (target.Display is null)
        {
            return ToolReceipt.Refused(target.Refusal!, clock.ElapsedMilliseconds);
        }

        // The flag is read first, so an unreadable state is refused before anything is written.
        var before = DimensionParentheses.Read(target.Display);
        if (!before.IsMeasured)
        {
            return ToolReceipt.Failed(
                $"{Tool}: '{request.DimensionId}' does not say whether it prints in parentheses " +
                $"({before.Describe()}), and writing the flag over a state nothing read would claim a reference " +
                "dimension the sheet never confirmed",
                clock.ElapsedMilliseconds, Members);
        }

        var driven = DrivenContext(target.Dimension);
        // A dimension already in parentheses returns Ok with no handle, so nothing changed is
        // reported and undo has nothing to restore.
        if (before.Value)
        {
            return new ToolReceipt(
                ToolStatus.Ok,
                $"'{request.DimensionId}' already prints in parentheses{driven}",
                Nothing, Nothing, ComMembers: Members, ElapsedMs: clock.ElapsedMilliseconds);
        }

        var wrote = DimensionParentheses.Write(target.Display, true);
        // A write result that was never measured counts as false, the same as a refusal.
        if (!wrote.ValueOr(false))
        {
            return ToolReceipt.Failed(
                $"{Tool}: '{request.DimensionId}' refused the parentheses ({wrote.WhyFalse()})",
                clock.ElapsedMilliseconds, Members);
        }

        // Once the write has succeeded, later receipts name the dimension handle, including the
        // Incomplete one.
        var handle = ToolHandles.Dimension(request.DimensionId);

        // Measured again rather than trusting the write it just performed.
        var after = DimensionParentheses.Read(target.Display);
        // Written but unreadable is Incomplete, not Failed: the sheet may have changed, so the
        // handle stays on the receipt.
        if (!after.IsMeasured)
        {
            return new ToolReceipt(ToolStatus.Incomplete,
                $"{Tool}: '{request.DimensionId}' was written but does not read its parentheses back " +
                $"({after.Describe()})", Nothing, [handle], null, Nothing, [after.Describe()], Members,
                clock.ElapsedMilliseconds);
        }

        if (!after.Value)
        {
            return ToolReceipt.Failed(
                $"{Tool}: '{request.DimensionId}' still prints without parentheses after " +
                $"ShowParenthesis was set, so the sheet does not draw it as a reference dimension{driven}",
                clock.ElapsedMilliseconds, Members);
        }

        return new ToolReceipt(ToolStatus.Ok,
            $"marked '{request.DimensionId}' as a reference dimension — it now prints in parentheses{driven}",
            Nothing, [handle], ComMembers: Members, ElapsedMs: clock.ElapsedMilliseconds);
    }

    /// <summary>
    /// Verify resolves the dimension again from the request, so a dimension deleted since execution
    /// reads as unverified, not as a failure.
    /// </summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // The flag on the dimension the host hands back must say what execution wrote.
        var target = Resolve(context, request);
        if (target.Display is null)
        {
            return receipt.Unverified($"'{request.DimensionId}' is not on the sheet any more ({target.Refusal})");
        }

        var flag = DimensionParentheses.Read(target.Display);
        if (!flag.IsMeasured)
        {
            return receipt.Unverified(flag.Describe());
        }

        if (!flag.Value)
        {
            return receipt.Unverified(
                $"'{request.DimensionId}' reads back without parentheses, so the sheet does not draw it as a " +
                "reference dimension");
        }

        // Only a measured true flag adds the read-back note; every other path leaves the receipt
        // unverified.
        return receipt with { Message = receipt.Message + " — read back: in parentheses" };
    }

    /// <summary>
    /// Finds the dimension by the posted id, full name and owner view, together with the dimension
    /// it displays (null when that cannot be read).
    /// </summary>
    private static ReferenceTarget Resolve(ToolContext context, DrawingEditRequest request)
    {
        var lookup = DrawingDocumentProbe.ResolveDimension(context.Drawing, request.DimensionId,
            request.DimensionFullName, request.DimensionOwnerView);
        if (lookup.Dimension is not { } display)
        {
            return new ReferenceTarget(null, null,
                $"RC-NO-ENTITY: {Tool}: no dimension with id " +
                $"'{request.DimensionId}' is on this sheet ({lookup.Error})");
        }

        // A failed read of the underlying dimension leaves Dimension null without a refusal; only
        // the driven-state wording in messages depends on it.
        var dimension = ComRead.Attempt("IDisplayDimension.GetDimension2",
            () => display.GetDimension2(PrimaryDimension));
        return new ReferenceTarget(display, dimension.Value, null);
    }

    /// <summary>
    /// The dimension's driven state in words, appended to the message. Empty when unmeasured.
    /// </summary>
    private static string DrivenContext(IDimension? dimension)
    {
        // No dimension and an unreadable driven state both give an empty suffix, so messages never
        // claim a driven state nobody read.
        if (dimension is null)
        {
            return "";
        }

        var state = ComRead.Attempt("IDimension.DrivenState", () => dimension.DrivenState);
        return state.IsMeasured ? $"; it reads as {Describe(state.Value)}" : "";
    }

    /// <summary>
    /// Any value other than driven or driving, including one read from a newer enum, gets the
    /// unknown wording instead of an exception.
    /// </summary>
    private static string Describe(int drivenState) => drivenState switch
    {
        (int)swDimensionDrivenState_e.swDimensionDriven => "driven by the model",
        (int)swDimensionDrivenState_e.swDimensionDriving => "driving the model",
        _ => "of unknown driven state",
    };

    private static readonly string[] Nothing = [];

    /// <summary>The COM members this tool is about to call.</summary>
    private static readonly string[] Members =
    [
        "IDisplayDimension.ShowParenthesis",
        "IDisplayDimension.GetDimension2",
        "IDimension.DrivenState",
    ];

    private sealed record ReferenceTarget(IDisplayDimension? Display, IDimension? Dimension, string? Refusal);

    public ToolSpec Spec { get; } = new(
        "mark_reference",
        "Mark an existing dimension as a reference dimension — printed in parentheses, which is how a " +
            "drafter reads a dimension that states a size instead of controlling it. Send the dimensionId " +
            "from the snapshot.",
        ToolCategory.Dimension,
        EditToolKind.Annotation,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        Nothing,
        20_000,
        Undo: ToolUndo.RestoreBeforeState);
}
