/*
 * Picks the tool for a hole operation from probed evidence. A missing target means create.
 * Otherwise the evidence goes to the shared strategy classifier, and its verdict is mapped to an
 * edit tool. Classify passes the circular-cut flag twice and false last, while ClassifyStrategy
 * passes false fourth and the negated TargetExists last. So the two do not hand the classifier the
 * same arguments.
 */
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

public sealed record HoleOperationEvidence(
    bool TargetExists,
    string? FeatureType,
    bool HasCircularCutSketch,
    bool IsCircularPattern,
    bool IsSimpleHoleDefinition = false);

public static class HoleOperationClassifier
{
    public static string Classify(HoleOperationEvidence evidence)
    {
        if (!evidence.TargetExists)
        {
            return "create_hole_wizard";
        }

        // Same evidence rules as the patch — one table, no parallel guesswork.
        var strategy = Vellafen.FeatureEngine.Context.HoleStrategyClassifier.Classify(
            new Vellafen.FeatureEngine.Context.HoleStrategyEvidence(
                evidence.FeatureType,
                evidence.IsSimpleHoleDefinition,
                evidence.HasCircularCutSketch,
                evidence.HasCircularCutSketch,
                false,
                false));

        // A circular pattern without a strategy of its own is routed to set_hole_diameter.
        if (evidence.IsCircularPattern && strategy == HoleEditStrategy.Unsupported)
        {
            // This check runs before the switch, so an unsupported circular pattern never reaches
            // the throwing default arm.
            return "set_hole_diameter";
        }

        // Every supported strategy except HoleWizard maps to set_hole_diameter. An Unsupported
        // feature is still accepted when its type is a propagator seed kind; otherwise the call
        // throws rather than guessing a tool.
        return strategy switch
        {
            HoleEditStrategy.HoleWizard => "edit_hole_wizard",
            HoleEditStrategy.SimpleHole => "set_hole_diameter",
            HoleEditStrategy.CircleSketch => "set_hole_diameter",
            HoleEditStrategy.RevolveRadialDim => "set_hole_diameter",
            HoleEditStrategy.Unsupported when Vellafen.FeatureEngine.Context.HoleSeedKinds.IsPropagator(evidence.FeatureType) => "set_hole_diameter",
            _ => throw new InvalidOperationException(
                $"Existing feature type '{evidence.FeatureType ?? "unknown"}' is not a supported hole target. "
                + "Probe the owning feature/sketch before choosing a mutation tool."),
        };
    }

    /// <summary>Exposes the patch verdict for traces and tests.</summary>
    public static HoleEditStrategy ClassifyStrategy(HoleOperationEvidence evidence)
        => Vellafen.FeatureEngine.Context.HoleStrategyClassifier.Classify(
            new Vellafen.FeatureEngine.Context.HoleStrategyEvidence(
                evidence.FeatureType,
                evidence.IsSimpleHoleDefinition,
                evidence.HasCircularCutSketch,
                false,
                false,
                !evidence.TargetExists));
}
