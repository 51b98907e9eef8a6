namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What the emit_solidworks_macro tool reads and records on the running loop.</summary>
public interface IMacroEmitPort
{
    bool PlanningBlockedOnUserPrecondition { get; }

    /// <summary>The guidance steering a macro to a native tool, or null when there is none (or it was already given).</summary>
    string? RedirectMacroToNative(string vba);

    string? RetainedMacroVba { get; set; }

    void CaptureMacroEmit(MacroEmitCapture capture);
}

/// <summary>What update_plan reads from and writes to the running loop.</summary>
public interface IPlanRevisionPort
{
    /// <summary>The turn scopes update_plan tells apart.</summary>
    public static class MutationScope
    {
        /// <summary>A turn that makes one change in the host, for which a plan adds nothing.</summary>
        public const AgentTurnScope Host = AgentTurnScope.Action;
    }

    AgentTurnScope Scope { get; }

    string? SessionMode { get; }

    RunPace Pace { get; }

    ActivePlanState? StructuredPlan { get; }

    bool ToolExecutedThisRun { get; }

    IReadOnlyList<CommittedFeature> CommittedFeatures { get; }

    void AdoptStructuredPlan(ActivePlanState plan);
}

/// <summary>What the concept-proposal tool reads from and records on the running loop.</summary>
public interface IConceptProposalPort
{
    bool NativeFeatureEngineInvokedThisLoop { get; }

    /// <summary>Whether this turn offers the model the concept-proposal tool.</summary>
    bool ConceptProposalOffered { get; }

    bool SuppressConceptProposal { get; }

    void CaptureConceptProposal(ConceptProposalCapture capture);
}
