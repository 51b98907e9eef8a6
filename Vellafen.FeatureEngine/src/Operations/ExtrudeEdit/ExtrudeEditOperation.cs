/*
 * Reads an extrude feature's IExtrudeFeatureData2 definition back after an edit and turns its
 * depth, end condition and reverse-direction flag into VerificationEvidence compared against the
 * requested values. Each reading method returns null when there is nothing to check or the
 * definition cannot be read, and otherwise passes the value it read to a compare method. The
 * compare methods are public, so a caller that already holds a value can build the same evidence.
 * ExtrudeEditSpec holds the request fields such an edit takes.
 */
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ExtrudeEdit;

/// <summary>
/// Reads an edited extrude back through <see cref="IExtrudeFeatureData2"/> and compares what the
/// feature now holds with what <c>edit_extrude</c> asked for.
/// </summary>
public static class ExtrudeEditReadback
{
    /// <summary>
    /// Returns null, meaning no evidence rather than a mismatch, when the feature is null, the
    /// requested depth is zero or negative, or ExtrudeDepthConvention says the end condition has no
    /// depth. The comparison itself is left to ExtrudeDepthReadback.Compare. ".D1" or ".D2" is
    /// appended to Source so the evidence for each direction stays distinct.
    /// </summary>
    public static VerificationEvidence? Depth(IFeature feature, bool forward, int endCondition, double requestedMeters, string mutationId, string target)
    {
        if (feature is null)
        {
            return null;
        }

        if (requestedMeters <= 0)
        {
            return null;
        }

        if (ExtrudeDepthConvention.IsDepthless(endCondition))
        {
            return null;
        }

        double committed;
        try
        {
            if (feature.GetDefinition() is not IExtrudeFeatureData2 data)
            {
                return null;
            }

            committed = data.GetDepth(forward);
        }
        catch
        {
            // Any exception from GetDefinition or GetDepth ends as no evidence.
            return null;
        }

        var evidence = ExtrudeDepthReadback.Compare(requestedMeters, committed, endCondition, mutationId, target, "edit_extrude " + DirectionName(forward));
        return evidence is null
            ? null
            : evidence with { Source = evidence.Source + "." + DirectionKey(forward) };
    }

    /// <summary>
    /// The prior code comes from the caller and only feeds Changed. Failures to read return null,
    /// as in Depth.
    /// </summary>
    public static VerificationEvidence? EndCondition(IFeature feature, bool forward, int requestedCode, int priorCode, string mutationId, string target)
    {
        if (feature is null)
        {
            return null;
        }

        int committed;
        try
        {
            if (feature.GetDefinition() is not IExtrudeFeatureData2 data)
            {
                return null;
            }

            committed = data.GetEndCondition(forward);
        }
        catch
        {
            return null;
        }

        return CompareEndCondition(forward, requestedCode, priorCode, committed, mutationId, target);
    }

