namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>A statement's read back: the outcome of the change it declares, plus the change it caused beyond those.</summary>
public sealed record StatementReadBack(string Statement, string Op, ReadBackOutcome Outcome, string Evidence)
{
    /// <summary>The number of changes the statement's cascades explain that its own judgement does not claim.</summary>
    public int Dependents { get; init; }

    /// <summary>Names the statement, what it declared — and what cascaded on from it.</summary>
    public string Describe() => $"{Statement} {Op} {Word(Outcome)}: {Evidence}"
        + (Dependents > 0 ? $" (+{Dependents} dependent change(s))" : "");

    /// <summary>
    /// An outcome with no word throws, so a new outcome fails loudly instead of describing itself
    /// blank.
    /// </summary>
    private static string Word(ReadBackOutcome outcome) => outcome switch
    {
        ReadBackOutcome.Proven => "proven",
        ReadBackOutcome.NotObserved => "not observed",
        ReadBackOutcome.Unobservable => "unobservable",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "a read-back outcome with no word"),
    };
}
