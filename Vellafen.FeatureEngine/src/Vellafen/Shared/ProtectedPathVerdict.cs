namespace Vellafen.Shared;

/// <summary>
/// How a protected-path decision came out: allowed, needing approval under the rule that matched, or
/// undecidable with the reason why.
///
/// <para>
/// A rule set this client could not read is <see cref="Undecidable"/> rather than
/// <see cref="Allowed"/>: rules the checker cannot read must not read as permission.
/// </para>
/// </summary>
public readonly record struct ProtectedPathVerdict(
    ProtectedPathOutcome Outcome,
    string Pattern,
    string Reason)
{
    /// <summary>
    /// A single shared instance with empty pattern and reason, since an allowed verdict has no rule
    /// to name.
    /// </summary>
    public static readonly ProtectedPathVerdict Allowed = new(ProtectedPathOutcome.Allowed, "", "");

    /// <summary>
    /// The rule's note travels in Reason, which is how the refusal message picks up the note as its
    /// explanation.
    /// </summary>
    public static ProtectedPathVerdict RequiresApproval(ProtectedPathRule rule) =>
        new(ProtectedPathOutcome.ApprovalRequired, rule.Pattern, rule.Note);

    /// <summary>
    /// A blank reason is replaced by a generic one, so an Undecidable refusal always has words to
    /// put after "because".
    /// </summary>
    public static ProtectedPathVerdict Undecidable(string? reason) =>
        new(
            ProtectedPathOutcome.Undecidable,
            "",
            string.IsNullOrWhiteSpace(reason)
                ? "the organisation's protected-path rules could not be read"
                : reason.Trim());

    /// <summary>True for any outcome a write must stop on.</summary>
    public bool Refuses => Outcome != ProtectedPathOutcome.Allowed;

    /// <summary>
    /// True when this verdict stops a write under the given enforcement stance.
    ///
    /// <para>
    /// Under <see cref="ProtectedPathStance.RulesOnly"/> only
    /// <see cref="ProtectedPathOutcome.ApprovalRequired"/> stops; under every other stance any
    /// refusing outcome does.
    /// </para>
    /// </summary>
    public bool RefusesUnder(ProtectedPathStance stance) => stance switch
    {
        ProtectedPathStance.RulesOnly => Outcome == ProtectedPathOutcome.ApprovalRequired,
        _ => Refuses,
    };
}
