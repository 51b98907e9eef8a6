using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The circular edge a tool works on, and the reason there is none when there is not one.
/// </summary>
internal sealed record CircularEdgeTarget(VisibleEntity Edge, string Refusal)
{
    /// <summary>Resolve the circular edge, or say why none was resolved this turn.</summary>
    /// <remarks>
    /// An addressed entity is looked up directly; otherwise the view's longest circular edge is taken.
    /// </remarks>
    public static CircularEdgeTarget Resolve(ToolContext context, string tool, DrawingEditRequest request)
    {
        // A view or component that cannot be resolved ends the lookup before any edges are walked.
        var host = ViewTarget.Resolve(context.Drawing, tool, request.ViewName, request.Component, false);
        if (host.Refusal != null) return new CircularEdgeTarget(null, host.Refusal);

        // The walk stops after 400 edges, so on a very dense view the longest circle may lie
        // beyond the ones seen.
        var walk = EntityResolver.Walk(host.View, request.ViewName, host.Component, swViewEntityType_e.swViewEntityType_Edge, 400);
        if (walk.Diagnostic != null) return new CircularEdgeTarget(null, $"{tool}: {walk.Diagnostic}");

        // An explicit entity id takes precedence; with one given, the longest-circle fallback is
        // never tried, even when the lookup fails.
        if (request.EntityId != null)
        {
            var operand = EntityOperands.Parse(tool, request.EntityId, request.ViewName, out var refusal);
            if (operand is null) return new CircularEdgeTarget(null, refusal);
            var match = EntityOperands.Find(tool, walk, operand.Value);
            return new CircularEdgeTarget(match.Entity, match.Refusal);
        }

        // Only curves named exactly "circle" count, compared case-sensitively; the longest is
        // chosen so the outer rim wins over small holes.
        var edge = EntityResolver.LongestFirst([..walk.Entities.Where(static entity => string.Equals(entity.Curve, "circle", StringComparison.Ordinal))]).FirstOrDefault();
        if (edge is null)
            return new CircularEdgeTarget(null,
                "RC-NO-ENTITY: " +
                tool + ": " + $"'{walk.View}' shows no circular " +
                (request.Component == null ? "edge" : "edge of '" + request.Component + "'") +
                " with a readable length — " + EdgeCensus.Of(walk));
        return new CircularEdgeTarget(edge, null);
    }
}
