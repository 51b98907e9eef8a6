namespace Vellafen.Drawings.Execution.Toolbox.Query;

using System.Text.Json;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// The drafting-standard rules in force on a drawing, one line per rule, so a caller can see what a drawing is
/// checked against.
/// </summary>
/// <remarks>
/// Rules of the drawing's own part-type scope and its legacy scope come first; the universal <c>any</c> scope comes last.
/// </remarks>
public static class StandardTopic
{
    /// <summary>
    /// Sorting puts rules of this scope last; OrderBy is stable, so rules keep their order within
    /// each group.
    /// </summary>
    const string AnyScope = "any";

    /// <param name="partTypeScope">The drawing's part-type scope, or <c>null</c> for all scopes.</param>
    /// <param name="kind">A rule kind to narrow to, or <c>null</c> for all together.</param>
    public static IReadOnlyList<string> Lines(StandardRuleSet rules, string? partTypeScope, string? kind)
    {
        // Kind is trimmed and matched ignoring case, while scopes are matched by exact ordinal
        // comparison.
        ArgumentNullException.ThrowIfNull(rules);
        // A null scope means no scope filter at all, which is different from an empty list.
        var scopes = partTypeScope is { } scope ? ScopesServing(scope) : null;
        var scoped = rules.Rules
                          .Where(rule => scopes is null || scopes.Contains(rule.Scope, StringComparer.Ordinal))
                          .Where(rule => kind is null || string.Equals(RuleKinds.Of(rule), kind.Trim(), StringComparison.OrdinalIgnoreCase))
                          .OrderBy(rule => string.Equals(rule.Scope, AnyScope, StringComparison.Ordinal));
        // The list is built eagerly, so a changing rule set after the call does not alter the
        // result.
        return [.. scoped.Select(Line)];
    }

    /// <summary>The scope a reader is told the rules were taken from.</summary>
    public static string Note(string? partTypeScope) => "scope " + QueryText.Token(partTypeScope);

    /// <summary>
    /// The scopes whose rules apply to a part type: its own, its legacy one where there is one, and the universal
    /// <c>any</c> scope.
    /// </summary>
    static IReadOnlyList<string> ScopesServing(string partTypeScope) =>
        [.. new[] { partTypeScope, RuleScopes.LegacyScopeOf(partTypeScope), AnyScope }.OfType<string>()];

    /// <summary>
    /// The rule kind is computed once for the type field and once for the line's kind; both use the
    /// same call.
    /// </summary>
    static string Line(StandardRule rule) => new QueryLine(QueryItemKinds.Rule)
        .With("path", QueryText.Token(rule.Path))
        .With("scope", QueryText.Token(rule.Scope))
        .With("type", QueryText.Token(RuleKinds.Of(rule)))
        .With("text", QueryText.FencedOrAbsent(rule.Statement))
        .With("value", QueryText.FencedOrAbsent(rule.Value?.ToJsonString()))
        .As(RuleKinds.Of(rule)).Line;
}
