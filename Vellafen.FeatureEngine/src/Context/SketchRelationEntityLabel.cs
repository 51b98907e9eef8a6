using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Human labels for the entities a sketch relation binds — "Line1",
/// "Line2 (construction)". Reads only; never throws.
/// </summary>
public static class SketchRelationEntityLabel
{
    /// <summary>
    /// Labels one entity of <c>ISketchRelation.GetEntities()</c>: segments by
    /// name, points by position in mm; construction segments are flagged.
    /// Anything unreadable yields <c>""</c>.
    /// </summary>
    public static string Describe(object? entity)
    {
        if (entity is null)
        {
            return "";
        }

        try
        {
            if (entity is ISketchSegment segment)
            {
                return DescribeSegment(segment);
            }

            if (entity is ISketchPoint point)
            {
                // Invariant culture keeps the decimal point stable. For example, X = 0.0125 m
                // prints as 12.5.
                return string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Point({0:F1},{1:F1})mm",
                    UnitConvert.MetersToMm(point.X),
                    UnitConvert.MetersToMm(point.Y));
            }
        }
        catch
        {
            // A value that will not interrogate as a segment/point is not a labelled entity.
        }

        return "";
    }

    private static string DescribeSegment(ISketchSegment segment)
    {
        string name;
        try { name = segment.GetName() ?? ""; }
        catch { name = ""; }

        // An empty or unreadable name falls back to the entity id label.
        if (name.Length == 0)
        {
            name = SegmentIdLabel(segment);
        }

        bool construction;
        // If the construction flag will not read, the bare name is returned unflagged rather than
        // dropped.
        try { construction = segment.ConstructionGeometry; }
        catch { return name; }

        return construction ? name + " (construction)" : name;
    }

    private static string SegmentIdLabel(ISketchSegment segment)
    {
        string? number;
        try { number = SketchEntityId.NumberOf(segment); }
        catch { return "segment"; }

        // A null number gives the plain "segment" label, with no id.
        return number is null ? "segment" : $"segment#{number}";
    }
}
