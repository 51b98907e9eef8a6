using System.Globalization;
using System.Text.Json.Serialization;

using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// What a resize is asked of — one value for every edit tool.
/// </summary>
/// <remarks>
/// An absolute diameter, a relative change, and bounds are separate members.
/// A relative change or bounds are resolved only against a measured current
/// diameter, never against a label or a guess.
/// </remarks>
public readonly record struct HoleSizeTarget(
    double? AbsoluteDiameterMeters,
    RelativeMagnitude Relative,
    SizeBounds Bounds = default)
{
    /// <summary>Whether a relative change or bounds were asked for.</summary>
    [JsonIgnore]
    public bool IsRelative => Relative.IsSpecified || Bounds.IsSpecified;

    /// <summary>
    /// The diameter ceiling <see cref="RefuseImplausible"/> applies to a
    /// drilled hole, in meters.
    /// </summary>
    private const double DrillRangeMeters = 0.25;

    /// <summary>The word a relative change is named with — ONE word, in every refusal this pair of tools issues, so the agent connects cause and fix.</summary>
    public const string RelativeChangeKey = "the relative change";

    /// <summary>
    /// The seed family a resize is resolved against, derived from the
    /// feature's type name.
    /// </summary>
    public static HoleSizeSeed SeedOf(string? seedFeatureTypeName)
    {
        // Hole wizard and simple holes count as drilled holes; every other type, including null,
        // counts as a sketched circle.
        return HoleStrategyClassifier.IsHoleWizard(seedFeatureTypeName) || HoleStrategyClassifier.IsSimpleHoleType(seedFeatureTypeName)
            ? HoleSizeSeed.DrilledHole
            : HoleSizeSeed.SketchedCircle;
    }

    /// <summary>The diameter ceiling for a seed — the bound every refusal names.</summary>
    private static double PlausibleMaxDiameterMeters(HoleSizeSeed seed) =>
        seed == HoleSizeSeed.DrilledHole ? DrillRangeMeters : 10;

    /// <summary>
    /// Refusal when <paramref name="diameterMeters"/> falls outside the seed's
    /// plausible range; <see langword="null"/> when it is valid. Runs before any mutation so an implausible diameter never reaches SOLIDWORKS.
    /// </summary>
    public static IOperationResult? RefuseImplausible(
        string toolName,
        string featureName,
        HoleSizeSeed seed,
        double diameterMeters,
        string suppliedKey)
    {
        double maxMeters = PlausibleMaxDiameterMeters(seed);
        // NaN, infinities, zero and negative values all fall through to the refusal.
        if (double.IsFinite(diameterMeters) && diameterMeters > 0 && diameterMeters <= maxMeters)
            return null;

        string kind = seed == HoleSizeSeed.DrilledHole ? "drilled hole" : "sketched circle";

        return OperationResult.ValidationFailed(
            $"{toolName}: {suppliedKey} asks '{featureName}', a {kind}, for " +
            $"{FormatMm(double.IsFinite(diameterMeters) ? diameterMeters : (double?)null)}, outside the (0, {Mm(maxMeters)} mm] " +
            $"a {kind} can take, so nothing was changed.");
    }

    /// <summary>
    /// The diameter a resize resolves to, in meters — or the refusal that says
    /// why there is none.
    /// </summary>
    /// <remarks>
    /// <paramref name="measuredBoreDiameterMeters"/> is the measured current
    /// diameter. <c>null</c> or non-positive means nothing was
    /// measurable, and a relative change then refuses rather than guessing a base.
    /// </remarks>
    public (double? Meters, IOperationResult? Failure) Resolve(
        double? measuredBoreDiameterMeters,
        string toolName,
        string featureName)
    {
        // With no relative change or bounds, the absolute value passes through unchecked, possibly
        // null; plausibility is checked separately.
        if (!Relative.IsSpecified && !Bounds.IsSpecified)
            return (AbsoluteDiameterMeters, null);

        // A relative request needs a real base, so a missing, non-finite or non-positive
        // measurement refuses instead of guessing.
        if (measuredBoreDiameterMeters is not { } measured
            || !double.IsFinite(measured)
            || measured <= 0)
        {
            return (
                null,
                OperationResult.PreconditionFailed(
                    $"{toolName} cannot apply a relative size change to '{featureName}' because " +
                    "no cylindrical face of the hole could be measured, so there is no current " +
                    "diameter to scale. Pass an absolute diameterMm instead.",
                    "Call get_feature_details on '" + featureName + "', then retry with diameterMm."));
        }

        // Bounds take precedence over a relative change when both are given; the measured diameter
        // is clamped into the bounds.
        double resolved = Bounds.IsSpecified ? Bounds.Clamp(measured) : RelativeMagnitudeMeters.ResolveMeters(Relative, measured);
        // A delta larger than the current size can give zero or less. For example, a 5 mm bore
        // with a -6 mm delta resolves to -1 mm and is refused here.
        if (!double.IsFinite(resolved) || resolved <= 0)
        {
            return (
                null,
                OperationResult.PreconditionFailed(
                    $"{toolName} resolved the relative change on '{featureName}' to " +
                    $"{FormatMm(double.IsFinite(resolved) ? resolved : (double?)null)} from a current " +
                    $"{FormatMm(measured)}, " +
                    "which is no size at all.",
                    "Send a smaller relative change, or an absolute diameterMm. Relative fields: " +
                    string.Join(" / ", RelativeMagnitudeReader.CanonicalKeys) + "."));
        }

        return (resolved, null);
    }

    private static string Mm(double meters) =>
        Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(meters).ToString("0", CultureInfo.InvariantCulture);

    private static string FormatMm(double? meters) =>
        meters is { } m
            ? $"Ø{Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(m).ToString("0.###", CultureInfo.InvariantCulture)} mm"
            : "an unreadable size";
}
