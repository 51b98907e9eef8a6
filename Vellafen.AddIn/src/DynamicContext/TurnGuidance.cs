using Vellafen.AddIn.Core.Concepts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The single assembler for a turn's system guidance: the text prepended to the base contract
/// so the model sees it each turn. <see cref="ForTurn"/> assembles the continuing loop;
/// <see cref="ForAFirstTurn"/> assembles what a first turn is sent, which has no session to consult.
/// </summary>
internal sealed class TurnGuidance
{
    /// <summary>
    /// The section is built once in the constructor, so an instance is a fixed snapshot and does
    /// not track later session changes.
    /// </summary>
    private readonly string _section;

    /// <summary>
    /// The follow-up guidance is appended only when history exists, and always after the contract.
    /// </summary>
    private TurnGuidance(string contract, bool hasHistory)
    {
        _section = Section(contract)
            + (hasHistory ? Section(AgentPromptLibrary.FollowUpLiveModelGuidance.Text) : string.Empty);
    }

    internal static TurnGuidance ForTurn(
        AgentSession session,
        bool readOnlyMode,
        string sessionMode,
        bool planningHints,
        AgentTurnScope scope)
        => new(
            BedrockToolAgentRunner.SelectGuidance(
                hasAttachments: session.Attachments.Count > 0,
                readOnlyMode: readOnlyMode,
                sessionMode: sessionMode,
                hasHistory: session.Memory.HasHistory,
                planningHints: planningHints,
                scope: scope,
                startsAConceptBuild: session.StartsAConceptBuild),
            hasHistory: session.Memory.HasHistory);

    /// <summary>
    /// What a FIRST turn is sent: no attachments, no history, and no concept build. A continuing
    /// turn gets <see cref="ForTurn"/>, which consults the session.
    /// </summary>
    internal static TurnGuidance ForAFirstTurn(bool readOnlyMode, string sessionMode)
    {
        // A first turn passes readOnlyMode into both the policy and SelectGuidance, so the
        // planning hints and scope agree with the guidance text.
        var policy = TurnExecutionPolicy.Resolve(sessionMode, hostReadOnly: readOnlyMode);
        return new(
            BedrockToolAgentRunner.SelectGuidance(
                hasAttachments: false,
                readOnlyMode: readOnlyMode,
                sessionMode: sessionMode,
                hasHistory: false,
                planningHints: AgentRunOrchestrator.ProvidesMultiStepPlanningHints(policy),
                scope: AgentTurnScopePolicy.Resolve(policy, false, false, null, RequestIntentKind.Conversation),
                startsAConceptBuild: false),
            hasHistory: false);
    }

    internal string AsTurnSection() => _section;

    /// <summary>
    /// A null or empty text adds nothing, so an absent guidance piece leaves no blank lines behind.
    /// </summary>
    private static string Section(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty : $"\n\n{text}\n";
}
