using System.Globalization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Post-commit readback for the tools that resize in place:
/// <c>set_hole_diameter</c>, <c>set_sketch_arc_diameter</c>, <c>set_loft_sketch_spacing</c>,
/// <c>modify_pattern_parameters</c>.
///
/// Evidence only: the committed value is compared with the requested one, nothing is written back.
/// </summary>
public static class CommittedParameterReadback
{
    /// <summary>Evidence comparing the <paramref name="requested"/> and <paramref name="committed"/> values within <paramref name="tolerance"/>.</summary>
    public static VerificationEvidence Evidence(
        string source, string mutationId, string target, string toolName,
        string quantity, double requested, double committed, double tolerance, string unit)
    {
        // The tolerance is inclusive: a difference exactly equal to it still matches.
        var matches = Math.Abs(committed - requested) <= tolerance;
        var expected = Format(requested, unit);
        var afterText = Format(committed, unit);
        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = source,
            MutationId = mutationId,
            Target = target,
            Successful = true,
            Semantic = true,
            Changed = true,
            MatchesExpected = matches,
            ContradictsExpected = !matches,
            After = afterText,
            Expected = expected,
            Summary = matches
                ? $"{toolName} committed {quantity} reads back as {afterText}, matching the requested {expected}."
                : $"{toolName} {quantity.ToUpperInvariant()} MISMATCH: requested {expected} but the feature " +
                  $"committed {afterText}. The geometry is NOT the size that was asked for.",
        };
    }

    /// <summary>
    /// Value rendered with its unit, in the invariant culture and rounded to 0.001.
    /// </summary>
    private static string Format(double value, string unit) =>
        value.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit;

    /// <summary>
    /// A receipt is attached only when there is at least one readback; otherwise the result is
    /// returned unchanged, without any receipt.
    /// </summary>
    public static OperationResult AttachReceipt(
        OperationResult result, string toolName, MutationIntent intent, string componentPath,
        string? expectedFeatureName, string mutationId, IReadOnlyList<VerificationEvidence>? readbacks)
    {
        if (readbacks == null || readbacks.Count == 0) return result;
        return result.WithMutationReceipt(new MutationReceipt
        {
            MutationId = mutationId,
            ToolName = toolName,
            ClaimedSuccess = true,
            Intent = intent,
            ComponentPath = componentPath,
            ExpectedFeatureName = expectedFeatureName,
            Verification = new VerificationReceipt
            {
                State = VerificationState.VerificationPending,
                Summary = "Pending host evaluation of the committed-parameter readbacks.",
                Evidence = readbacks,
            },
        });
    }
}
