/*
 * Mines the detail views of the reference drawings into two observed rules that are appended to
 * the rule set through Observed. The first rule tallies how much detail views are enlarged against
 * their parent. The second summarizes subject kinds, placement direction and gap, subject scopes
 * and detail views per drawing. No rule is added when no reference has a detail view.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

public sealed partial class RuleMiner
{
    /// <summary>
    /// What detail views look like and where they are put.
    /// </summary>
    private void DetailRules(StandardRuleSet set, string scope, List<MinedReference> refs)
    {
        // Each detail view is paired with its record and model so the helpers can find its parent
        // in the same model, and a reference with several detail views adds several entries.
        var details = refs
            .SelectMany(r => r.Ddm.Views.Where(v => v.Type == "detail").Select(v => (record: r.Record, model: r.Ddm, view: v)))
            .ToList();
        // Returning here adds neither rule for a scope whose references hold no detail views.
        if (details.Count == 0)
        {
            return;
        }

        // Views whose ratio comes back null are dropped, so the ratio total can be smaller than
        // the number of detail views.
        var ratios = details.Select(d => new { d.record, ratio = DetailRatio(d.view, d.model) }).Where(d => d.ratio is not null)
            .Select(d => (d.record, (double)d.ratio!)).ToList();
        if (ratios.Count > 0)
        {
            // Ratios are grouped by exact value, most frequent first, and the largest group is the
            // support against all ratios. For example, ratios 2, 2, 4 give 2x (2) and 4x (1),
            // which is support 2 of 3. The "feature size" text is passed only when more than one
            // ratio occurs.
            var groups = ratios.GroupBy(r => r.Item2).OrderByDescending(g => g.Count()).ToList();
            set.Rules.Add(Observed("learn.details.scaleRatio", scope,
                $"Detail views are enlarged {string.Join(", ", groups.Select(g => $"{g.Key:0.##}x ({g.Count()})"))} relative to their parent.",
                new JsonArray(groups.Select(g => (JsonNode)new JsonObject { ["ratio"] = g.Key, ["seen"] = g.Count() }).ToArray()),
                ratios.Select(r => r.record), groups[0].Count(), ratios.Count, "the enlargement chosen for a new detail view",
                groups.Count > 1 ? "feature size" : null));
        }

        // Grouping by subject kind uses ordinal comparison, and each kind gets its own ratio,
        // span, cut and parent-role figures.
        var subjects = details
            .Select(d => new { d.record, d.view, d.model, kind = DetailSubjectKind(d.view) })
            .GroupBy(d => d.kind, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ToList();
        var bySubject = subjects.Select(g => (JsonNode)new JsonObject
        {
            ["kind"] = g.Key,
            ["count"] = g.Count(),
            ["scaleRatioToParent"] = MedianAndRange(g.Select(d => DetailRatio(d.view, d.model)).Where(r => r is not null).Select(r => (double)r!), 6),
            ["circleSpanOfParent"] = MedianAndRange(g.Select(d => CircleSpanOfParent(d.view, d.model)).Where(r => r is not null).Select(r => (double)r!), 3),
            ["cutOfParentExtent"] = CutOfParentExtent(g.Select(d => (d.view, d.model))),
            ["parentRole"] = MostOften(g.Select(d => ParentRole(d.view, d.model)))
        }).ToArray();

        // Placement gives a direction and a gap in millimetres for each view, and views without
        // one are dropped.
        var where = details.Select(d => new { d.record, place = Placement(d.view, d.model) }).Where(d => d.place is not null)
            .Select(d => (d.record, (System.ValueTuple<string, double>)d.place!)).ToList();
        var along = where.GroupBy(r => r.Item2.Item1, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ToList();

        // Only views with a DetailSubject count toward subjectScope.
        var targets = details.Where(d => d.view.DetailSubject is not null)
            .GroupBy(d => d.view.DetailSubject!.Scope, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ToList();
        // The summary regroups directions in order of first appearance, not by count.
        var summary = $"{details.Count} detail views over {bySubject.Length} kinds of subject" +
            (ratios.Count > 0 ? $", enlarged {Describe(ratios.Select(r => r.Item2))}x against their parent" : "") +
            (where.Count > 0 ? $", placed {string.Join(", ", where.GroupBy(r => r.Item2.Item1, StringComparer.Ordinal).Select(g => $"{g.Key} x{g.Count()}"))} of it." : ".");
        // Support is the number of distinct records with a detail view out of all references, and
        // perDrawing divides all detail views by references, so 5 views over 4 references gives
        // 1.25.
        set.Rules.Add(Observed("learn.views.detail_targets", scope, summary,
            new JsonObject
            {
                ["targets"] = new JsonArray(bySubject),
                ["scaleRatioToParent"] = MedianAndRange(ratios.Select(r => r.Item2), 6),
                ["circleSpanOfParent"] = MedianAndRange(details.Select(d => CircleSpanOfParent(d.view, d.model)).Where(r => r is not null).Select(r => (double)r!), 3),
                ["placement"] = where.Count == 0 ? null : new JsonObject
                {
                    ["relativeTo"] = DetailRelativeTo,
                    ["direction"] = new JsonArray(along.Select(g => (JsonNode)new JsonObject { ["direction"] = g.Key, ["seen"] = g.Count() }).ToArray()),
                    ["gapMm"] = Stats(where.Select(r => r.Item2.Item2))
                },
                ["subjectScope"] = new JsonArray(targets.Select(g => (JsonNode)new JsonObject { ["scope"] = g.Key, ["seen"] = g.Count() }).ToArray()),
                ["perDrawing"] = Math.Round((double)details.Count / refs.Count, 2)
            },
            details.Select(d => d.record),
            details.Select(d => d.record).Distinct().Count(), refs.Count,
            "what a new drawing of this kind gets a detail view of, how much it is enlarged and where it sits", null));
    }
}
