using System.Globalization;
using Vellafen.Drawings.Contracts;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// The deterministic rule miner: a corpus of reference drawings in, a layered
/// rule set out. Standard rules describe the sheets exactly;
/// the miner separates invariants from variables with the same tolerance measure
/// the Conformance Critic later uses, worded with the same
/// words the drawings use (StandardWording). Fully-corroborated invariants
/// promote into the compliance overlay; everything else stays the suggestion
/// surface the pipeline consults.
/// </summary>
public sealed partial class RuleMiner
{
    private void NoteRulesInScope(StandardRuleSet set, string scope, List<MinedReference> refs)
    {
        var byText = new Dictionary<string, List<ReferenceRecord>>(StringComparer.Ordinal);
        // The display text of each family, kept beside the count so every note
        // rule names the sentence the drawing has, not the token the guard
        // matched on (a token-only statement read `sheet note … — "PRO date"`).
        var samples = new Dictionary<string, string>(StringComparer.Ordinal);
        var unknown = 0;
        foreach (var (record, m, _) in refs)
        {
            // Notes whose ownership the host cannot report are only counted here; they never enter
            // a family, because they might belong to the sheet format.
            unknown += m.Notes.Count(n =>
                !DdmNotes.IsOwnedByAView(n)
                && DdmNotes.OwnershipIsUnknown(n));
            // Collapsing repeats within one drawing means a note written twice on one sheet still
            // counts as one sighting for that reference.
            var distinct = m.Notes
                .Where(n => !DdmNotes.IsOwnedByAView(n) && DdmNotes.IsTheCustomersOwn(n))
                .Select(n => (Key: NormalizeNote(n.Text), Display: AnnotationWords.OneLine(n.Text)))
                .GroupBy(t => t.Key, StringComparer.Ordinal)
                .Select(g => g.First());
            foreach (var (key, display) in distinct)
            {
                if (!byText.TryGetValue(key, out var list)) byText[key] = list = new List<ReferenceRecord>();
                list.Add(record);
                // The first display wording seen for a family wins, so later references never
                // replace the sentence the rule shows.
                samples.TryAdd(key, display);
            }
        }
        if (unknown > 0)
        {
            set.Diagnostics.Add(
                $"{unknown} note(s) were left out of the note canon because the host would not "
                + "say whether the sheet format owns them, and a format-owned note is not the customer's convention");
        }
        // With no customer-owned notes there is no canon to report, and Max below would throw on
        // an empty collection.
        if (byText.Count == 0) return;
        var value = new JsonArray(byText
            .OrderByDescending(c => c.Value.Count).ThenBy(c => c.Key, StringComparer.Ordinal)
            .Select(c => (JsonNode)new JsonObject
            {
                // Falling back to the normalized key keeps the entry readable if a family has no
                // stored display text.
                ["text"] = samples.TryGetValue(c.Key, out var shown) ? shown : c.Key,
                ["seen"] = c.Value.Count,
                ["of"] = refs.Count,
                ["partSpecific"] = AnnotationWords.HasNumber(c.Key)
            }).ToArray());
        // A family is counted as fixed only when every reference in the scope carries it; the
        // notes were deduplicated per reference, so a count can never exceed refs.Count.
        var fixedCount = byText.Count(c => c.Value.Count == refs.Count);
        // A note every reference carries is fixed (the customer's own notes are
        // how the convention is written down); a sublot rule that some
        // references rely on is conditional.
        set.Rules.Add(Observed(
            "learn.notes.canon", scope,
            $"{byText.Count} distinct sheet notes across the {scope} references; {fixedCount} appear on every one.",
            value, refs.Select(r => r.Record), fixedCount > 0 ? refs.Count : byText.Values.Max(v => v.Count), refs.Count,
            "the general notes written on every new drawing"));
        // The block's geometry rides the sheet-corner frame:
        // near one named corner means the notes stay one self-consistent
        // block through a paper grow; unnamed, it is an absolute position that
        // bites on plan A only.
        var anchored = refs.Select(r => (Record: r.Record, Anchor: NotesAnchor(r.Ddm)))
            .Where(a => a.Anchor != null).ToList();
        if (anchored.Count > 0)
        {
            // Ties between corners keep the order in which they were first met, because
            // OrderByDescending is a stable sort.
            var corners = anchored.GroupBy(a => a.Anchor!.Value.Corner, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count()).ToList();
            set.Rules.Add(Observed(
                "learn.notes.anchor", scope,
                $"The notes block sits at the {corners[0].Key} of the sheet ({corners[0].Count()} of {anchored.Count}).",
                new JsonArray(anchored.Select(a => (JsonNode)new JsonObject
                {
                    ["corner"] = a.Anchor!.Value.Corner,
                    ["offsetMm"] = new JsonArray(a.Anchor.Value.OffsetMm.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
                    ["fingerprint"] = a.Record.Fingerprint
                }).ToArray()),
                anchored.Select(a => a.Record), corners[0].Count(), anchored.Count,
                "where the notes block is placed"));
        }
    }

    /// <summary>Casing and line breaks do not make two notes different families.</summary>
    internal static string NormalizeNote(string text) =>
        AnnotationWords.OneLine(text).ToUpperInvariant();

    /// <summary>The notes block's geometry against the sheet's format rectangle: distance to the
    /// nearest corner in paper-right/paper-up mm, or null when the sheet defines no printable
    /// rectangle or the host reports no note extents.</summary>
    private static SheetCornerOffset? NotesAnchor(DrawingDocumentModel ddm) => DdmSheetCorners.Around(
        ddm.Sheets.FirstOrDefault(),
        ddm.Notes.Where(n => n.FormatOwned != true && !DdmNotes.IsOwnedByAView(n)
            && n.ExtentM is { Length: >= 4 }).Select(n => n.ExtentM!));

    private void Readiness(StandardRuleSet set, List<MinedReference> refs)
    {
        // One scope at a time and across all of them ("any"), so a part train
        // with three drawings can ride the critic's part rules while the broader
        // learning keeps waiting for more.
        foreach (var scope in Scopes(refs).Append("any").Distinct(StringComparer.Ordinal))
        {
            // The "any" scope counts every reference, so its readiness can be met while each
            // single scope is still too thin.
            var n = scope == "any" ? refs.Count : refs.Count(r => r.Scope == scope);
            set.Readiness[scope] = new ScopeReadiness
            {
                Rules = set.Rules.Count(r => r.Scope == scope), References = n,
                Status = ScopeReadinessStatuses.For(n)
            };
        }
    }

    private StandardRule Observed(string path, string scope, string statement, JsonNode value,
        IEnumerable<ReferenceRecord> evidence, int seen, int of, string consequence,
        string? conditionOn = null)
    {
        string variability;
        // A single reference cannot show whether a value varies, so any scope with zero or one
        // reference is graded unknown before its count is compared.
        if (of <= 1) variability = UnknownDimensionType;
        else if (seen == of) variability = "fixed";
        else if (conditionOn != null) variability = "conditional";
        else if (of >= _options.SamplesForConflictTolerance && (double)(of - seen) / of <= _options.ConflictTolerance) variability = "fixed";
        else variability = "variable";
        var rule = Rule(path, scope, "learn", "learned", statement, value, evidence, variability, consequence);
        // A condition is kept only when the grading actually ends up conditional, so a fixed or
        // variable rule never carries a stray ConditionOn.
        rule.ConditionOn = variability == "conditional" ? conditionOn : null;
        rule.Corroboration = new Corroboration { Seen = seen, Of = of };
        // Confidence is the corroboration ratio damped until there are enough clean samples; with
        // CleanSamplesForFixed at 5, a note seen on 3 of 3 scores 1.0 × 0.6 = 0.6, and 4 of 10
        // scores 0.4.
        rule.Confidence = of == 0 ? 0 : Math.Round(Math.Min(1.0, seen / (double)of * Math.Min(1.0, of / (double)_options.CleanSamplesForFixed)), 3);
        return rule;
    }

    private static StandardRule Rule(string path, string scope, string channel, string provenance,
        string statement, JsonNode value, IEnumerable<ReferenceRecord> evidence,
        string variability, string consequence) => new()
    {
        Id = StandardRule.IdFor(path, scope), Path = path, Scope = scope, Channel = channel, Provenance = provenance,
        Statement = statement, Value = value, Evidence = evidence.Select(r => r.Fingerprint).Distinct(StringComparer.Ordinal)
            .Select(f => new RuleEvidence { Fingerprint = f }).ToList(), Variability = variability,
        Consequence = consequence
    };

    /// <summary>
    /// An empty scope is returned as it stands, so indexing the first character cannot fail.
    /// </summary>
    private static string Cap(string scope) => scope.Length == 0 ? scope : char.ToUpperInvariant(scope[0]) + scope[1..];

    /// <summary>
    /// Writes at most three decimals using invariant culture, so 12.5 becomes "12.5" and 3.14159
    /// becomes "3.142" in every locale.
    /// </summary>
    private static string Trim(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string LayoutRole(DdmView view, DrawingDocumentModel ddm)
    {
        var role = ViewRole(view, ddm);
        // Only detail views are refined further; every other role passes through unchanged.
        if (role != "detail") return role;
        var kind = DetailSubjectKind(view);
        // A detail with no subject kind keeps the plain "detail" role.
        return string.IsNullOrEmpty(kind) ? role : DetailRoleKeys.Of(kind);
    }
}
