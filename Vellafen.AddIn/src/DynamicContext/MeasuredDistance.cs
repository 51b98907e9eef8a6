using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Concepts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The vocabulary a measured distance speaks.
/// <para>
/// SolidWorks answers "what distance?" with several meanings — the plain distance, the normal distance,
/// the center-to-center distance and the minimum distance — and each is a true measurement of the same
/// pair. These are the field names a reading between two entities uses.
/// </para>
/// </summary>
internal static class MeasuredDistanceFields
{
    /// <summary>The plain distance between the two entities.</summary>
    internal const string DistanceMm = "distanceMm";

    /// <summary>The orthogonal distance between two entities.</summary>
    internal const string NormalDistanceMm = "normalDistanceMm";

    /// <summary>The center-to-center distance between two selected entities.</summary>
    internal const string CenterDistanceMm = "centerDistanceMm";

    /// <summary>The minimum distance between two selected entities.</summary>
    internal const string MinimumDistanceMm = "minDistanceMm";

    /// <summary>The key under which a reading names its measured fields.</summary>
    internal const string DeclaredFieldsKey = "measuredFields";

    /// <summary>Whether <paramref name="key"/> is one of the distances between two entities.</summary>
    internal static bool IsBetweenTwoEntities(string key)
        => key != null && Pairwise.Contains(key);

    /// <summary>Every form this distance answers to.</summary>
    internal static readonly IReadOnlyList<string> BetweenTwoEntities =
        [DistanceMm, NormalDistanceMm, CenterDistanceMm, MinimumDistanceMm];

    /// <summary>
    /// Ordinal, so a differently cased key such as "DistanceMm" is not recognised as a pairwise
    /// distance.
    /// </summary>
    private static readonly HashSet<string> Pairwise = new(BetweenTwoEntities, StringComparer.Ordinal);
}

/// <summary>
/// What the machine measured, as the value rather than the mutable state that carries it this turn.
/// </summary>
internal sealed record HostMeasurements(
    double? MassKg,
    IReadOnlyList<double>? EnvelopeMm,
    MeasuredEnvelopeMm? AxesMm,
    int? SolidBodyCount,
    int? ComponentCount,
    int? UniquePartCount,
    string? MaterialName,
    IReadOnlyList<MeasuredBoltCircle>? BoltCircles,
    IReadOnlyList<double>? DistancesMm)
{
    /// <summary>
    /// Copies the state's current values into an immutable record, so later changes to the state
    /// this turn do not alter it.
    /// </summary>
    internal static HostMeasurements From(MeasurementState measurements) => new(
        measurements.MeasuredMassKg,
        EnvelopeOf(measurements),
        measurements.MeasuredEnvelopeAxesMm,
        measurements.MeasuredSolidBodyCount,
        measurements.MeasuredComponentCount,
        measurements.MeasuredUniquePartCount,
        measurements.MeasuredMaterialName,
        measurements.MeasuredBoltCircles,
        measurements.MeasuredDistancesMm);

    /// <summary>The three dimensions the machine measured: the sized bounding box where it ran, else the
    /// world-aligned reading. Null unless the first three dimensions are all positive.</summary>
    private static IReadOnlyList<double>? EnvelopeOf(MeasurementState measurements)
    {
        // A bounding box with fewer than three values falls through to the axis reading instead.
        var bounding = measurements.MeasuredBoundingBoxMm;
        IReadOnlyList<double>? found = bounding is { Count: >= 3 }
            ? bounding
            : measurements.MeasuredEnvelopeAxesMm is { } axes
                ? [axes.XMm, axes.YMm, axes.ZMm]
                : null;
        // Only the first three dimensions are checked; e.g. [10, 0, 5] gives null, while [10, 20,
        // 5, -1] is returned whole.
        return found is { } left && left.Take(3).All(d => d > 0) ? found : null;
    }
}
