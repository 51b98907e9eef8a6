/*
 * Runs the classifier and the requirement extractor on the same text, then always composes and
 * renders a proposal. The verdict reaches callers only as IsDesignBrief and Confidence, so callers
 * decide whether to use Proposal and Markdown.
 */
namespace Vellafen.FeatureEngine.DesignReasoning;

public sealed record DesignReasoningResult(
    bool IsDesignBrief,
    double Confidence,
    DesignProposal? Proposal,
    string? Markdown);

/// <summary>
/// Single entry point for the routing + reasoning pipeline.
/// </summary>
public static class DesignReasoningFacade
{
    public static DesignReasoningResult Propose(string requirementText, string? materialOverride = null)
    {
        var intent = DesignIntakeClassifier.Classify(requirementText);
        var req = DesignRequirementExtractor.Extract(requirementText);
        var proposal = DesignProposalComposer.Compose(req, materialOverride);
        string md = DesignProposalComposer.RenderMarkdown(proposal);
        return new DesignReasoningResult(intent.IsDesignBrief, intent.Confidence, proposal, md);
    }
}
