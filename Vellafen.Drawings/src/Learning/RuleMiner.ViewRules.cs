/*
 * Mines view rules from reference drawings, one scope at a time. For each scope it records the
 * most common set of views, then the most common model orientation used as the front view, then
 * passes the same drawings to the scale, display and layout rule builders. The display rule picks
 * the most frequent display mode for each view role. Every rule goes into the given rule set
 * through Observed, with its counts and evidence records.
 */
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

public sealed partial class RuleMiner
{
    private void ViewRules(StandardRuleSet set, List<MinedReference> refs)
    {
        foreach (var scope in Scopes(refs))
        {
            var done = refs.Where(r => r.Scope == scope).ToList();
            var sets = done.Select(r => (Record: r.Record, Names: ViewSetKey(r.Ddm))).ToList();
            // Drawings share a bucket only when their view names join to the same ordinal string,
            // so a list of Front and Top gives the key "Front,Top".
            var buckets = sets.GroupBy(s => string.Join(',', s.Names), StringComparer.Ordinal)
                .OrderByDescending(g => g.Count()).ToList();
            // On a tie in count, the bucket whose key turned up first wins, because
            // OrderByDescending keeps the input order of equal elements.
            var top = buckets[0];
            // Every member of a bucket has the same joined key, so the first member's names stand
            // for the whole bucket.
            var names = top.First().Names;
            set.Rules.Add(Observed(
                path: "learn.views.set",
                scope: scope,
                statement: buckets.Count == 1
                    ? $"{Cap(scope)} drawings carry the views {string.Join(", ", names)}."
                    : $"{Cap(scope)} drawings carry {buckets.Count} different view sets; the most common is {string.Join(", ", names)} ({top.Count()} of {sets.Count}).",
                value: new JsonArray([.. buckets.Select(g => (JsonNode)new JsonObject
                {
                    ["views"] = new JsonArray([.. g.First().Names.Select(v => (JsonNode)JsonValue.Create(v)!)]),
                    ["seen"] = g.Count(),
                    ["fingerprints"] = new JsonArray([.. g.Select(x => (JsonNode)JsonValue.Create(x.Record.Fingerprint)!)])
                })]),
                evidence: done.Select(r => r.Record).ToList(),
                seen: top.Count(),
                of: sets.Count,
                consequence: "which views a new drawing of this kind starts with"));

            // Drawings for which BaseOrientation returns null drop out of this rule's counts and
            // evidence, so its total can be smaller than the view-set total.
            var fronted = done.Select(r => (Record: r.Record, Model: DdmViewRoles.BaseOrientation(r.Ddm)))
                .Where(x => x.Model is not null).ToList();
            if (fronted.Count > 0)
            {
                var fronts = fronted.GroupBy(f => f.Model!, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ToList();
                set.Rules.Add(Observed(
                    path: "learn.views.front",
                    scope: scope,
                    statement: fronts.Count == 1
                        ? $"{Cap(scope)} drawings put the model's {fronts[0].Key} view in front."
                        : $"{Cap(scope)} drawings use {fronts.Count} different front views; the most common is {fronts[0].Key} ({fronts[0].Count()} of {fronted.Count}).",
                    value: JsonValue.Create(fronts[0].Key)!,
                    evidence: fronted.Select(f => f.Record).ToList(),
                    seen: fronts[0].Count(),
                    of: fronted.Count,
                    consequence: "which model orientation becomes the front view"));
            }

            // These builders get every drawing in the scope, not only the ones with a known front
            // orientation.
            ViewScaleRules(set, scope, done);
            ViewDisplayRules(set, scope, done);
            LayoutRules(set, scope, done);
        }
    }

    /// <summary>How each role's views are drawn: the most common display mode per role,
    /// ties broken by the mode's name.</summary>
    private void ViewDisplayRules(StandardRuleSet set, string scope, List<MinedReference> refs)
    {
        // Views with no role or no display mode are dropped here, so they are never counted.
        var seen = refs.SelectMany(r => r.Ddm.Views.Select(view => (Record: r.Record, Role: ViewRole(view, r.Ddm), view.DisplayMode)))
            .Where(entry => !string.IsNullOrEmpty(entry.Role) && !string.IsNullOrEmpty(entry.DisplayMode)).ToList();
        // No display rule is added when no view in the scope has both a role and a mode.
        if (seen.Count == 0)
        {
            return;
        }

        // If a role appears three times, twice shaded and once with hidden lines removed, it gets
        // the shaded mode with shown 2 and seen 3; a one-to-one tie goes to the mode whose name
        // sorts first.
        var modes = seen.GroupBy(entry => entry.Role!, StringComparer.Ordinal)
            .Select(group => (role: group.Key, mode: group.GroupBy(entry => entry.DisplayMode!, StringComparer.Ordinal).OrderByDescending(mode => mode.Count()).ThenBy(mode => mode.Key, StringComparer.Ordinal).First(), seen: group.Count()))
            .OrderBy(role => role.role, StringComparer.Ordinal).ToList();
        // seen counts distinct drawings with at least one usable view, while of counts every
        // drawing in the scope.
        set.Rules.Add(Observed(
            path: "learn.views.display",
            scope: scope,
            statement: $"{Cap(scope)} drawings show their views {string.Join(", ", modes.Select(role => role.role + " " + role.mode.Key))}.",
            value: new JsonArray([.. modes.Select(role => (JsonNode)new JsonObject
            {
                ["role"] = role.role,
                ["displayMode"] = role.mode.Key,
                ["shown"] = role.mode.Count(),
                ["seen"] = role.seen
            })]),
            evidence: seen.Select(entry => entry.Record).Distinct().ToList(),
            seen: seen.Select(entry => entry.Record).Distinct().Count(),
            of: refs.Count,
            consequence: "whether a view of that kind is drawn shaded or with its hidden lines removed"));
    }
}
