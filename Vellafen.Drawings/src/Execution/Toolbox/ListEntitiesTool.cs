using System.Diagnostics;
using System.Text.Json;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// <c>list_entities</c> (<see cref="ToolCategory.Read"/>): inventory one view's visible entities so
/// the author has an <c>entityId</c> before <c>add_leader_note</c>. The walk goes through
/// <see cref="EntityResolver"/>; on an assembly view the component narrows the list to that
/// component.
/// </summary>
internal sealed class ListEntitiesTool : IDrawingTool
{
    private const string Tool = "list_entities";

    /// <summary>
    /// Precondition and Execute resolve the view the same way, so a request refused here is also
    /// refused at execution if the sheet has not changed in between.
    /// </summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request) =>
        ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, request.Component)
            .Refusal;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var clock = Stopwatch.StartNew();
        var target = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, request.Component);
        // Execution resolves again instead of trusting the precondition, since the view or
        // component may have gone between the two calls.
        if (target.Refusal is not null)
        {
            return ToolReceipt.Refused(target.Refusal, clock.ElapsedMilliseconds);
        }

        // The walk stops at 400 entities; the listing shows only what the walk returned.
        var walk = EntityResolver.Walk(target.View!, request.ViewName, target.Component,
            EntityResolver.EntityType(request.EntityKind), 400);
        if (walk.Diagnostic is not null)
        {
            return ToolReceipt.Failed($"{Tool}: {walk.Diagnostic}", clock.ElapsedMilliseconds, Members);
        }

        // Reads only, so the receipt names no handles and no changed objects.
        return new ToolReceipt(ToolStatus.Ok, EntityListing.Render(walk), [], [],
            ComMembers: Members, ElapsedMs: clock.ElapsedMilliseconds);
    }

    private static readonly string[] Members = ["IView.GetVisibleEntities2"];

    public ToolSpec Spec { get; } = new(
        "list_entities",
        "List the visible edges (or vertices, faces) of ONE view with stable ids for add_leader_note's "
            + "entityId — curve type, length, owning component and feature. Reads only; nothing on the "
            + "sheet changes. On an assembly view, component narrows the list to that component.",
        ToolCategory.Read,
        EditToolKind.Layout,
        ToolHops.QaAuto | ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        ["VisibleEntitiesWalk"],
        30_000,
        Undo: ToolUndo.None);

    /// <summary>A read changes nothing, so there is nothing to verify: the receipt stands.</summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt) => receipt;
}
