using System.Collections.Generic;
using System.Linq;
namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which rung of the scale ladder an exploded pictorial draws its unit at, so the
/// sheet's free band holds the unit and its balloons together.
/// </summary>
public static class ExplodedSheetFit
{
    /// <summary>The free band the exploded view stands in, and the scale chosen for it.</summary>
    public readonly record struct Placement(FreeBand Free, Choice Choice);

    /// <summary>The free band the pictorial is given over for this unit and reach, and its scale.</summary>
    /// <remarks>
    ///     Each opening gives up the reserved room from its width and height, and gets its own
    ///     rung. Openings whose choice does not overflow come first, then the larger rung, then
    ///     the larger area.
    /// </remarks>
    public static Placement Choose(
        double unitWidthMetres,
        double unitHeightMetres,
        IReadOnlyList<FreeBand> openings,
        double roomMetres,
        IReadOnlyList<double> ladder,
        double ceiling,
        double? floor)
    {
        // Each opening is shrunk by the room once, so an opening narrower than the room leaves a
        // negative space where only the overflowing fallback can result.
        var bounded = openings
            .Select(free => new Placement(
                free,
                Choose(unitWidthMetres, unitHeightMetres, free.Width - roomMetres, free.Height - roomMetres,
                    ladder, ceiling, floor)))
            .OrderBy(placement => placement.Choice.Overflows)
            .ThenByDescending(placement => placement.Choice.Scale)
            .ThenByDescending(placement => placement.Free.Width * placement.Free.Height);
        // Throws when there are no openings; callers must supply at least one.
        return bounded.First();
    }

    /// <summary>The free band a pictorial of this size must stand over, with no scale chosen.</summary>
    /// <remarks>A band that holds the pictorial with its room comes first; among equals, the larger
    /// area wins.</remarks>
    public static FreeBand Holding(
        double widthMetres,
        double heightMetres,
        IReadOnlyList<FreeBand> openings,
        double roomMetres)
    {
        var bounded = openings
            .OrderByDescending(free => widthMetres <= free.Width - roomMetres &&
                                       heightMetres <= free.Height - roomMetres)
            .ThenByDescending(free => free.Width * free.Height);
        return bounded.First();
    }

    /// <summary>
    /// The scale the exploded pictorial draws its unit at on this sheet.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The choice is the largest ladder rung, no larger than the ceiling, at which the unit
    /// fits the free area and which reaches the floor.
    /// </para>
    /// <para>
    /// When no rung both fits and clears the floor, the floor is relaxed: the largest rung
    /// that fits, with a caveat, and failing that the smallest rung of the ladder, marked as
    /// overflowing.
    /// </para>
    /// </remarks>
    public static Choice Choose(
        double unitWidthMetres,
        double unitHeightMetres,
        double freeWidthMetres,
        double freeHeightMetres,
        IReadOnlyList<double> ladder,
        double ceiling,
        double? floor)
    {
        // The rungs the sheet allows, largest first.
        var allowed = ladder
            .Where(rung => rung > 0 && rung <= ceiling + 1e-6)
            .OrderByDescending(rung => rung)
            .ToList();
        if (allowed.Count == 0)
        {
            // When every rung exceeds the ceiling the ceiling is ignored rather than leaving
            // nothing to choose.
            allowed = ladder.Where(rung => rung > 0).OrderByDescending(rung => rung).ToList();
        }

        if (allowed.Count == 0)
        {
            // An empty or non-positive ladder keeps the ceiling itself as the scale, with no
            // caveat.
            return new Choice(ceiling, null);
        }

        // No floor means zero, so every positive rung clears it.
        var floorValue = floor ?? 0;
        var chosen = allowed.FirstOrDefault(rung =>
            rung >= floorValue - 1e-6 &&
            unitWidthMetres * rung <= freeWidthMetres &&
            unitHeightMetres * rung <= freeHeightMetres);
        // FirstOrDefault gives zero when nothing matches, and every allowed rung is positive, so
        // zero means no match.
        if (chosen > 0)
        {
            return new Choice(chosen, null);
        }

        var relaxed = allowed.FirstOrDefault(rung =>
            unitWidthMetres * rung <= freeWidthMetres && unitHeightMetres * rung <= freeHeightMetres);
        if (relaxed > 0)
        {
            var caveat = ViewFitRepair.FormatScale(relaxed) + " is under " + ViewFitRepair.FormatScale(floorValue) +
                         ", the step below the scale the reference drawings are drawn at, because " +
                         "the exploded pictorial does not fit the free area at any larger scale";
            return new Choice(relaxed, caveat);
        }

        // The list is sorted largest first, so the last entry is the smallest rung.
        var smallest = allowed[^1];
        return new Choice(smallest,
            "the exploded pictorial does not fit the free area even at " + ViewFitRepair.FormatScale(smallest) +
            ", the smallest scale this standard names — it overflows, so review the sheet or " +
            "ask for a larger sheet size", true);
    }

    /// <summary>The scale the pictorial is given, what it costs in standard terms, and whether it still overflows.</summary>
    public readonly record struct Choice(double Scale, string? Caveat, bool Overflows = false);
}
