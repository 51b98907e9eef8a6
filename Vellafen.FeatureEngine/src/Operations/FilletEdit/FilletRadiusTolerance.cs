using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>When two fillet radii count as the same: within the linear edit tolerance.</summary>
public static class FilletRadiusTolerance
{
    public const double Meters = EditTolerance.LinearMm / 1000.0;

    public static bool Match(double aMeters, double bMeters) => Math.Abs(aMeters - bMeters) <= Meters;

    /// <summary>Same count of radii, each matching the one in the same place.</summary>
    public static bool AllMatch(IReadOnlyList<double> a, IReadOnlyList<double> b) =>
        a.Count == b.Count && a.Zip(b, Match).All(m => m);
}
