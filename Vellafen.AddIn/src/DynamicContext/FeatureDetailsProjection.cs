using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The parameters the extractor read onto a feature node, projected into the reply of
/// <c>get_feature_details</c> and into the short "key=value" facts a snapshot or a RAG chunk carries.
/// Lengths are reported in millimetres and angles in degrees; a parameter that was not read is left out.
/// </summary>
internal static class FeatureDetailsProjection
{
    /// <summary>
    /// The details reply: name, pid and type, the suppression state when it was readable, the typed
    /// parameters, the raw extracted properties and the reads that failed on the node.
    /// </summary>
    internal static Dictionary<string, object?> Build(FeatureTreeNode node, string pid, string typeName, bool? isSuppressed)
    {
        var result = new Dictionary<string, object?>
        {
            ["name"] = node.Name,
            ["pid"] = pid,
            ["typeName"] = typeName,
        };
        // An unreadable suppression state is omitted rather than reported false.
        if (isSuppressed is bool suppressed)
            result["isSuppressed"] = suppressed;

        var parameters = Parameters(node);
        if (parameters.Count > 0)
            result["parameters"] = parameters;
        if (node.Properties is { Count: > 0 })
            result["properties"] = node.Properties;
        if (node.ReadFaults is { Count: > 0 } faults)
            result["unreadableParameters"] = faults.Select(f => f.Scope + ": " + f.Error).ToList();
        return result;
    }

    /// <summary>The node's typed parameters as "key=value" facts, in the order they are projected.</summary>
    internal static List<string> DescribeParameters(FeatureTreeNode node) =>
        Parameters(node)
            .Select(kv => kv.Key + "=" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture))
            .ToList();

    private static Dictionary<string, object?> Parameters(FeatureTreeNode node)
    {
        var p = new Dictionary<string, object?>();
        if (node.Extrude is { } extrude)
            AddExtrude(p, extrude.ForwardDepthMeters, extrude.ForwardEndConditionName,
                extrude.ReverseDepthMeters, extrude.ReverseEndConditionName, extrude.BothDirections == true);
        switch (node.CutExtrude)
        {
            case CutExtrudeParameters cut:
                AddExtrude(p, cut.ForwardDepthMeters, cut.ForwardEndConditionName,
                    cut.ReverseDepthMeters, cut.ReverseEndConditionName, cut.ReverseDepthMeters > 0);
                if (cut.FlipSideToCut) p["flipSideToCut"] = true;
                break;
            case ExtrudeParameters cutExtrude:
                AddExtrude(p, cutExtrude.ForwardDepthMeters, cutExtrude.ForwardEndConditionName,
                    cutExtrude.ReverseDepthMeters, cutExtrude.ReverseEndConditionName, cutExtrude.BothDirections == true);
                if (cutExtrude.FlipSideToCut == true) p["flipSideToCut"] = true;
                break;
        }
        if (node.Fillet is { } fillet)
        {
            p["radiusMm"] = Mm(fillet.DefaultRadiusMeters);
            if (fillet.Radius2Meters is double r2) p["radius2Mm"] = Mm(r2);
            if (!string.IsNullOrWhiteSpace(fillet.FilletTypeName)) p["filletType"] = fillet.FilletTypeName;
            p["itemCount"] = fillet.ItemCount;
        }
        if (node.Chamfer is { } chamfer)
        {
            if (!string.IsNullOrWhiteSpace(chamfer.ChamferTypeName)) p["chamferType"] = chamfer.ChamferTypeName;
            p["distanceMm"] = Mm(chamfer.Distance1Meters);
            if (chamfer.Distance2Meters is double d2) p["distance2Mm"] = Mm(d2);
            if (chamfer.AngleDegrees is double angle) p["angleDeg"] = Math.Round(angle, 4);
            p["itemCount"] = chamfer.ItemCount;
        }
        if (node.Rib is { } rib)
        {
            if (rib.ThicknessMeters is double t) p["thicknessMm"] = Mm(t);
            if (!string.IsNullOrWhiteSpace(rib.SideName)) p["side"] = rib.SideName;
        }
        if (node.ReferencePlane is { } plane)
        {
            if (!string.IsNullOrWhiteSpace(plane.PlaneTypeName)) p["planeType"] = plane.PlaneTypeName;
            if (plane.OffsetDistanceMeters is double offset) p["offsetMm"] = Mm(offset);
            if (plane.AngleDegrees is double angle) p["angleDeg"] = Math.Round(angle, 4);
        }
        return p;
    }

    private static void AddExtrude(Dictionary<string, object?> p, double forwardM, string forwardEnd,
        double reverseM, string reverseEnd, bool bothDirections)
    {
        p["depthMm"] = Mm(forwardM);
        if (!string.IsNullOrWhiteSpace(forwardEnd)) p["endCondition"] = forwardEnd;
        if (bothDirections)
        {
            p["reverseDepthMm"] = Mm(reverseM);
            if (!string.IsNullOrWhiteSpace(reverseEnd)) p["reverseEndCondition"] = reverseEnd;
        }
    }

    private static double Mm(double meters) => Math.Round(meters * 1000.0, 4);
}
