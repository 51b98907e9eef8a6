namespace Vellafen.Drawings.Model;

using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;

/// <summary>
/// Turns SolidWorks' flat inertia readings into the axes a drawing and its model talk about.
/// </summary>
/// <remarks>
/// Directions arrive as x,y,z per moment, one after another. Each moment is paired with its own
/// direction and converted from kg·m² to kg·mm².
/// </remarks>
public static class PrincipalInertia
{
    private static readonly int Dimensions = GeometryAxis.All.Count;

    /// <summary>
    /// The principal axes, smallest moment first.
    /// </summary>
    /// <remarks>
    /// Empty when either array is absent or has no whole principal axes. A malformed reading is none
    /// rather than three axes selected from whatever numbers happened to be present: a model told
    /// "you are least stable about X" must be one that was actually measured that way.
    /// </remarks>
    public static List<PrincipalAxis> Axes(double[] momentsKgM2, double[] directions)
    {
        // Anything shorter than a full set of moments, or a full square of direction components,
        // yields no axes. Extra trailing values are ignored.
        if (momentsKgM2 is null || momentsKgM2.Length < Dimensions || directions is null || directions.Length < Dimensions * Dimensions)
        {
            return [];
        }

        List<PrincipalAxis> axes = Enumerable.Range(0, Dimensions)
            .Select(ordinal => Axis(directions, momentsKgM2[ordinal], ordinal))
            .OfType<PrincipalAxis>()
            .ToList();
        // If any single direction fails to parse, the whole result is empty, never a partial set
        // of axes. Sorting happens only after that check, so ordinals pair moments with their own
        // directions.
        return axes.Count == Dimensions ? axes.OrderBy(axis => axis.MomentKgMm2).ToList() : [];
    }

    private static PrincipalAxis? Axis(double[] directions, double momentKgM2, int ordinal)
    {
        // Each moment's direction is a contiguous slice. With three axes, ordinal 1 takes elements
        // 3 to 5.
        DirectionXyz? direction = DirectionXyz.FromArray(directions[(ordinal * Dimensions)..((ordinal + 1) * Dimensions)]);
        return direction is null
            ? null
            : new PrincipalAxis { Direction = direction, MomentKgMm2 = UnitConvert.KgM2ToKgMm2(momentKgM2) };
    }
}
