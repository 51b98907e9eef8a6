namespace Vellafen.Drawings.Execution;

// The result of reading a sketch in a view: how it is seen, and the list read under it.
internal sealed record SketchReading(SketchSight Sight, IReadOnlyList<string> Under)
{
    /// <summary>
    /// Shared instances with empty lists, for readings that have nothing under them.
    /// </summary>
    public static readonly SketchReading Drawn = new(SketchSight.Shown, Array.Empty<string>());
    public static readonly SketchReading NotDrawn = new(SketchSight.Hidden, Array.Empty<string>());
}
