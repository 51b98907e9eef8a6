/*
 * Builds the verification evidence for a body boolean: a single solid-body-count check with zero
 * tolerance, tagged with the mutation id and the tool name.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.CombineBodies;

internal static class CombineBodiesReadback
{
    public const string SolidBodyCountSource = "CombineBodiesReadback.IPartDoc.GetBodies2";

    public static IReadOnlyList<VerificationEvidence> For(BodyBooleanOutcome outcome, string mutationId, string toolName)
    {
        // Expected result = original solids - consumed bodies + created features.
        var expected = outcome.SolidBodiesBefore - outcome.ConsumedBodies.Count + outcome.CreatedFeatures.Count;
        // For 3 bodies before, 2 consumed and 1 created, the expected count is 2; a zero or
        // negative expectation produces no evidence.
        if (outcome.SolidBodiesBefore <= 0 || expected <= 0)
        {
            return [];
        }
        return [CommittedParameterReadback.Evidence(
            SolidBodyCountSource,
            mutationId,
            target: null,
            toolName,
            "solid body count",
            expected,
            outcome.SolidBodiesAfter,
            tolerance: 0,
            "bodies")];
    }
}
