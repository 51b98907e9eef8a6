using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.InsertComponent;

/// <summary>
/// Where an inserted instance actually sits, and how to say that an inserted part did not
/// land where it was asked to go.
///
/// <para>
/// Positions are compared within a micrometre (1e-6 m). Warnings name positions in
/// millimetres so the agent can compare them with the points it sent.
/// </para>
/// </summary>
public static class InsertComponentPlacement
{
    // A component transform carries its translation in elements 9..11.
    private const int TranslationX = 9;
    private const int TranslationY = 10;
    private const int TranslationZ = 11;

    /// <summary>The identity transform: unit rotation, no translation, unit scale.</summary>
    public static double[] Identity() => new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };

    /// <summary>
    /// <paramref name="transformArrayData"/> with its translation replaced and everything
    /// else — rotation and scale — carried over untouched. Copies rather than mutates, so a
    /// caller holding the document's own transform is not aliased into the new one.
    /// </summary>
    /// <exception cref="System.ArgumentException">The data is too short to carry a translation.</exception>
    public static double[] AtTranslation(double[] transformArrayData, Vec3 positionMeters)
    {
        // Checked before cloning so a short array fails with a message naming its length, not an
        // index error from the writes below.
        RequireTranslationElements(transformArrayData);
        // A shallow clone is enough because the elements are doubles; the caller's array keeps its
        // old translation.
        var transform = (double[])transformArrayData.Clone();
        transform[TranslationX] = positionMeters.X;
        transform[TranslationY] = positionMeters.Y;
        transform[TranslationZ] = positionMeters.Z;
        return transform;
    }

    /// <summary>The translation a transform describes: where an instance bearing it sits, in metres.</summary>
    public static Vec3 TranslationOf(double[] transformArrayData)
    {
        RequireTranslationElements(transformArrayData);
        return new Vec3(transformArrayData[TranslationX], transformArrayData[TranslationY], transformArrayData[TranslationZ]);
    }

    /// <summary>
    /// Whether a transform's translation is the requested position within a micrometre.
    /// </summary>
    public static bool IsAt(double[] transformArrayData, Vec3 positionMeters)
        => TranslationOf(transformArrayData).DistanceTo(positionMeters) <= 1e-6;

    /// <summary>
    /// How the result describes where the instances were inserted, so an insert that
    /// defaulted to the origin does not read as a choice the agent made. Empty when no
    /// points were requested.
    /// </summary>
    public static string WhereNote(IReadOnlyList<Vec3> requestedMeters)
    {
        // No requested points means the insert described no position, so nothing is appended to
        // the result text.
        if (requestedMeters.Count == 0)
            return "";
        var first = requestedMeters[0];
        // Any point more than a micrometre from the first counts as a spread, so only the count is
        // given, not a position.
        if (requestedMeters.Any(point => !IsSamePoint(point, first)))
            return $" across {requestedMeters.Count} requested points";
        // Exact zero test, not the micrometre tolerance: only a literal origin reads as "at
        // origin", and a point 0.0005 mm off is printed in millimetres.
        if (first.X == 0 && first.Y == 0 && first.Z == 0)
            return " at origin (0, 0, 0)";
        return " at " + PositionMm(first);
    }

    /// <summary>
    /// A warning that some of the inserted instances were requested on top of one another,
    /// or null when every requested position is distinct.
    /// </summary>
    /// <remarks>
    /// When every instance shares one point the message says so; otherwise it names how
    /// many instances share points and where each shared point is.
    /// </remarks>
    public static string? CoincidenceWarning(IReadOnlyList<Vec3> requestedMeters)
    {
        // Stacks holds only groups of two or more, so an empty list means no two requested points
        // coincide.
        var stacks = Stacks(requestedMeters);
        if (stacks.Count == 0)
            return null;

        // Total instances caught in any stack; points standing alone are not counted.
        var piled = stacks.Sum(stack => stack.Instances);
        string what;
        // One stack holding every instance is the all-at-one-point case; with five points in one
        // stack of three, it reads "3 of the 5 instances".
        if (stacks.Count == 1 && piled == requestedMeters.Count)
        {
            what = $"All {requestedMeters.Count} instances were inserted at the same point " +
                   $"{PositionMm(stacks[0].At)}";
        }
        else
        {
            what = $"{piled} of the {requestedMeters.Count} instances were inserted onto shared points " +
                   $"({string.Join(", ", stacks.Select(stack => $"{stack.Instances} at {PositionMm(stack.At)}"))})";
        }

        return what +
               ", so they are exactly coincident and fully interfering — those bodies occupy one " +
               "location and no mate or pattern separates them. This is NOT a finished layout: " +
               "pass one [x, y, z] per instance in 'position', or place each instance with " +
               "move_component, or constrain each one with add_mate, before reporting the assembly as built.";
    }

    private readonly record struct PointStack(Vec3 At, int Instances);

    // Groups coincident points: a point joins the first group it matches, and groups are
    // listed in the order their first point was given.
    private static IReadOnlyList<PointStack> Stacks(IReadOnlyList<Vec3> points)
    {
        var stacks = new List<PointStack>();
        // Marks points already counted in an earlier group, so no point is counted in two stacks.
        var consumed = new bool[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            // A point already taken by an earlier group cannot start its own, which keeps each
            // stack counted once.
            if (consumed[i]) continue;
            var matching = 1;
            for (var j = i + 1; j < points.Count; j++)
            {
                // Every member is compared with the group's first point, not chained; points 0.8
                // µm apart on either side of it both join, though they are 1.6 µm apart from each
                // other.
                if (consumed[j] || !IsSamePoint(points[i], points[j])) continue;
                consumed[j] = true;
                matching++;
            }
            // A point that matched nothing is distinct and not reported.
            if (matching > 1)
                stacks.Add(new PointStack(points[i], matching));
        }
        return stacks;
    }

    private static bool IsSamePoint(Vec3 left, Vec3 right)
        // Coincidence within a micrometre.
        => left.DistanceTo(right) <= 1e-6;

    /// <summary>
    /// A warning for an instance whose requested position was written but cannot be
    /// confirmed, because SolidWorks returns no readable transform for it.
    /// </summary>
    public static string? UnverifiedPositionWarning(string? instanceName, Vec3 requestedMeters)
    {
        var subject = Describe(instanceName);
        return subject + " was written to " + PositionMm(requestedMeters) + ", but SolidWorks " +
               "returns no readable transform for it, so the position it actually occupies is " +
               "unknown — it is UNVERIFIED, not confirmed. Read it with get_component_details " +
               "before mating anything to it.";
    }

    /// <summary>
    /// A warning when a requested insert position could not be delivered, or null when the
    /// instance sits within a micrometre of where it was asked to.
    /// </summary>
    /// <remarks>
    /// The message names the likely holders: the first component of an assembly is fixed,
    /// and a mate can pull an instance away from its requested point.
    /// </remarks>
    public static string? PlacementFailure(string? instanceName, double[] landedTransform, Vec3 requestedMeters)
    {
        // Throws if the landed transform is too short, before any distance is measured.
        var landed = TranslationOf(landedTransform);
        var missMeters = landed.DistanceTo(requestedMeters);
        // Same micrometre tolerance as IsAt, so a rebuild rounding error does not count as a miss.
        if (missMeters <= 1e-6)
            return null;

        var subject = Describe(instanceName);
        return subject + " sits at " + PositionMm(landed) + ", " +
               UnitConvert.MetersToMm(missMeters).ToString("F3") + " mm from the requested " +
               PositionMm(requestedMeters) + ", after its transform was written to the " +
               "requested position and the assembly was rebuilt — it did not stay there. " +
               "The requested position cannot be delivered: something holds the instance, either " +
               "because it is fixed (SolidWorks fixes the first component of an assembly) or " +
               "because a mate constrains it. Release it with float_component, or express the " +
               "placement with add_mate instead of a coordinate.";
    }

    /// <summary>
    /// Blank or whitespace names fall back to a generic subject instead of printing empty quotes.
    /// </summary>
    private static string Describe(string? instanceName)
        => string.IsNullOrWhiteSpace(instanceName) ? "The inserted instance" : "'" + instanceName + "'";

    private static string PositionMm(Vec3 meters)
        => $"({UnitConvert.MetersToMm(meters.X):F3}, {UnitConvert.MetersToMm(meters.Y):F3}, {UnitConvert.MetersToMm(meters.Z):F3}) mm";

    private static void RequireTranslationElements(double[] transformArrayData)
    {
        // TranslationZ is the highest index read, so 12 elements is the minimum; a 16-element
        // identity passes.
        if (transformArrayData.Length <= TranslationZ)
            throw new System.ArgumentException(
                $"A component transform needs at least {TranslationZ + 1} elements to carry a translation; got {transformArrayData.Length}.",
                nameof(transformArrayData));
    }
}
