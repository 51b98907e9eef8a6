namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Orders screenshot view names so the views that best show a part's shape come first.
/// </summary>
public static class ScreenshotViewPriority
{
    // Isometric = the view a solid's shape is judged from first.
    // Front/top/right are the views that settle thickness and placement.
    public static readonly IReadOnlyList<string> ShapeJudgingOrder = new[]
    {
        "isometric", "right", "front", "top", "left", "back", "bottom"
    };

    // Lower = judged first. A name matching none is ranked after everything, in
    // caller order (a stable sort keeps the caller's sequence among ties).
    public static int RankOf(string? viewName)
    {
        if (string.IsNullOrWhiteSpace(viewName)) return ShapeJudgingOrder.Count;
        for (int i = 0; i < ShapeJudgingOrder.Count; i++)
        {
            // Substring match, first hit in list order wins: "top_left" ranks as "left" (4) only
            // if nothing earlier matches; here "left" precedes "top"? No: "top" is index 3, so
            // "top_left" ranks 3.
            if (viewName.Contains(ShapeJudgingOrder[i], StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return ShapeJudgingOrder.Count;
    }

    // The `count` highest-ranked views, in ranking order.
    public static IReadOnlyList<string> HighestRanked(int count)
        => ShapeJudgingOrder.Take(Math.Max(0, count)).ToArray();
}
