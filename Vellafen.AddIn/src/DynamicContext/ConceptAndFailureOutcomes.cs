namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Turn-outcome records for the tool-calling agent.
/// </summary>

public sealed record ConceptProposalOutcome(
    string Brief,
    int ConceptCount,
    IReadOnlyList<WebSearch.WebSearchResult> WebSearchSources)
    : AgentOutcome(WebSearchSources)
{
    /// <summary>What the user now says about the task, if anything.</summary>
    public string? FollowUp { get; init; }

    /// <summary>The look the design should have.</summary>
    public string? Focus { get; init; }

    /// <summary>The proposal tool call carried on the outcome.</summary>
    public ToolCallActivity? ProposalCall { get; init; }

    /// <summary>
    /// Builds the outcome from the session goal; FollowUp is set here while Focus and ProposalCall
    /// stay null until a caller sets them with an initializer.
    /// </summary>
    public static ConceptProposalOutcome OnTheTask(
        AgentSession session,
        string userText,
        int conceptCount,
        IReadOnlyList<WebSearch.WebSearchResult> webSearchSources)
    {
        // One copy of "what to design, and what the user now says about it", shared by the picker
        // cards and the turn that generates the designs - so that a picture button click re-grounds
        // that turn instead of being judged on its own.
        var brief = Concepts.ConceptBrief.OfTheTask(session.Goal);
        // Brief holds only the task, and FollowUp carries what the user now says, so
        // ConceptServiceBrief can rejoin the two later in a fixed order.
        return new ConceptProposalOutcome(brief, conceptCount, webSearchSources)
        {
            FollowUp = Concepts.ConceptBrief.FollowUpTo(brief, userText)
        };
    }

    /// <summary>
    /// What the concept service paints from: the task, then the follow-up that now governs it and
    /// then the design's look. <see cref="Brief"/> is bare (the picture button attaches it as a
    /// card), so without this the artist never sees the refinement it is meant to honour.
    /// </summary>
    public string ConceptServiceBrief => Concepts.ConceptBrief.ForTheConceptService(Brief, FollowUp, Focus);
}

/// <summary>
/// Unlike the concept outcome, this passes no web-search sources to the base record.
/// </summary>
public sealed record FailureOutcome(string Reason) : AgentOutcome(Array.Empty<Vellafen.AddIn.Core.WebSearch.WebSearchResult>())
{
    /// <summary>
    /// Set when the user stopped the turn, so the failure can be told apart from one the agent or
    /// service produced.
    /// </summary>
    public bool IsUserCancellation { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a caller can always read the text streamed before the
    /// failure without a null check.
    /// </summary>
    public string PartialAssistantText { get; init; } = "";

    /// <summary>
    /// Optional text to show the user with the failure; null means none.
    /// </summary>
    public string? Disclosure { get; init; }

    /// <summary>
    /// Set only when the failure came from a coded refusal; null otherwise.
    /// </summary>
    public Bridge.CodedRefusal? Refusal { get; init; }

    /// <summary>
    /// Set only when a usage limit ended the turn; null otherwise.
    /// </summary>
    public Usage.UsageLimitInfo? UsageLimit { get; init; }
}
