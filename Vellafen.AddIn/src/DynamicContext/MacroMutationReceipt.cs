using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Builds the mutation receipt for a macro run.
///
/// <para>A macro states no intent: there is no declared feature type and no declared
/// expected result. The evidence attached here therefore only records observed changes
/// and verifies nothing.</para>
/// </summary>
internal static class MacroMutationReceipt
{
    /// <summary>
    /// Source labels stamped on each evidence record, telling the tree observation apart from the
    /// geometry observation.
    /// </summary>
    internal const string TreeSource = "BridgeMacroGuard.BuildCheckpointSet";
    internal const string GeometrySource = "BridgeMacroGuard.GeometryStateCapture";

    /// <summary>The run's lifecycle record, with its observed evidence attached.</summary>
    internal static MutationReceipt Build(
        string mutationId,
        bool succeeded,
        string targetDocument,
        string parentDocument,
        string componentPath,
        IReadOnlyList<string> addedFeatures,
        GeometryCounts? geometryBefore,
        GeometryCounts? geometryAfter,
        RollbackReceipt rollback)
    {
        // The first added feature stands in as the expected feature name; with no added features it
        // is null.
        var mutation = MutationReceipt.Pending(
            "emit_solidworks_macro",
            succeeded,
            targetDocument,
            parentDocument,
            componentPath,
            expectedFeatureName: addedFeatures.FirstOrDefault(),
            mutationId: mutationId);

        // May stay empty, for example on failure or when nothing observable changed; the evaluator
        // still receives the rollback.
        var evidence = new List<VerificationEvidence>();

        // One record for all new features. No expectation was stated.
        if (succeeded && addedFeatures.Count > 0)
        {
            evidence.Add(Observed(mutation, VerificationEvidenceKind.FeatureTree,
                TreeSource,
                "identity-tracked feature-tree checkpoint",
                string.Join(", ", addedFeatures),
                $"The macro added identity-tracked feature(s). Nothing states what it was meant " +
                $"to add, so this records a change and verifies nothing."));
        }

        // Geometry evidence needs both captures; if either is missing, no comparison is attempted
        // and no record is added.
        if (succeeded && geometryBefore is { } before && geometryAfter is { } after)
        {
            var delta = GeometryDelta.Between(before, after);
            // An unchanged before/after pair adds nothing, so a macro that left geometry untouched
            // yields only tree evidence, or none.
            if (delta.HadChange)
                evidence.Add(Observed(mutation, VerificationEvidenceKind.Geometry,
                    GeometrySource,
                    JsonSerializer.Serialize(before),
                    JsonSerializer.Serialize(after),
                    "Pre/post topology or solid volume changed. Nothing states what the macro was " +
                    "meant to change, so this records a change and verifies nothing."));
        }

        return MutationReceiptEvaluator.Evaluate(mutation, evidence, rollback);
    }

    /// <summary>
    /// Every record built here claims a semantic change but never a match, since a macro declares
    /// no expected result.
    /// </summary>
    private static VerificationEvidence Observed(
        MutationReceipt mutation,
        VerificationEvidenceKind kind,
        string source,
        string before,
        string after,
        string summary) => new()
        {
            Kind = kind,
            Source = source,
            MutationId = mutation.MutationId,
            Target = mutation.ComponentPath ?? mutation.TargetDocument,
            Successful = true,
            Semantic = true,
            Changed = true,

            // There is no expectation to match. Not "did match" – there was no
            // question to answer.
            MatchesExpected = false,
            Before = before,
            After = after,
            Summary = summary
        };
}
