using Vellafen.AddIn.Core.Concepts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Per-step scratch state of the streaming loop: the macro and concept-proposal captures, the flag that says whether the runner blocked anything this step, and the arguments cut off mid-flight.</summary>
public sealed class StepScratchState
{
    /// <summary>Every mutation argument cut off mid-flight, most recent last.</summary>
    public List<string> CutOffMidArguments { get; } = new();
    /// <summary>
    /// Replaced as a whole list rather than changed in place; it defaults to empty, never null.
    /// </summary>
    public IReadOnlyList<string> ChangesThatDidNotLand { get; set; } = Array.Empty<string>();
    /// <summary>The macro the model emitted this step, if any.</summary>
    public MacroEmitCapture?     CapturedMacroEmit { get; set; }

    public ConceptProposalCapture? CapturedConceptProposal { get; set; }
    /// <summary>Whether the runner blocked a tool this step.</summary>
    public bool                  RunnerBlockedThisStep { get; set; }

    /// <summary>
    /// This file holds per-step state only; nothing shown here resets these values between steps.
    /// </summary>
    public bool                  PlanCommitExpectedThisStep { get; set; }
}
