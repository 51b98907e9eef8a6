using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// The radii a fillet edit writes, one per radius the fillet holds now, or the reason it writes
/// none. Bounds clamp each live radius; a relative change resolves against each live radius; an
/// absolute radius replaces them all.
/// </summary>
public sealed class FilletRadiusTargets
{
    private FilletRadiusTargets(IReadOnlyList<double> targetsMeters, bool collapsedDistinctRadii, string? refusal)
    {
        TargetsMeters = targetsMeters;
        CollapsedDistinctRadii = collapsedDistinctRadii;
        Refusal = refusal;
    }

    public IReadOnlyList<double> TargetsMeters { get; }

    /// <summary>True when radii that differed now all take one value.</summary>
    public bool CollapsedDistinctRadii { get; }

    public string? Refusal { get; }

    public bool Refused => Refusal is not null;

    public static FilletRadiusTargets Resolve(
        FilletShape shape,
        IReadOnlyList<double> liveMeters,
        double absoluteMeters,
        RelativeMagnitude relative,
        SizeBounds bounds,
        bool sweptByFilter)
    {
        if (FilletRadii.RefusalFor(shape) is { } shapeRefusal)
            return Refuse(shapeRefusal);

        IReadOnlyList<double> live = liveMeters.Count > 0 ? liveMeters : new[] { absoluteMeters };
        bool distinct = live.Distinct().Count() > 1;

        if (bounds.IsSpecified)
            return new FilletRadiusTargets(live.Select(bounds.Clamp).ToList(), false, null);

        if (relative.IsSpecified)
        {
            var resolved = live.Select(r => relative.ResolveMeters(r)).ToList();
            if (resolved.Any(r => !double.IsFinite(r) || r <= 0))
                return Refuse($"the relative change takes a radius of {Mm(live)} mm to {Mm(resolved)} mm, and a fillet radius must stay above zero.");
            return new FilletRadiusTargets(resolved, false, null);
        }

        // A fillet reached only through a name filter keeps radii that differ; one named outright
        // takes the single radius asked for.
        if (distinct && sweptByFilter)
            return Refuse($"it holds distinct radii ({Mm(live)} mm) and was reached only through the name filter. Name it to give every item one radius.");

        return new FilletRadiusTargets(live.Select(_ => absoluteMeters).ToList(), distinct, null);
    }

    private static FilletRadiusTargets Refuse(string reason) => new(Array.Empty<double>(), false, reason);

    private static string Mm(IEnumerable<double> meters) =>
        string.Join(", ", meters.Select(m => UnitConvert.MetersToMm(m).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
}
