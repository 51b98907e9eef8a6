namespace Vellafen.Drawings.Families;

/// <summary>
/// One number, or string, a drafting standard leaves to the documentation of the
/// people applying it rather than choosing one itself.
///
/// <para>
/// A clause that carries a <see cref="RulePath"/> reads the derivation the
/// learn-from-files pass recorded in place of the family table's value: what a
/// file demonstrably did, over what the standard recommends.
/// </para>
/// </summary>
/// <param name="Name">The clause, and nothing else: which convention says how many.</param>
/// <param name="RulePath">
/// The name of the learned rule that derives this clause's value from the
/// documents it was taught from, or <c>null</c> when nothing derives it.
/// </param>
/// <param name="RuleIsScoped">
/// True when the rule is placed per view rather than globally and so carries a
/// scope of the view it derived from.
/// </param>
/// <param name="RuleValuePath">
/// The path to the value within the rule's value object; <c>null</c> when the
/// value is the rule's whole value.
/// </param>
public sealed record FamilyClause(
    string Name,
    string? RulePath = null,
    bool RuleIsScoped = false,
    IReadOnlyList<string>? RuleValuePath = null);
