using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// One line summarising an entity walk: the total, the count per curve kind, how many
/// entities were not walked, and what could not be read.
/// </summary>
internal static class EdgeCensus
{
    public static string Of(EntityWalk walk)
    {
        // Example: three lines and one arc with two not walked gives "5 visible edge(s): 3 line, 1
        // arc, 2 not walked", where the kind word comes from the walk.
        string line = $"{walk.Total} visible {walk.Kind}(s)";
        // Entities without a curve are grouped under one label. Groups are listed by count
        // descending, with ties broken by name ordinally so the line is stable.
        string shapes = string.Join(", ", walk.Entities
            .GroupBy(entity => entity.Curve ?? UnreadCurve, StringComparer.Ordinal)
            .OrderByDescending(static shape => shape.Count())
            .ThenBy(static shape => shape.Key, StringComparer.Ordinal)
            .Select(static shape => $"{shape.Count()} {shape.Key}"));
        if (shapes.Length > 0) line += ": " + shapes;
        if (walk.Unlisted > 0) line += $", {walk.Unlisted} not walked";
        return walk.Unread.Count == 0 ? line : line + " — " + string.Join("; ", walk.Unread);
    }

    private const string UnreadCurve = "unread curve";
}