    /// <summary>
    /// Successful and Semantic are always true. Changed compares committed against prior, while
    /// MatchesExpected compares committed against requested. If the committed code equals the prior
    /// one but not the requested one, Changed is false, ContradictsExpected is true and the
    /// mismatch summary is used.
    /// </summary>
    public static VerificationEvidence CompareEndCondition(bool forward, int requestedCode, int priorCode, int committedCode, string mutationId, string target)
    {
        var matches = committedCode == requestedCode;
        var expected = SwEndCondition.Name(requestedCode);
        var actual = SwEndCondition.Name(committedCode);
        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = "ExtrudeEditReadback.IExtrudeFeatureData2.GetEndCondition." + DirectionKey(forward),
            MutationId = mutationId,
            Target = target,
            Successful = true,
            Semantic = true,
            Changed = committedCode != priorCode,
            MatchesExpected = matches,
            ContradictsExpected = !matches,
            Before = SwEndCondition.Name(priorCode),
            After = actual,
            Expected = expected,
            Summary = matches
                ? $"edit_extrude {DirectionName(forward)} end condition reads back as {actual}, matching the requested {expected}."
                : $"edit_extrude END CONDITION MISMATCH: requested {expected} on {DirectionName(forward)} but the feature reads back {actual}. The end condition is NOT what was asked for."
        };
    }

    /// <summary>
    /// A single flag is read with no direction argument, so the forward parameter used by the other
    /// readers has no counterpart here.
    /// </summary>
    public static VerificationEvidence? ReverseDirection(IFeature feature, bool requestedReversed, bool priorReversed, string mutationId, string target)
    {
        if (feature is null)
        {
            return null;
        }

        bool committed;
        try
        {
            if (feature.GetDefinition() is not IExtrudeFeatureData2 data)
            {
                return null;
            }

            committed = data.ReverseDirection;
        }
        catch
        {
            return null;
        }

        return CompareReverseDirection(requestedReversed, priorReversed, committed, mutationId, target);
    }

    /// <summary>
    /// Requested true, prior false and committed false give Changed false, Before and After
    /// "forward", Expected "reversed", and the mismatch summary.
    /// </summary>
    public static VerificationEvidence CompareReverseDirection(bool requestedReversed, bool priorReversed, bool committedReversed, string mutationId, string target)
    {
        var matches = committedReversed == requestedReversed;
        var expected = DirectionSenseName(requestedReversed);
        var actual = DirectionSenseName(committedReversed);
        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = "ExtrudeEditReadback.IExtrudeFeatureData2.ReverseDirection",
            MutationId = mutationId,
            Target = target,
            Successful = true,
            Semantic = true,
            Changed = committedReversed != priorReversed,
            MatchesExpected = matches,
            ContradictsExpected = !matches,
            Before = DirectionSenseName(priorReversed),
            After = actual,
            Expected = expected,
            Summary = matches
                ? "edit_extrude direction reads back as " + actual + ", matching the requested flip."
                : $"edit_extrude DIRECTION MISMATCH: requested {expected} but the feature reads back {actual}. The flip did not take."
        };
    }

    /// <summary>
    /// The name feeds the summary text, while DirectionKey feeds the Source suffix.
    /// </summary>
    internal static string DirectionName(bool forward) => forward ? "Direction 1" : "Direction 2";

    private static string DirectionKey(bool forward) => forward ? "D1" : "D2";

    private static string DirectionSenseName(bool reversed) => reversed ? "reversed" : "forward";
}

/// <summary>
/// What <c>edit_extrude</c> is asked to change on one extrude feature.
/// </summary>
public sealed class ExtrudeEditSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    /// <summary>
    /// Exposes FeatureName as the target through the interface only.
    /// </summary>
    string IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    [JsonPropertyName("depthMeters")]
    public double DepthMeters { get; init; }

    [JsonPropertyName("depth2Meters")]
    public double Depth2Meters { get; init; }

    [JsonPropertyName("deltaDepthMeters")]
    public double DeltaDepthMeters { get; init; }

    [JsonPropertyName("isDelta")]
    public bool IsDelta { get; init; }

    /// <summary>
    /// Null means no end condition was given, which is distinct from any code, including 0.
    /// </summary>
    [JsonPropertyName("endCondition")]
    public int? EndCondition { get; init; }

    [JsonPropertyName("flipDirection")]
    public bool FlipDirection { get; init; }

    /// <summary>
    /// It has no JsonPropertyName, so its JSON name follows the serializer's naming options.
    /// </summary>
    public bool? Reversed { get; init; }

    /// <summary>
    /// True whenever Reversed has a value, even false, as well as when a flip is requested.
    /// </summary>
    public bool ChangesDirection => FlipDirection || Reversed.HasValue;

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    /// <summary>
    /// Defaults to an empty string, never null, when absent from JSON.
    /// </summary>
    [JsonPropertyName("featureName")]
    public string FeatureName { get; init; } = "";

    [JsonPropertyName("relative")]
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;

    /// <summary>
    /// Defaults to true when absent from JSON.
    /// </summary>
    [JsonPropertyName("forward")]
    public bool Forward { get; init; } = true;
}
