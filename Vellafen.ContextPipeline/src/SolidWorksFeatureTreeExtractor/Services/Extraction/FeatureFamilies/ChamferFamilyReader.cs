/*
 * Builds a ChamferParameters record for the node from the feature's chamfer definition, or leaves
 * null when the definition is not a chamfer. Extract reads leg distances through Leg, where 0
 * means "no usable value", and reads optional values through Positive, where null means the same.
 * If the first distance is still 0, or an angle-distance chamfer has no angle,
 * ApplyDimensionFallback walks the feature's display dimensions to fill the missing values. The
 * raw type code is kept and is also mapped to a readable name.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>Reads a chamfer's edge/vertex leg distances and, for angle-distance chamfers, the angle.</summary>
internal sealed class ChamferFamilyReader : IFeatureFamilyReader
{
    private const string FamilyMarker = "Chamfer";
    /// <summary>
    /// Member names are passed as strings to the late-bound ComInteropHelpers calls, so nameof
    /// keeps them tied to the interop interface.
    /// </summary>
    private const string EdgeLeg = nameof(IChamferFeatureData2.GetEdgeChamferDistance);
    private const string VertexLeg = nameof(IChamferFeatureData2.GetVertexChamferDistance);

    // swFeatureChamferType_e values.
    private const int SwChamferAngleDistance = 1;
    private const int SwChamferDistanceDistance = 2;
    private const int SwChamferVertex = 3;
    private const int SwChamferEqualDistance = 16;

    public void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references)
    {
        node.Chamfer = ComReadGuard.Read(node, FamilyMarker, () => Extract(feature));
    }

    private static ChamferParameters Extract(IFeature feat)
    {
        // Any definition that is not an IChamferFeatureData2 casts to null here, and the node then
        // gets no chamfer parameters.
        var chamferDef = ComReleaseScope.Own<object>(feat.GetDefinition()) as IChamferFeatureData2;
        if (chamferDef is null)
        {
            return null;
        }

        var ct = chamferDef.Type;
        var itemCount = chamferDef.GetEdgeCount();
        // Only vertex chamfers try vertex leg 0. Other types, and a vertex chamfer whose vertex
        // leg reads as 0, fall through to edge leg 0.
        var d1 = ct == SwChamferVertex ? Leg(chamferDef, VertexLeg, 0) : 0;
        if (d1 == 0)
        {
            d1 = Leg(chamferDef, EdgeLeg, 0);
        }

        // Positive turns a zero or negative angle into null, so such an angle counts as missing
        // and triggers the dimension fallback below.
        var angle = ct == SwChamferAngleDistance
            ? Positive(ComInteropHelpers.SafeGetPropertyDouble(chamferDef, "EdgeChamferAngle"))
            : null;
        double? d2 = null;
        double? d3 = null;
        // Vertex chamfers fill legs 1 and 2 from vertex distances. Distance-distance and
        // equal-distance chamfers fill only leg 1 from edge distances. Angle-distance chamfers
        // leave both null.
        if (ct == SwChamferVertex)
        {
            d2 = Positive(Leg(chamferDef, VertexLeg, 1));
            d3 = Positive(Leg(chamferDef, VertexLeg, 2));
        }
        else if (ct == SwChamferDistanceDistance || ct == SwChamferEqualDistance)
        {
            d2 = Positive(Leg(chamferDef, EdgeLeg, 1));
        }

        if (d1 == 0 || (ct == SwChamferAngleDistance && angle is null))
        {
            ApplyDimensionFallback(feat, ct, ref d1, ref angle);
        }

        // If the angle is still missing after the fallback, a warning is logged but the parameters
        // are still returned.
        if (ct == SwChamferAngleDistance && angle is null)
        {
            StaticLogger.LogWarning("Could not read the angle of an angle-distance chamfer. Distance={Distance}, ItemCount={ItemCount}", d1, itemCount);
        }

        return new ChamferParameters
        {
            ChamferType = ct,
            ChamferTypeName = GetChamferTypeName(ct),
            Distance1Meters = d1,
            Distance2Meters = d2,
            Distance3Meters = d3,
            AngleRadians = angle,
            AngleDegrees = angle is > 0 ? UnitConvert.RadiansToDegrees(angle.Value) : null,
            ItemCount = itemCount,
            TangentPropagation = ComInteropHelpers.SafeInvokeBool(chamferDef, nameof(IChamferFeatureData2.TangentPropagation))
        };
    }

    /// <summary>
    /// A null or non-positive result becomes 0. For example, an unreadable leg gives null, then
    /// null from Positive, then 0 here.
    /// </summary>
    private static double Leg(IChamferFeatureData2 chamferDef, string member, int leg)
        => Positive(ComInteropHelpers.SafeInvokeDouble(chamferDef, member, leg)).GetValueOrDefault();

    private static double? Positive(double? value) => value is > 0 ? value : null;

    /// <summary>
    /// Fills only what is still missing. The first dimension whose name contains "Distance" sets
    /// distance1 while it is 0. An "Angle" dimension sets the angle only for angle-distance
    /// chamfers that have none yet. The inner try lets one bad dimension be skipped without ending
    /// the walk. The outer try covers failures in fetching the first or next dimension.
    /// </summary>
    private static void ApplyDimensionFallback(IFeature feat, int chamferType, ref double distance1, ref double? angle)
    {
        try
        {
            // The walk stops when the next dimension is null or is not an IDisplayDimension.
            for (var disp = ComReleaseScope.Own<object>(feat.GetFirstDisplayDimension()) as IDisplayDimension; disp != null; disp = ComReleaseScope.Own<object>(feat.GetNextDisplayDimension(disp)) as IDisplayDimension)
            {
                try
                {
                    var name = ComInteropHelpers.SafeInvokeObject(disp, "GetNameForSelection") as string;
                    var value = SketchExtractor.TryReadDimensionSystemValue(disp);
                    if (value.HasValue && !string.IsNullOrEmpty(name))
                    {
                        if (name.Contains("Distance", StringComparison.OrdinalIgnoreCase) && distance1 == 0)
                        {
                            distance1 = value.Value;
                            StaticLogger.LogDebug("Chamfer distance from dimension {Name}: {Distance} m", name, distance1);
                        }
                        else if (name.Contains("Angle", StringComparison.OrdinalIgnoreCase) && !angle.HasValue && chamferType == SwChamferAngleDistance)
                        {
                            angle = value.Value;
                            StaticLogger.LogDebug("Chamfer angle from dimension {Name}: {Angle} rad", name, angle);
                        }
                    }
                }
                catch (Exception exception)
                {
                    StaticLogger.LogDebug(exception, "Failed to process a chamfer dimension");
                }
            }
        }
        catch (Exception exception)
        {
            StaticLogger.LogDebug(exception, "Failed to extract from feature parameters/dimensions");
        }
    }

    /// <summary>
    /// Codes outside the four named constants render with their number, for example 5 gives
    /// "Unknown(5)".
    /// </summary>
    private static string GetChamferTypeName(int type) => type switch
    {
        SwChamferAngleDistance => "AngleDistance",
        SwChamferDistanceDistance => "DistanceDistance",
        SwChamferVertex => "Vertex",
        SwChamferEqualDistance => "EqualDistance",
        _ => $"Unknown({type})"
    };
}
