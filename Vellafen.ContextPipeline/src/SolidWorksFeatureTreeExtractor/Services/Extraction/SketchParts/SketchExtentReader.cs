/*
 * Measures how far a sketch's points spread along X and Y and stores both spans in millimetres,
 * with a flag saying only points were measured.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;

internal static class SketchExtentReader
{
    private const double MetresToMm = 1000.0;

    // Points only — coordinate spans stand in for the unavailable segment
    // geometry, so the extent is labelled to mean what it measures.
    internal static void Read(IDictionary<string, object?> properties, ISketch sketch)
    {
        // An unreadable or empty point list writes nothing.
        if (ComInteropHelpers.SafeInvokeObject(sketch, "GetSketchPoints2") is not object[] points
            || points.Length == 0)
        {
            return;
        }

        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        var seen = 0;

        foreach (var candidate in points)
        {
            if (candidate is not ISketchPoint point)
            {
                continue;
            }

            try
            {
                minX = System.Math.Min(minX, point.X);
                maxX = System.Math.Max(maxX, point.X);
                minY = System.Math.Min(minY, point.Y);
                maxY = System.Math.Max(maxY, point.Y);
                seen++;
            }
            catch
            {
                // One failed coordinate read abandons the whole extent rather than report a span
                // from part of the points.
                return;
            }
        }

        if (seen == 0)
        {
            return;
        }

        // For example X from -0.01 m to 0.025 m spans 0.035 m, times 1000 gives 35 mm, rounded to
        // 4 decimal places.
        properties["sketchExtentXMm"] = System.Math.Round((maxX - minX) * MetresToMm, 4);
        properties["sketchExtentYMm"] = System.Math.Round((maxY - minY) * MetresToMm, 4);
        properties["sketchExtentSpansPointsOnly"] = true;
    }
}
