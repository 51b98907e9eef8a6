using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>The answer to looking up one rule path for one scope, and the scope that answer came from.</summary>
public sealed record RuleLookup(StandardRule? Rule, string Path, string RequestedScope, string? FoundScope, string Kind)
{
    /// <summary>True when a rule — at the requested scope or through `any` — answered.</summary>
    public bool Found => Rule != null;

    /// <summary>True when the answer came from the `any` scope rather than the requested one: taken, but said.</summary>
    public bool FellBackToAny => Found && string.Equals(FoundScope, RuleScopes.Any, StringComparison.Ordinal);

    /// <summary>
    /// True when there is nothing to take and VELLAFEN must ask rather than guess. A policy decision
    /// never falls back to `any`, so a policy rule for one part type leaves every other part type to be asked.
    /// </summary>
    public bool MustAsk => !Found && string.Equals(Kind, RuleKinds.Policy, StringComparison.Ordinal);

    /// <summary>
    /// One plain sentence a panel or a report can show for the lookup, naming the scope the rule
    /// actually came from.
    /// </summary>
    public string Describe()
    {
        // A fallback answer names both scopes so the reader sees the rule was borrowed, not
        // learned for the requested part type.
        if (Found) return FellBackToAny
            ? $"{Path} comes from the any scope, not from {RequestedScope}"
            : $"{Path} comes from {RequestedScope}";

        // Only a policy miss is phrased as a refusal to borrow; other kinds missed because neither
        // the scope nor `any` carried the path.
        return MustAsk
            ? $"{Path} is unknown for {RequestedScope}; a policy rule never borrows another part type's"
            : $"{Path} is unknown for {RequestedScope} and no any rule carries it";
    }
}

/// <summary>Resolves a rule path for a scope against a rule set.</summary>
public static class StandardRuleLookup
{
    /// <summary>
    /// The one rule a requested scope resolves to: the scope's own rule, else one filed under its legacy label;
    /// then `any` only for a kind that may fall back; else nothing. A policy rule never borrows another
    /// scope's, so its answer is ask-the-user, not the `any` default.
    /// </summary>
    public static RuleLookup Find(StandardRuleSet set, string path, string partTypeScope)
    {
        // Blank path or scope throws before any lookup, so a RuleLookup never carries an empty
        // Path or RequestedScope.
        ArgumentNullException.ThrowIfNull(set);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(partTypeScope);

        // The kind is taken from the path alone here, because no rule has been found yet to supply
        // its own channel.
        var kind = RuleKinds.Of(path, ChannelOf(path));

        var directScope = InScope(set, path, partTypeScope);
        // A scope is also answered by a rule filed under its retired label: `machined` reads `part`.
        var legacyScope = directScope is null ? InScope(set, path, RuleScopes.LegacyScopeOf(partTypeScope)) : null;

        var scoped = directScope ?? legacyScope;
        // A found rule reports its own stored scope, so a legacy hit shows `part` as FoundScope,
        // not the requested `machined`.
        if (scoped is not null) return new(scoped, path, partTypeScope, scoped.Scope, RuleKinds.Of(scoped));

        // A policy path stops here, so a missing scoped policy rule stays missing even when an
        // `any` rule exists.
        if (!RuleKinds.FallsBackToAny(kind)) return new(null, path, partTypeScope, null, kind);

        var any = InScope(set, path, RuleScopes.Any);
        return any is null
            ? new(null, path, partTypeScope, null, kind)
            : new(any, path, partTypeScope, RuleScopes.Any, RuleKinds.Of(any));
    }

    /// <summary>
    /// Matching is ordinal on both path and scope, and the first match in list order wins when
    /// duplicates exist.
    /// </summary>
    private static StandardRule? InScope(StandardRuleSet set, string path, string? scope)
        => scope is null
            ? null
            : set.Rules.FirstOrDefault(rule =>
                string.Equals(rule.Path, path, StringComparison.Ordinal)
                && string.Equals(rule.Scope, scope, StringComparison.Ordinal));

    /// <summary>A `copy.` path rides the `copy` channel; everything else rides the learn channel.</summary>
    private static string ChannelOf(string path) => path.StartsWith("copy.", StringComparison.Ordinal)
        ? RuleKinds.Copy
        : "learn";
}
