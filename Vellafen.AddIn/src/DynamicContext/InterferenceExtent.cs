using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
///     How large a spotted interference region is, in millimeters. It reports the bounding box
///     converted from the handler's meters, and the box's extent along each axis.
/// </summary>
internal static class InterferenceExtent
{
    internal const string BoundingBoxKey = "boundingBoxMm";
    internal const string ClashExtentKey = "clashExtentMm";

    /// <summary>
    ///     The bounding box and its per-axis extent in millimeters, or null when no box can be
    ///     converted.
    /// </summary>
    /// <param name="bodyBoxMeters">The six-double bounding box, in meters.</param>
    internal static Dictionary<string, object>? FromBodyBoxMeters(double[]? bodyBoxMeters)
    {
        // Null comes back whenever the meter box cannot be converted, and the caller then reports
        // no extent.
        var box = ComponentTransform.BoxMmFromMeters(null, bodyBoxMeters);
        if (box == null)
        {
            return null;
        }

        // Extent along x, y and z, in the box's own axis order
        var longestEdge = MeasurementPrecision.LengthMm(box[3] - box[0]);
        // Each extent is a maximum minus a minimum coordinate. For example, the box [0, 0, 0, 10,
        // 5, 2] gives 10, 5 and 2.
        var middleEdge = MeasurementPrecision.LengthMm(box[4] - box[1]);
        var shortestEdge = MeasurementPrecision.LengthMm(box[5] - box[2]);

        // The keys are the constants above, so readers can look them up without repeating the
        // strings.
        return new Dictionary<string, object>
        {
            [BoundingBoxKey] = box,
            [ClashExtentKey] = new Dictionary<string, object>
            {
                ["xMm"] = longestEdge,
                ["yMm"] = middleEdge,
                ["zMm"] = shortestEdge
            }
        };
    }
}
