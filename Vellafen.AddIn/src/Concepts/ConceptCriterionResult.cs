namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// Detail and ReaderDetail differ only when the finding carries an instruction. ReaderDetail is the
/// one to show the user.
/// </summary>
public sealed record ConceptCriterionResult(
    ConceptCriterion Criterion,
    ConceptCriterionStatus Status,
    CriterionDetail Finding)
{
    /// <summary>What the model is told the criterion established - the instruction included.</summary>
    public string Detail => Finding.ForTheModel;

    /// <summary>
    /// The sentence the user is shown, which carries none of what the model is given about
    /// reading it.
    /// </summary>
    public string ReaderDetail => Finding.ForTheReader;
}
