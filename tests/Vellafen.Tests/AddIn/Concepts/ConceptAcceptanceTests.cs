/*
 * Builds criteria from one brief with ConceptAcceptanceCriteria.OfTheRequest and judges them with
 * ConceptAcceptanceEvaluator against hand-made measurements. Each test expects exactly one failing
 * criterion.
 */
using Vellafen.AddIn.Core.Concepts;
using Xunit;

namespace Vellafen.Tests.AddIn.Concepts;

/// <summary>What a brief states is read as criteria and judged against what the build measured.</summary>
public class ConceptAcceptanceTests
{
    private const string Brief = "Design a bracket in 6061-T6, at most 200 g, 120 x 40 x 10 mm.";

    [Fact]
    public void A_briefs_mass_ceiling_material_and_envelope_are_judged_against_the_measured_build()
    {
        var criteria = ConceptAcceptanceCriteria.OfTheRequest(Brief, ObjectToBuild.Unstated, RequestIntentKind.OpenBrief);

        // 0.35 kg is 350 g, over the 200 g ceiling, while the box matches the brief exactly, so
        // only the mass criterion should fail.
        var report = ConceptAcceptanceEvaluator.Evaluate(criteria, new ConceptBuildMeasurements(
            MassKg: 0.35,
            MaterialName: "6061-T6 (SS)",
            BoundingBoxMm: new[] { 120.0, 40.0, 10.0 }));

        Assert.Equal(3, criteria.Count);
        var failed = Assert.Single(report.Failures);
        Assert.IsType<ConceptCriterion.MassCeiling>(failed.Criterion);
    }

    [Fact]
    public void A_material_of_another_alloy_fails_and_a_question_states_no_criteria()
    {
        var criteria = ConceptAcceptanceCriteria.OfTheRequest(Brief, ObjectToBuild.Unstated, RequestIntentKind.OpenBrief);

        // 0.15 kg is under the ceiling and the box still matches, so the other alloy is the only
        // failure.
        var report = ConceptAcceptanceEvaluator.Evaluate(criteria, new ConceptBuildMeasurements(
            MassKg: 0.15,
            MaterialName: "7075-T6 Aluminium",
            BoundingBoxMm: new[] { 120.0, 40.0, 10.0 }));

        Assert.IsType<ConceptCriterion.Material>(Assert.Single(report.Failures).Criterion);
        // Only the intent kind differs from the first call, so intent alone decides whether
        // criteria are read.
        Assert.Empty(ConceptAcceptanceCriteria.OfTheRequest(Brief, ObjectToBuild.Unstated, RequestIntentKind.Question));
    }
}
