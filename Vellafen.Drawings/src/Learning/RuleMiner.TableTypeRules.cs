using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// Having inspected the examples, writes rules: counted facts become rules that enter the standard
/// the moment they cross the support threshold. Each is stated in three bindings — the English the
/// admitting engineer reads, the expression it runs, and the words that file the matter under its
/// concern — and cites the drawings it learnt from, so a rule that proves wrong later can be traced
/// to its source. Re-mining the same examples writes the same standard; nothing is lost by mining
/// twice.
/// </summary>
public sealed partial class RuleMiner
{
    // The major parties are stamped in the same invariant shape on every drawing under every
    // standard met, so their presence is mined, not hand-written.
    private void TableTypeRules(StandardRuleSet set, string scope, List<MinedReference> refs)
    {
        // Every table becomes one entry, so a record carrying two tables of one type counts twice
        // in its group; groups are ordered by those entries, not by records.
        var runs = refs
            .SelectMany(r => r.Ddm.Tables.Select(t => (r.Record, t.Type,
                Corner: DdmSheetCorners.Nearest(r.Ddm.Sheets.FirstOrDefault(s => s.Id == t.Sheet),
                    DdmTables.BoxM(t)))))
            .GroupBy(t => t.Type, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ToList();
        // With no tables in any example, no rule is written at all.
        if (runs.Count == 0) return;

        set.Rules.Add(Observed("learn.tables", scope, Cap(scope)
            + " drawings carry tables: "
            + string.Join(", ", runs.Select(t => $"{t.Key} ({t.Select(x => x.Record).Distinct().Count()}"
                + $" of {refs.Count})")) + ".",
            new JsonArray(runs.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = t.Key,
                ["seenIn"] = t.Select(x => x.Record).Distinct().Count(),
                ["of"] = refs.Count,
                // Where the anchor corner of that table sits across the very records that carry
                // it, so a drawing with more than one of this party's tables is told them apart.
                ["anchorRelativeTo"] = WhereItSits(t.Select(x => x.Corner))
            }).ToArray()),
            refs.Select(r => r.Record), runs[0].Select(x => x.Record).Distinct().Count(), refs.Count,
            "which tables a new drawing carries", null));
    }

    /// <summary>
    /// Where a table's anchor corner sits across the records it was seen on: the corner most often
    /// met, and the typical offset from it in millimetres, so what the admitting tool learns is a
    /// spot on the sheet and not only a corner name. Null where no corner could be read at all.
    /// </summary>
    private static JsonObject? WhereItSits(IEnumerable<SheetCornerOffset?> seen)
    {
        // A table on a sheet with no matching id, or whose corner could not be read, is dropped
        // here, so the offsets come only from readable corners.
        var points = seen.Where(corner => corner.HasValue).ToList();
        if (points.Count == 0) return null;

        // Ties in the corner count go to the first group met in the input order, because
        // OrderByDescending is a stable sort, so the same examples always yield the same corner.
        var corner = points.GroupBy(entry => entry!.Value.Corner, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count()).First();
        return new JsonObject
        {
            ["corner"] = corner.Key,
            ["offsetMm"] = new JsonArray(
                Math.Round(Percentile(corner.Select(e => e!.Value.OffsetMm[0]).ToList(), 0.5), 1),
                Math.Round(Percentile(corner.Select(e => e!.Value.OffsetMm[1]).ToList(), 0.5), 1))
        };
    }
}
