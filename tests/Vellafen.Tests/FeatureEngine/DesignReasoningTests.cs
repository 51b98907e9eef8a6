/*
 * Checks that DesignReasoningFacade.Propose tells a functional design brief, such as a gripper
 * with a load in kilograms, from a concrete CAD instruction, and that a brief gets a grounded
 * proposal with components and Markdown.
 */
using Vellafen.FeatureEngine.DesignReasoning;
using Xunit;

namespace Vellafen.Tests.FeatureEngine;

public class DesignReasoningTests
{
    [Fact]
    public void A_design_brief_with_a_load_gets_a_grounded_proposal()
    {
        // The 5 kg payload gives the brief a load for the proposal to ground on.
        var result = DesignReasoningFacade.Propose("Design a gripper that can hold 5 kg payload");

        Assert.True(result.IsDesignBrief);
        Assert.NotNull(result.Proposal);
        Assert.True(result.Proposal!.IsGrounded);
        Assert.NotEmpty(result.Proposal.Components);
        Assert.False(string.IsNullOrWhiteSpace(result.Markdown));
    }

    [Fact]
    public void A_load_of_two_digits_after_a_verb_counts_as_functional_wording()
    {
        // A two-digit load after "lifting" is enough for the sentence to count as a brief.
        var result = DesignReasoningFacade.Propose("A gripper lifting 20 kg boxes");

        Assert.True(result.IsDesignBrief);
    }

    [Fact]
    public void A_concrete_cad_operation_is_a_build_not_a_brief()
    {
        // An explicit extrude with a length reads as a build step, not a brief.
        var result = DesignReasoningFacade.Propose("extrude the sketch 10 mm");

        Assert.False(result.IsDesignBrief);
    }
}
