namespace Vellafen.AddIn.Core.Concepts;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A body together with its mass and the extents of its bounding box, whose smallest
/// non-zero extent is read as its <b>thickness</b>.
/// </summary>
public sealed record MeasuredBody(string Name, double MassG, IReadOnlyList<double> ExtentsMm)
{
    /// <summary>
    /// The extents in ascending order, zeros dropped. A zero is an axis the body does not
    /// span and is not a thickness at all.
    /// </summary>
    public IReadOnlyList<double> SortedExtentsMm => ExtentsMm.Where(d => d > 0).OrderBy(d => d).ToList();

    /// <summary>
    /// Whether the body is a slab: its thickness - its smallest measured extent - is less
    /// than <paramref name="flatnessRatio"/> times the next extent up. The test is
    /// relative, so it holds for a thin sheet and a large panel alike.
    /// </summary>
    public bool IsSlab(double flatnessRatio)
    {
        // The list is rebuilt on each access, so it is read once here.
        var sorted = SortedExtentsMm;
        // Fewer than three non-zero extents is never a slab. With extents 2, 100 and 150 and a
        // ratio of 0.1, 2 < 10, so the body is a slab.
        return sorted.Count >= 3 && sorted[0] < sorted[1] * flatnessRatio;
    }
}
