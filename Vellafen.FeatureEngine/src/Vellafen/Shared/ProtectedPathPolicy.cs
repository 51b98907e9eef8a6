namespace Vellafen.Shared;

/// <summary>
/// The organisation's protected-path rules, and what they say about one document about to be saved.
///
/// <para>
/// <b>Failure mode: fail closed.</b> A rule set this client cannot read, or a document path it cannot
/// read against rules that do name paths, is <see cref="ProtectedPathOutcome.Undecidable"/> rather
/// than allowed.
/// </para>
/// </summary>
public sealed class ProtectedPathPolicy
{
    /// <summary>
    /// Kept in the order the server sent them, because the first pattern that matches decides which
    /// rule a refusal names.
    /// </summary>
    private readonly IReadOnlyList<ProtectedPathRule> _rules;
    /// <summary>
    /// Empty means the rules were read; any other text marks the set unreadable and is the reason
    /// every verdict will carry.
    /// </summary>
    private readonly string _unavailableReason;

    private ProtectedPathPolicy(IReadOnlyList<ProtectedPathRule> rules, string unavailableReason)
    {
        _rules             = rules;
        _unavailableReason = unavailableReason;
    }

    /// <summary>A policy with no rules, which allows every document.</summary>
    public static readonly ProtectedPathPolicy NoRules = new([], "");

    /// <summary>
    /// Build a policy from the rules the server sent, in the order they must match.
    /// An empty or absent list is the <see cref="NoRules"/> policy, so a client that cannot yet
    /// receive rules and a server with none configured behave identically.
    ///
    /// <para>
    /// Fail closed. If any rule cannot be read — an empty or overlong pattern, a pattern naming no
    /// path segment, or an overlong note — the <i>whole</i> set comes back <see cref="IsAvailable"/>
    /// false. The check's subject is the client's ability to read the rules, so one rule it cannot
    /// read makes the whole set unreadable rather than leaving the other rules answerable.
    /// </para>
    /// </summary>
    public static ProtectedPathPolicy Of(IReadOnlyList<ProtectedPathRule>? rules)
    {
        // No rules and no list behave the same, so a client that has no rules yet still allows
        // every save.
        if (rules is null || rules.Count == 0) return NoRules;

        var normalised = new List<ProtectedPathRule>(rules.Count);
        foreach (var rule in rules)
        {
            // A null rule reaches the normaliser as a null pattern, which fails the empty-pattern
            // check and makes the whole set unreadable.
            if (!ProtectedPathRules.TryNormalize(rule?.Pattern, rule?.Note, out var definition, out _))
            {
                // Do not drop the one that was unreadable and answer for the rest: the rule this
                // client cannot read is exactly the one that might name the path changing next, so
                // the whole set is unreadable rather than the other rules being trusted.
                return Unavailable("the organisation's protected-path rules contain a rule this client cannot read");
            }
            normalised.Add(definition);
        }
        // An empty reason here is what makes IsAvailable true for a set that was read in full.
        return new ProtectedPathPolicy(normalised, "");
    }

    /// <summary>
    /// A policy whose rules could not be read: every saved document it is asked about is
    /// <see cref="ProtectedPathOutcome.Undecidable"/>, naming <paramref name="reason"/>.
    /// </summary>
    public static ProtectedPathPolicy Unavailable(string? reason) =>
        new([], string.IsNullOrWhiteSpace(reason) ? "the organisation's protected-path rules could not be read" : reason.Trim());

    /// <summary>Whether the rules could be read. False is fail-closed: every save is asked, because
    /// what they say cannot be known.</summary>
    public bool IsAvailable => _unavailableReason.Length == 0;

    /// <summary>
    /// These are the normalised rules, not the ones the server sent, so a pattern read back here
    /// may differ from the one sent.
    /// </summary>
    public IReadOnlyList<ProtectedPathRule> Rules => _rules;

    // -------------------------------------------------------------------- outcome

    /// <summary>
    /// What these rules say about a document's full path: not covered, covered by the first rule
    /// that matched, or undecidable.
    /// </summary>
    public ProtectedPathVerdict Evaluate(ProtectedPathTarget target)
    {
        // A document with no file path — an unsaved template, a session that has not saved yet, or a
        // blank active-document reference —
        // has nothing for a path rule to name. This is not a failure: there is no path to ask about, so
        // there is nothing left to check and no approval to be withheld.
        if (target.PathIsReadable && !target.IsSavedToDisk) return ProtectedPathVerdict.Allowed;

        // A rule set this client cannot read is not absent: allowing on an unknown answer would let a
        // protected document through, so the verdict is Undecidable.
        if (!IsAvailable) return ProtectedPathVerdict.Undecidable(_unavailableReason);

        // Rules that were read and named no path mean allowed.
        if (_rules.Count == 0) return ProtectedPathVerdict.Allowed;

        // A path that could not be read against rules which do name paths is not allowed either: the
        // subject here is the client's ability to read, not the path.
        if (!target.PathIsReadable) return ProtectedPathVerdict.Undecidable("the document's file path could not be read");

        // Only the first match counts, so when two rules cover one path the earlier rule's pattern
        // and note are what the refusal shows.
        foreach (var rule in _rules)
            if (ProtectedPathGlob.Matches(rule.Pattern, target.Path))
                return ProtectedPathVerdict.RequiresApproval(rule);

        // The rules were read and name paths, yet none covers this path.
        return ProtectedPathVerdict.Allowed;
    }
}
