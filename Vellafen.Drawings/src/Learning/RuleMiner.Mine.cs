using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// Mines the grammar of a reference set. For each reference scope (part type / assembly),
/// the drawings are grouped and every rule family is mined from the usable references.
/// </summary>
public sealed partial class RuleMiner
{
    /// <summary>
    /// Builds one rule set from all records. Every record is listed in References, but only records
    /// that are not refused and carry a document are mined.
    /// </summary>
    public StandardRuleSet Mine(string orgId, string standardId, int version,
        IReadOnlyList<ReferenceRecord> records, Func<ReferenceRecord, string?> typedByItsRow)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(typedByItsRow);
        var set = new StandardRuleSet
        {
            OrgId = orgId,
            StandardId = standardId,
            Version = version,
            MinerVersion = MinerVersion,
            MinedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        };

        var usable = new List<MinedReference>();
        foreach (var record in records)
        {
            var scope = ScopeOf(record, typedByItsRow(record));
            // This is added before the usability check, so refused and documentless records still
            // appear in the set with their refusal code.
            set.References.Add(new RuleSetReference
            {
                Fingerprint = record.Fingerprint,
                DrawingFileName = record.DrawingFileName,
                ModelFileName = record.ModelFileName,
                Scope = scope,
                // The model's type confidence travels with the record.
                PartTypeConfidence = record.ModelPartType?.Confidence ?? 0,
                PairId = record.PairId,
                Sheets = record.Document?.Sheets.Count ?? 0,
                Refused = record.Refusal?.Code,
            });
            if (record.IsRefused || record.Document == null)
            {
                set.Diagnostics.Add(record.DrawingFileName + ": not mined (" + (record.Refusal?.Code ?? "no document") + ")");
                continue;
            }
            // A null scope does not skip the record: it is still added to the usable list.
            if (scope == null)
                // A reference without a scope is still mined, but teaches no part-type
                // rule; a guessed type is told apart from a model that was never typed.
                set.Diagnostics.Add(record.ModelPartType is { IsGuessed: true }
                    ? record.DrawingFileName + ": its model's type is not settled, so it teaches no part-type rule until the reference is typed"
                    : record.DrawingFileName + ": its model was never typed, so it teaches no part-type rule — only the document properties it is replayed from");
            usable.Add(new MinedReference(record, record.Document, scope));
        }

        // With nothing usable, the set returns with no family and no rules, only diagnostics.
        if (usable.Count == 0)
        {
            set.Diagnostics.Add("no usable reference record");
            return set;
        }

        // The family is read before any rule is mined, because it is stamped onto every rule
        // afterwards.
        var familyVerdict = StandardFamilyDetector.From(usable.Select(r => r.Ddm));
        set.Family = familyVerdict.Family;
        set.Diagnostics.Add(familyVerdict.Family == null
            ? "no drafting standard family was read: " + familyVerdict.Evidence
            : "drafting standard family " + familyVerdict.Family + ": " + familyVerdict.Evidence);

        CopyRules(set, usable);
        SheetRules(set, usable);
        ProjectionRule(set, usable);
        ViewRules(set, usable);
        DimensionRules(set, usable);
        DimensionRecordRules(set, usable);
        NoteRules(set, usable);
        TableRules(set, usable);
        AnnotationRules(set, usable);
        SectionRules(set, usable);
        Readiness(set, usable);

        // The standard family is the rule set's, so it is stamped onto every mined rule.
        foreach (var rule in set.Rules)
            rule.StandardFamily = set.Family;
        // Ordinal ordering by path, then scope, makes the rule order independent of input order
        // and culture.
        set.Rules = set.Rules.OrderBy(r => r.Path, StringComparer.Ordinal)
            .ThenBy(r => r.Scope, StringComparer.Ordinal).ToList();
        return set;
    }

    /// <summary>
    /// Which scope a reference teaches. A proven model type decides first, then the type
    /// the drawing's own rows name. A model whose type is only guessed teaches no
    /// part-type rule. Otherwise the model's type is used, and a drawing whose referenced
    /// models are all assemblies belongs to the assembly scope.
    /// </summary>
    internal static string? ScopeOf(ReferenceRecord record) => ScopeOf(record, null);

    internal static string? ScopeOf(ReferenceRecord record, string? typedByItsRow)
    {
        var type = record.ModelPartType;
        // A proven type whose part type maps to no scope falls through to the row-named type
        // instead of deciding.
        if (type is { IsProven: true })
        {
            var settled = RuleScopes.ForPartType(type.Type);
            if (settled != null) return settled;
        }

        // The type named by the drawing's own rows comes next.
        if (RuleScopes.IsPartType(typedByItsRow)) return typedByItsRow;

        // A model whose type is held open between candidates teaches no part-type rule.
        if (type is { IsGuessed: true }) return null;

        var reading = RuleScopes.ForPartType(record.ModelPartType?.Type);
        if (reading != null) return reading;

        var models = (record.Document?.Views ?? []).Where(v => !string.IsNullOrEmpty(v.RefModelFile)).ToList();
        // All() is true on an empty list, so the Count check keeps a drawing with no model-backed
        // views out of the assembly scope. Views without a model file are ignored.
        if (models.Count > 0 && models.All(v => v.RefModelIsAssembly == true)) return "assembly";
        return null;
    }

    /// <summary>
    /// Unscoped references are dropped, and each scope is yielded once.
    /// </summary>
    private static IEnumerable<string> Scopes(IEnumerable<MinedReference> refs) =>
        refs.Select(r => r.Scope).Where(s => s != null).Select(s => s!).Distinct(StringComparer.Ordinal);
}
