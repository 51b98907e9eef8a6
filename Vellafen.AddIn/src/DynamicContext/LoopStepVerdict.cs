using Vellafen.AddIn.Core.Concepts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What one loop step decided: pass on, continue the loop, or end the segment with an outcome.</summary>
internal readonly struct LoopStepVerdict
{
    /// <summary>
    /// Pass, the default value, has IsContinue false and no Outcome, so it is neither a continue
    /// nor a return.
    /// </summary>
    public bool                            IsContinue { get; }
    /// <summary>The outcome the verdict returns when it ends the segment; null when it does not end it.</summary>
    public AgentOutcome?                   Outcome { get; }

    private LoopStepVerdict(bool isContinue, AgentOutcome? outcome)
    {
        IsContinue = isContinue;
        Outcome = outcome;
    }

    /// <summary>
    /// default(LoopStepVerdict) is Pass, so an uninitialised verdict passes on rather than ending
    /// the segment.
    /// </summary>
    public static LoopStepVerdict Pass => default;
    public static LoopStepVerdict Continue => new(isContinue: true, null);

    /// <summary>Ends the segment with the given outcome.</summary>
    public static LoopStepVerdict Return(AgentOutcome outcome)
        => new(isContinue: false, outcome);

    /// <summary>
    /// Lets the compiler treat Outcome as non-null once IsReturn has been checked true.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, nameof(Outcome))]
    public bool IsReturn => Outcome is not null;
}
