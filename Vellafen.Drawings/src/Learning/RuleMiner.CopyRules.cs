/*
 * Turns a set of mined reference drawings into copy rules on a StandardRuleSet. CopyRules runs
 * four passes in order: document preferences, document text formats, one sheet-format rule per
 * paper size, and title block cells whose linked text contains "$PRP". Each rule built through
 * Rule gets a Corroboration of Seen out of Of. Preference keys on which the references agree go
 * into one fixed rule. Each key that differs gets its own variable rule, added right after that
 * fixed rule.
 */
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// The rules in the standard that follow from the references themselves: the document's own properties,
/// the sheet formats in force, and the title block.
/// </summary>
public sealed partial class RuleMiner
{
    /// <summary>Copies from the references the document properties, the document text formats, the sheet
    /// format of each paper size and the property-linked title block cells, each as a rule that records
    /// how many references agree.</summary>
    private void CopyRules(StandardRuleSet set, List<MinedReference> refs)
    {
        var prefs = refs.Select(r => r.Ddm.Document.Preferences).ToList();
        var agreed = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var differing = new List<StandardRule>();
        // Only keys passing DocumentPreferenceKeys.IsReplayed are taken, de-duplicated and sorted
        // ordinally so rule order is stable between runs.
        foreach (var key in prefs.SelectMany(s => s.Keys).Where(DocumentPreferenceKeys.IsReplayed)
                                 .Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
        {
            var values = prefs.Where(s => s.ContainsKey(key)).Select(s => s[key]).ToList();
            var distinct = values.Distinct(StringComparer.Ordinal).ToList();
            // A key counts as agreed only if it has one value and every reference carries it. With
            // three references where two hold "A" and one lacks the key, values.Count is 2, not 3,
            // so a differing rule results.
            if (distinct.Count == 1 && values.Count == prefs.Count)
            {
                agreed[key] = distinct[0];
                continue;
            }
            // Maps each value to how many references hold it. The counts are serialized to JSON
            // text and stored as a string value, not as a JSON object.
            var counts = values.GroupBy(v => v, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            var id = "copy.document.preference/" + key;
            var rule = Rule(id, "any", "copy", "copied",
                $"The document property {key} differs between references ({string.Join(", ", counts.Select(c => $"{c.Key} x{c.Value}"))}); " +
                "the most common value is replayed.",
                JsonValue.Create(System.Text.Json.JsonSerializer.Serialize(counts)),
                refs.Select(r => r.Record), "variable",
                "the document properties replayed before anything is inserted");
            // Seen is the count of the most common value. Values A, A, B give Seen 2 of 3.
            rule.Corroboration = new Corroboration { Seen = counts.Values.Max(), Of = prefs.Count };
            differing.Add(rule);
        }
        var document = Rule("copy.document.preferences", "any", "copy", "copied",
            $"Replay {agreed.Count} document properties key by key from the references ({differing.Count} differ and are asked separately).",
            System.Text.Json.JsonSerializer.SerializeToNode(agreed), refs.Select(r => r.Record), "fixed",
            "the document properties replayed before anything is inserted");
        // Full corroboration is recorded even when some keys differ, since those keys are carried
        // by their own rules.
        document.Corroboration = new Corroboration { Seen = refs.Count, Of = refs.Count };
        document.Confidence = 1.0;
        set.Rules.Add(document);
        set.Rules.AddRange(differing);

        // Document text formats, corroborated between references: a format every reference shares
        // identically is copied; one that differs is left out.
        var formats = refs.Select(r => r.Ddm.Document.TextFormats).ToList();
        var shared = new SortedDictionary<string, DdmTextFormat>(StringComparer.Ordinal);
        // Keys are taken in any order, but the SortedDictionary makes the serialized map
        // ordinal-sorted.
        foreach (var key in formats.SelectMany(f => f.Keys).Distinct(StringComparer.Ordinal))
        {
            var values = formats.Where(f => f.ContainsKey(key)).Select(f => f[key]).ToList();
            // A format is kept only when every reference has the key and all values match the
            // first under SameFormat. The first reference's value is the one stored.
            if (values.Count == formats.Count && values.All(v => SameFormat(v, values[0]))) shared[key] = values[0];
        }
        var text = Rule("copy.document.textFormats", "any", "copy", "copied",
            $"Replay {shared.Count} document text formats (font, height, style) from the references.",
            System.Text.Json.JsonSerializer.SerializeToNode(shared), refs.Select(r => r.Record), "fixed",
            "every annotation's font and height");
        text.Corroboration = new Corroboration { Seen = refs.Count, Of = refs.Count };
        text.Confidence = 1.0;
        set.Rules.Add(text);

        // Sheets from all references are grouped by paper size; a null size falls under
        // UnknownDimensionType. One rule is produced per group.
        foreach (var cat in refs.SelectMany(r => r.Ddm.Sheets.Select(s => (Refr: r.Record, Sheet: s)))
                                .GroupBy(x => x.Sheet.PaperSize ?? UnknownDimensionType, StringComparer.Ordinal))
        {
            // Format is the reference's sheet-format entry for this sheet's Id, or null when there
            // is none.
            var byRef = cat.Select(x => new
            {
                x.Refr.Fingerprint,
                x.Sheet.TemplateName,
                x.Sheet.SheetFormatName,
                Format = x.Refr.SheetFormats.FirstOrDefault(f => f.Sheet == x.Sheet.Id)
            }).ToList();
            // Sheets without a format file add no hash, so a group may have zero, one or several
            // distinct hashes.
            var shas = byRef.Select(s => s.Format?.Sha256).Where(s => s is not null).Distinct().ToList();
            var asset = new JsonObject
            {
                ["paperSize"] = cat.Key,
                ["templateNames"] = new JsonArray([.. byRef.Select(s => s.TemplateName).Where(t => t is not null).Distinct().Select(t => JsonValue.Create(t)!)]),
                ["formatFiles"] = new JsonArray([.. byRef.Where(s => s.Format is not null).Select(s => (JsonNode)new JsonObject
                {
                    ["fileName"] = s.Format!.FileName, ["sha256"] = s.Format.Sha256, ["fingerprint"] = s.Fingerprint
                })])
            };
            var id = "copy.sheet.format/" + cat.Key;
            // With one hash, the message names the file of the first sheet that has a format. With
            // none, no file name is given.
            var agreement = shas.Count > 1
                ? $"Sheets of size {cat.Key} use {shas.Count} different sheet formats across the references; the most common one is replayed."
                : $"Sheets of size {cat.Key} use the reference sheet format{(shas.Count == 1 ? " (" + byRef.First(s => s.Format is not null).Format!.FileName + ")" : "")}.";
            var rule = Rule(id, "any", "copy", "copied",
                agreement, asset, cat.Select(x => x.Refr), shas.Count <= 1 ? "fixed" : "variable",
                "the border, zones and title block of every sheet");
            // With several hashes, Seen counts sheets whose hash equals shas[0], the first hash in
            // sheet order. Hashes X, Y, X give Seen 2 of 3, kind variable and confidence 0.5.
            rule.Corroboration = new Corroboration { Seen = shas.Count <= 1 ? cat.Count() : cat.Count(x => x.Refr.SheetFormats.FirstOrDefault(f => f.Sheet == x.Sheet.Id)?.Sha256 == shas[0]), Of = cat.Count() };
            rule.Confidence = shas.Count <= 1 ? 1.0 : 0.5;
            set.Rules.Add(rule);
        }

        // Builds, per reference, the distinct sorted linked texts containing "$PRP". A null linked
        // text becomes "" and so drops out.
        var linkSets = refs.Select(r => r.Ddm.TitleBlock.Cells.Select(c => c.LinkedText ?? "")
            .Where(t => t.Contains("$PRP", StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToList()).ToList();
        var allLinks = linkSets.SelectMany(l => l).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToList();
        // A link is common only if every reference's set contains it. Sets {a, b} and {a} give
        // common [a] and seenInSome [b], so the rule kind is conditional.
        var common = allLinks.Where(link => linkSets.All(l => l.Contains(link, StringComparer.Ordinal))).ToList();
        var links = Rule("copy.titleBlock.links", "any", "copy", "copied",
            $"The title block carries {common.Count} property-linked cells shared by every reference{(allLinks.Count > common.Count ? $" and {allLinks.Count - common.Count} seen in some" : "")}.",
            new JsonObject
            {
                ["common"] = new JsonArray([.. common.Select(c => (JsonNode)JsonValue.Create(c)!)]),
                ["seenInSome"] = new JsonArray([.. allLinks.Except(common, StringComparer.Ordinal).Select(c => (JsonNode)JsonValue.Create(c)!)])
            }, refs.Select(r => r.Record), allLinks.Count == common.Count ? "fixed" : "conditional",
            "which title block cells are filled from model and drawing properties");
        // Seen always equals the reference count here; partial presence shows instead in
        // seenInSome and the conditional kind.
        links.Corroboration = new Corroboration { Seen = refs.Count, Of = refs.Count };
        links.Confidence = 1.0;
        set.Rules.Add(links);
    }
}
