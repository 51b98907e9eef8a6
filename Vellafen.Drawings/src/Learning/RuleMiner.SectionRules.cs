/*
 * Adds one observed rule describing how section views are labelled and hatched in a scope's
 * reference drawings. Section views are paired with their record, their labels become a sorted
 * distinct set, and hatch patterns are grouped and ranked by frequency; support is counted as
 * distinct records out of all references.
 */
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// Mines observed drafting discipline out of drawings that were
/// already produced by hand.
/// </summary>
public sealed partial class RuleMiner
{
    private void SectionRulesInScope(StandardRuleSet set, string scope, List<MinedReference> refs)
    {
        var secViews = refs.SelectMany(r =>
            r.Ddm.Views.Where(v => v.Type == "section").Select(v => (r.Record, v))).ToList();
        // With no section views there is nothing to describe, so no rule is added, even when hatch
        // styles exist.
        if (secViews.Count == 0)
        {
            return;
        }

        var labels = secViews.Select(s => DrawingViewLabels.DependentLabel("section", s.v.Name))
            .Where(static l => l is not null)
            .Distinct()
            .OrderBy(static l => l, StringComparer.Ordinal)
            .ToList();

        // Hatch patterns come from every reference, not only those with section views; null and
        // empty patterns are dropped, and the most frequent group comes first, so hatches[0] names
        // the text's pattern.
        var hatches = refs.SelectMany(r => r.Ddm.Annotations.HatchStyles.Select(h => h.Pattern ?? ""))
            .Where(static p => p.Length > 0)
            .GroupBy(static p => p, StringComparer.Ordinal)
            .OrderByDescending(static g => g.Count())
            .ToList();

        // Seen counts distinct records, so a drawing with three section views counts once against
        // refs.Count.
        set.Rules.Add(Observed(
            "learn.sections.convention",
            scope,
            $"Section views are labelled {string.Join(", ", labels)}"
            + (hatches.Count > 0 ? $" and hatched with {hatches[0].Key}" : "")
            + ".",
            new JsonObject
            {
                ["labels"] = new JsonArray(labels.Select(static l => (JsonNode)JsonValue.Create(l)!).ToArray()),
                ["hatchPatterns"] = new JsonArray(hatches.Select(static h => (JsonNode)new JsonObject
                {
                    ["pattern"] = h.Key,
                    ["seen"] = h.Count(),
                }).ToArray()),
                ["references"] = secViews.Select(static s => s.Record).Distinct().Count(),
            },
            secViews.Select(static s => s.Record),
            seen: secViews.Select(static s => s.Record).Distinct().Count(),
            of: refs.Count,
            consequence: "how section views are labelled and hatched"));
    }
}
