namespace Vellafen.FeatureEngine.DesignReasoning;
/// <summary>
/// A proposal is built even when no load was given; check IsGrounded before treating Components as
/// sizing, since the list is then empty.
/// </summary>
public sealed record DesignProposal(
    string Title,
    ExtractedRequirement Requirement,
    MaterialGrade Material,
    IReadOnlyList<ProposedComponent> Components,
    IReadOnlyList<string> Assumptions,
    IReadOnlyList<string> OpenQuestions,
    string NextStep)
{
    /// <summary>
    /// True when enough was specified to size at least one component. A false value means the
    /// output is a list of questions, not a design — the UI must say so.
    /// </summary>
    public bool IsGrounded => Requirement.EffectiveForceN != null;
}
