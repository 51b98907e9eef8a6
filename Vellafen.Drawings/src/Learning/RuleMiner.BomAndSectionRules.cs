/*
 * Learns bill-of-materials conventions from reference drawings and runs section and detail mining
 * for each scope. BomRules gathers every BOM table, groups them by the serialized shape that
 * BomShape builds, and takes the most common shape as the norm. It then adds the norm's most
 * common anchor corner, its offsets and the balloon roles from BalloonViews, and records an
 * observed rule with its support counts. SectionRules filters references by scope before mining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

public sealed partial class RuleMiner
{
    private void BomRules(
        StandardRuleSet set,
        string scope,
        List<MinedReference> refs)
    {
        var boms = new List<(ReferenceRecord Record, DrawingDocumentModel Ddm, DdmTable Table)>();
        foreach (var target in refs)
        {
            boms.AddRange(
                from table in target.Ddm.Tables where table.Bom != null
                select (target.Record, target.Ddm, table));
        }

        // With no BOM tables nothing is recorded, and this return keeps the `[0]` on the grouped
        // list below from failing.
        if (boms.Count == 0) return;

        // The categorical columns: how many columns, in what order, carrying
        // which custom properties, and whether down-to-the-piece.
        var shapes = boms.GroupBy(
            b => BomShape(b.Table.Bom!).ToJsonString(),
            StringComparer.Ordinal);
        // Ties keep their first-seen order, so with 3 of 5 BOMs sharing shape A and 2 sharing B, A
        // wins and is reported as 3 of 5.
        var theNorm = shapes.OrderByDescending(g => g.Count()).ToList()[0];
        // Rebuilt from the first table rather than parsed from the key, so there is a fresh object
        // to add the anchor, offset and balloon fields to.
        var bend = BomShape(theNorm.First().Table.Bom!);

        // Where the customer puts it, off a configured corner.
        var anchored = theNorm.Select(b => new
            {
                b.Table,
                Anchor = DdmSheetCorners.Nearest(
                    b.Ddm.Sheets.FirstOrDefault(s => s.Id == b.Table.Sheet),
                    DdmTables.BoxM(b.Table)),
            })
            .Where(a => a.Anchor.HasValue).ToList();
        if (anchored.Count == 0)
        {
            set.Diagnostics.Add(
                $"the {scope} bill of materials was read without an anchor corner, " +
                "so where the customer puts it on the sheet was not learned");
        }
        // Null when no table resolved a corner, which then sets both anchorRelativeTo and offsetMm
        // to null.
        var corners = anchored.Count == 0 ? null
            : anchored.GroupBy(
                    a => a.Anchor!.Value.Corner, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count()).First();
        // configuredAnchor and anchored come from the first table in the winning corner group
        // only.
        bend["anchorRelativeTo"] = corners == null ? null : new JsonObject
        {
            ["corner"] = corners.Key,
            ["configuredAnchor"] = corners.First().Table.AnchorType,
            ["anchored"] = corners.First().Table.Anchored,
        };
        // Each axis takes the 0.5 percentile of that corner group's offsets, rounded to one
        // decimal.
        bend["offsetMm"] = corners == null ? null : new JsonArray(
            Math.Round(Percentile(corners.Select(a => a.Anchor!.Value.OffsetMm[0]).ToList(), 0.5), 1),
            Math.Round(Percentile(corners.Select(a => a.Anchor!.Value.OffsetMm[1]).ToList(), 0.5), 1));

        // Which views carry balloons, in what role.
        var onViews = BalloonViews(refs);

        bend["balloonViews"] = new JsonArray(onViews.ToArray());
        set.Rules.Add(Observed(
            "learn.tables.bom", scope,
            $"The bill of materials is {theNorm.First().Table.Bom!.Type ?? "an unread type"} with " +
            $"{bend["columns"]!.AsArray().Count} columns" +
            (theNorm.First().Table.Bom!.DetailedCutList == true
                ? ", detailed down to the weldment cut list" : "") +
            (corners == null ? "." : $", sitting at the {corners.Key} of the sheet."),
            bend, theNorm.Select(b => b.Record), theNorm.Count(), boms.Count,
            "the bill of materials a new drawing of this kind is given, and which " +
            "views carry its balloons"));
    }

    /// <summary>
    /// Columns are ordered by Index so that two tables with the same columns listed in a different
    /// order give the same grouping key.
    /// </summary>
    private static JsonObject BomShape(DdmBom bom) => new()
    {
        // Whether Solidworks knows it as a weldment or a cut list is a
        // setting of the table, and a new standard has to be configured to
        // read as the customer's, so it is part of what is learned.
        ["bomType"] = bom.Type,
        ["numbering"] = bom.Numbering,
        ["detailedCutList"] = bom.DetailedCutList,
        ["columns"] = new JsonArray(bom.Columns.OrderBy(c => c.Index).Select(c => (JsonNode)new JsonObject
        {
            ["title"] = c.Title,
            ["customProperty"] = c.CustomProperty,
        }).ToArray()),
    };

    /// <summary>
    /// Counts balloon notes across all the given references by view role, with the most frequent
    /// role first.
    /// </summary>
    private static IEnumerable<JsonNode> BalloonViews(List<MinedReference> refs) =>
        refs.SelectMany(r => r.Ddm.Notes
                .Where(n => n.IsBalloon == true)
                .Select(n =>
                {
                    // When no view has the balloon's OwnerView name, the note's OwnerKind is used
                    // as its role.
                    var view = r.Ddm.Views.FirstOrDefault(v => v.Name == n.OwnerView);
                    return view == null
                        ? n.OwnerKind
                        : DdmViewRoles.RoleOf(view, r.Ddm);
                }))
            .GroupBy(role => role, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .Select(g => (JsonNode)new JsonObject
            {
                ["role"] = g.Key,
                ["balloons"] = g.Count(),
            });

    private void SectionRules(StandardRuleSet set, List<MinedReference> allRefs)
    {
        foreach (var scope in Scopes(allRefs))
        {
            // Section and detail rules each see only the references of one scope.
            var refs = allRefs.Where(r => r.Scope == scope).ToList();
            SectionRulesInScope(set, scope, refs);
            DetailRules(set, scope, refs);
        }
    }
}
