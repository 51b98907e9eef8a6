namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Folds a topology snapshot's faces into one spatial summary per owning feature (per component in
/// an assembly): the union of the faces' boxes, its centre, and the bodies the feature touches.
/// </summary>
public static class FeatureSpatialIndex
{
    /// <summary>
    /// Where one feature's faces lie, in mm. <see cref="PosSource"/> says what the position was read
    /// from: "box" (the faces' boxes) or "pointOnFace" (points on the faces, when no box was read).
    /// </summary>
    public sealed record FeatureSpatialSummary(
        string? FeatureName,
        string? ComponentName,
        string PosSource,
        double[] CentroidMm,
        double[] BoxMm,
        bool BoxMmIsUpperBound,
        IReadOnlyList<int> BodyIndices,
        int FaceCount)
    {
        /// <summary>The body the feature's faces lie on, when they all lie on one named body; null otherwise.</summary>
        public string? BodyName { get; init; }
    }

    public static IReadOnlyList<FeatureSpatialSummary> Aggregate(IEnumerable<FaceTopologyInfo> faces) =>
        faces
            .GroupBy(f => (Feature: f.OwningFeatureName ?? "", Component: f.OwningComponentName ?? ""))
            .Select(Summarize)
            .Where(s => s is not null)
            .Select(s => s!)
            .ToList();

    private static FeatureSpatialSummary? Summarize(IGrouping<(string Feature, string Component), FaceTopologyInfo> group)
    {
        var faces = group.ToList();
        var boxes = faces.Where(f => f.BoxMm is { Length: 6 }).Select(f => f.BoxMm).ToList();
        double[] box;
        string source;
        if (boxes.Count > 0)
        {
            box = new double[6];
            for (int i = 0; i < 3; i++)
            {
                box[i] = boxes.Min(b => b[i]);
                box[i + 3] = boxes.Max(b => b[i + 3]);
            }
            source = "box";
        }
        else
        {
            var points = faces.Where(f => f.PointOnFaceMm is { Length: >= 3 }).Select(f => f.PointOnFaceMm).ToList();
            if (points.Count == 0) return null;
            box = new double[6];
            for (int i = 0; i < 3; i++)
            {
                box[i] = points.Min(p => p[i]);
                box[i + 3] = points.Max(p => p[i]);
            }
            source = "pointOnFace";
        }

        var centroid = new[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
        return new FeatureSpatialSummary(
            group.Key.Feature.Length > 0 ? group.Key.Feature : null,
            group.Key.Component.Length > 0 ? group.Key.Component : null,
            source,
            centroid,
            box,
            boxes.Count == 0 || faces.Any(f => f.BoxMmIsUpperBound == true),
            faces.Select(f => f.BodyIndex).Distinct().OrderBy(i => i).ToList(),
            faces.Count)
        {
            BodyName = faces.Select(f => f.BodyName).Distinct().ToList() is [{ Length: > 0 } only] ? only : null,
        };
    }
}
