using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Finds the edge a direction phrase ("top front", "left") points at: every edge of the walked bodies
/// is scored by how far its midpoint lies along the requested directions, after the edge-type and
/// position filters. The edges come from the shared topology walk, so a component's edges are already
/// in assembly space and in the assembly's context.
/// </summary>
internal static class GeometryEdgeLocator
{
    /// <summary>One located edge; coordinates are in metres.</summary>
    internal sealed class EdgeHit
    {
        /// <summary>The edge entity as the walk returned it (in the assembly's context for a component's edge).</summary>
        public object PartEdgeRaw { get; init; } = null!;
        public IComponent2? Component { get; init; }
        public double MidX { get; init; }
        public double MidY { get; init; }
        public double MidZ { get; init; }
        public bool IsSharp { get; init; }
        public bool IsArc { get; init; }
        public bool IsClosedLoop { get; init; }
        public double? RadiusM { get; init; }
    }

    /// <summary>
    /// Parses a direction phrase of one or more words (top, bottom, front, back, left, right, or a signed
    /// axis) into unit vectors; any unknown word rejects the whole phrase.
    /// </summary>
    internal static bool TryParseDirection(string direction, out List<double[]> vectors, out string? error)
    {
        vectors = new List<double[]>();
        error = null;
        foreach (var word in (direction ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TryDirectionVector(word, out var v))
            {
                error = $"Unknown direction '{word}'. Valid: top, bottom, front, back, left, right (combine with space, e.g. 'top front right').";
                vectors.Clear();
                return false;
            }
            vectors.Add(v);
        }
        if (vectors.Count == 0)
        {
            error = "direction is required.";
            return false;
        }
        return true;
    }

    /// <summary>One direction word as a unit vector: front +Z, top +Y, right +X.</summary>
    internal static bool TryDirectionVector(string word, out double[] vector)
    {
        if (AxisToken.TrySigned(word, out var d))
        {
            vector = new[] { d.X, d.Y, d.Z };
            return true;
        }
        vector = Array.Empty<double>();
        return false;
    }

    /// <summary>The edge a remembered pid still names on the live model, or null.</summary>
    internal static EdgeHit? FindByPid(IModelDoc2 doc, string? pid)
    {
        if (string.IsNullOrWhiteSpace(pid)) return null;
        var snapshot = BodyTopologyHelper.Capture(doc);
        var edge = snapshot.Edges.FirstOrDefault(e => string.Equals(e.Pid, pid, StringComparison.Ordinal));
        return edge is null ? null : ToHit(edge, null);
    }

    /// <summary>
    /// The best edge of a part. <paramref name="scanned"/> counts the edges looked at before filtering,
    /// so zero means there was nothing to search.
    /// </summary>
    internal static EdgeHit? FindBestEdge(
        IPartDoc part,
        List<double[]> targets,
        string? edgeType,
        ApproximatePositionFilter filter,
        out int scanned,
        IComponent2? component = null,
        bool preferSharp = true)
    {
        var snapshot = BodyTopologyHelper.Capture((IModelDoc2)part);
        return Best(snapshot.Edges, targets, edgeType, filter, preferSharp, out scanned, component);
    }

    /// <summary>
    /// The best edge of an assembly, optionally only among one component's bodies.
    /// <paramref name="explain"/> says what to correct when nothing was found.
    /// </summary>
    internal static EdgeHit? FindBestEdgeInAssembly(
        IModelDoc2 doc,
        string? componentPath,
        List<double[]> targets,
        string? edgeType,
        ApproximatePositionFilter filter,
        out int scanned,
        out string? explain,
        bool preferSharp = true)
    {
        explain = null;
        var scope = new BodyTopologyScope(string.IsNullOrWhiteSpace(componentPath) ? null : componentPath!.Trim(), null, null);
        var snapshot = BodyTopologyHelper.Capture(doc, scope);
        var hit = Best(snapshot.Edges, targets, edgeType, filter, preferSharp, out scanned, null);
        if (hit is null)
        {
            if (scope.ScopesComponents && snapshot.WalkedComponents.Count == 0)
                explain = $"No component named '{componentPath}' contributed geometry. Use an instance name from list_components().";
            else if (snapshot.SkippedComponents.Count > 0)
                explain = "Skipped components: " + string.Join(", ", snapshot.SkippedComponents) + ".";
        }
        return hit;
    }

