using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>The drawing run's checks on the sheet as it was drawn.</summary>
internal static class DrawingExecutor
{
    /// <summary>
    /// What is wrong with where the views stand, measured from their sheet boxes (left, bottom, right,
    /// top, metres): views that overlap one another, views over a keep-out, and views reaching out of
    /// the drawable area.
    /// </summary>
    internal sealed record PlacementFaults(
        IReadOnlyList<(string One, string Other)> Overlaps,
        IReadOnlyList<string> OnKeepOuts,
        IReadOnlyList<string> OutOfArea)
    {
        /// <summary>No fault at all.</summary>
        public bool Clean => Overlaps.Count == 0 && OnKeepOuts.Count == 0 && OutOfArea.Count == 0;

        /// <summary>Measures the boxes against each other, the keep-outs and, where given, the drawable area.</summary>
        public static PlacementFaults Measure(
            IReadOnlyDictionary<string, double[]> boxes, double[]? drawableArea, IReadOnlyList<double[]>? keepOuts)
        {
            var named = boxes.Where(entry => entry.Value is { Length: >= 4 }).ToList();
            var overlaps = new List<(string, string)>();
            for (int one = 0; one < named.Count; one++)
            {
                for (int other = one + 1; other < named.Count; other++)
                {
                    if (RectGeometry.Intersect(named[one].Value, named[other].Value))
                    {
                        overlaps.Add((named[one].Key, named[other].Key));
                    }
                }
            }
            var onKeepOuts = named
                .Where(entry => (keepOuts ?? Array.Empty<double[]>())
                    .Any(zone => zone is { Length: >= 4 } && RectGeometry.Intersect(entry.Value, zone)))
                .Select(entry => entry.Key).ToList();
            var outOfArea = drawableArea is { Length: >= 4 } area
                ? named.Where(entry => !RectGeometry.Contains(area, entry.Value)).Select(entry => entry.Key).ToList()
                : new List<string>();
            return new PlacementFaults(overlaps, onKeepOuts, outOfArea);
        }
    }
}