    /// <summary>
    /// The edge's counterpart in the assembly's context: an edge that already belongs to a component
    /// of the assembly is returned as it is; a part-space edge is mapped through the component.
    /// </summary>
    internal static object? TryGetAssemblyCorresponding(IComponent2 component, object edge)
    {
        if (edge is null) return null;
        try
        {
            if (edge is IEntity entity && entity.GetComponent() is not null) return edge;
        }
        catch { }
        return ComponentTransform.TryGetCorrespondingEntity(component, edge);
    }

    private static EdgeHit? Best(
        IReadOnlyList<EdgeTopologyInfo> edges,
        List<double[]> targets,
        string? edgeType,
        ApproximatePositionFilter filter,
        bool preferSharp,
        out int scanned,
        IComponent2? component)
    {
        scanned = 0;
        EdgeTopologyInfo? best = null;
        double bestScore = double.MinValue;
        bool bestSharp = false;
        foreach (var edge in edges)
        {
            scanned++;
            if (edge.Entity is null || PointOf(edge) is not { Length: >= 3 } mid) continue;
            if (!MatchesType(edge.Type, edgeType)) continue;
            double x = mid[0] / 1000.0, y = mid[1] / 1000.0, z = mid[2] / 1000.0;
            if (!filter.Accepts(x, y, z)) continue;

            // Each word of a combined direction pulls toward its own axis; the highest total wins.
            double score = 0;
            foreach (var dv in targets)
                score += x * dv[0] + y * dv[1] + z * dv[2];

            // With preferSharp a sharp edge always beats a blended one; among equals the score decides,
            // and on a tie the first edge met keeps the win.
            bool sharp = preferSharp && edge.IsSharp;
            if (best is null || (sharp && !bestSharp) || (sharp == bestSharp && score > bestScore))
            {
                best = edge;
                bestScore = score;
                bestSharp = sharp;
            }
        }
        return best is null ? null : ToHit(best, component);
    }

    private static bool MatchesType(string type, string? edgeType)
    {
        var wanted = (edgeType ?? "any").Trim().ToLowerInvariant();
        return wanted switch
        {
            "" or "any" => true,
            "line" or "linear" or "straight" => type == "line",
            "arc" => type == "arc",
            "circle" or "circular" => type == "circle",
            "curved" or "curve" => type is "arc" or "circle",
            _ => string.Equals(type, wanted, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>Where an edge is, in mm: a closed circle at its centre, every other edge at the midpoint of its curve.</summary>
    private static double[] PointOf(EdgeTopologyInfo edge) =>
        edge.Type == "circle" && edge.CenterMm is { Length: >= 3 } centre ? centre : edge.MidpointMm;

    private static EdgeHit ToHit(EdgeTopologyInfo edge, IComponent2? component)
    {
        IComponent2? owner = component;
        if (owner is null)
        {
            try { owner = (edge.Entity as IEntity)?.GetComponent() as IComponent2; } catch { }
        }
        var mid = PointOf(edge);
        return new EdgeHit
        {
            PartEdgeRaw = edge.Entity,
            Component = owner,
            MidX = mid.Length >= 3 ? mid[0] / 1000.0 : 0,
            MidY = mid.Length >= 3 ? mid[1] / 1000.0 : 0,
            MidZ = mid.Length >= 3 ? mid[2] / 1000.0 : 0,
            IsSharp = edge.IsSharp,
            IsArc = edge.Type == "arc",
            IsClosedLoop = edge.Type == "circle",
            RadiusM = edge.RadiusMm / 1000.0,
        };
    }
}
