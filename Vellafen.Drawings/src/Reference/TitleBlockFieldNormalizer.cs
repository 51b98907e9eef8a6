using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Turns the raw value fields of a drawing's title block into the learnable form: the
/// literal labels shared by company templates, with parenthesized instructions
/// (<c>"Index (do not change)"</c>) stripped and exact duplicates removed.
///
/// <para>This runs at the two places a sheet's fields enter learning: from
/// <c>ObservationBuilder.Sheet</c> while observing (so <i>new</i> references land already
/// normalized — no re-extraction, no network) and from <c>ReferenceSummary.ObserveAndLearn</c>
/// while rehydrating a reference learned before normalization existed. Pure and free of
/// SolidWorks dependencies.</para>
/// </summary>
public static class TitleBlockFieldNormalizer
{
    public sealed class Result
    {
        /// <summary>Normalized, de-duplicated label vocabulary, in first-seen order.</summary>
        public List<string> Fields { get; } = new();

        /// <summary>Subset of <see cref="Fields"/> whose values are dates (drawn/checked/approval history).</summary>
        public List<string> DateFields { get; } = new();

        /// <summary>
        /// Normalized fields also written as a drawing note — a company template's shared
        /// footer/notes block, which reappears on every drawing in its text. Excluded
        /// from <see cref="Fields"/>; reported because an unreviewable exclusion is a bug.
        /// </summary>
        public List<string> AmbiguousFields { get; } = new();
    }

    /// <summary>Lower-case tokens that mark a field name as a date.</summary>
    private static readonly string[] DateTokens =
    {
        "date", "created", "last save", "last saved", "saved on",
        "drawn date", "checked date", "approved date", "revision date", "rev date",
        "issue date", "release date",
    };
    private static readonly string[] ApprovalSignoffTokens =
    {
        // Exact check/approval roles. "part" is deliberately absent because a drawing title can
        // itself contain a part number, and "dept"/"department" choose a block, not a signature.
        "check", "app", "qa", "q.a", "quality", "inspect", "verif", "review",
        "witness", "sign", "release", "authoris", "authoriz",
        "aprob", "revisad", "vérif", "prüf", "freig", "genehm",
    };
    private static readonly string[] CjkApprovalSignoffTokens =
    {
        "审核", "审定", "批准", "校对", "会签", "检验", "质量",
        "承認", "検図", "照査",
    };

    /// <summary>Strips "(instruction)" tails, drops empties, and de-duplicates by normalized key.</summary>
    /// <remarks>
    /// <paramref name="excludedNoteTexts"/> are then removed: a shared footer/notes block
    /// (a general note such as "Unless otherwise specified, dimensions are in mm")
    /// is drawn as a <b>note</b> on every drawing and re-reads as a "sheet field", which used to
    /// promote note wording to a mined <c>title_block_field</c> Vocabulary role. Exclusion
    /// compares <b>canonicalized</b> wording (<see cref="CanonicalKey"/>, the same key the
    /// field's own de-duplication uses), so a field differing only in case or spacing is
    /// still removed.
    /// </remarks>
    public static Result Normalize(IEnumerable<string> rawFields,
        IEnumerable<string>? excludedNoteTexts = null)
    {
        var result = new Result();
        // A null field list yields an empty Result rather than throwing.
        if (rawFields is null) return result;

        var excluded = new HashSet<string>(StringComparer.Ordinal);
        foreach (var note in excludedNoteTexts ?? Enumerable.Empty<string>())
        {
            // Normalize each note exactly as a field is normalized (strip instructions), so a
            // note written in template form still matches the rendered field wording.
            var n = NormalizeFieldName(note);
            // Notes are keyed with CanonicalKey as well, so the exclusion lookup compares like
            // with like.
            if (n is not null) excluded.Add(CanonicalKey(n));
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var hasSheet = false;
        var hasOf = false;
        var fields = new List<string>();
        foreach (var raw in rawFields)
        {
            var f = NormalizeFieldName(raw);
            if (f is null) continue;
            // "Sheet" and "of" are two cells of one "Sheet of Sheets" template construct;
            // they are re-paired into a single field placed first.
            if (f.Equals("Sheet", StringComparison.OrdinalIgnoreCase)) { hasSheet = true; continue; }
            if (f.Equals("Of", StringComparison.OrdinalIgnoreCase)) { hasOf = true; continue; }
            fields.Add(f);
        }
        // "Sheet" and "Of" are re-inserted ahead of every other field, so the merged cell always
        // sorts first, in either order of arrival.
        if (hasSheet && hasOf) fields.Insert(0, "Sheet Of");
        else if (hasSheet) fields.Insert(0, "Sheet");
        else if (hasOf) fields.Insert(0, "Of");
        foreach (var f in fields)
        {
            var key = CanonicalKey(f);
            // De-duplication is done before exclusion, so a repeated excluded field is reported as
            // ambiguous only once.
            if (!seen.Add(key)) continue;
            // An excluded field goes to AmbiguousFields only, never to Fields or DateFields.
            if (excluded.Contains(key)) { result.AmbiguousFields.Add(f); continue; }
            result.Fields.Add(f);
            if (IsDateField(f)) result.DateFields.Add(f);
        }
        return result;
    }

    /// <summary>
    /// Removes "(...)" / "[...]" instruction tails, collapses whitespace, and trims stray
    /// punctuation at either end (a trimmed tail can orphan a comma). Returns null when
    /// nothing of value remains.
    /// </summary>
    public static string? NormalizeFieldName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The match is lazy and mixed brackets may pair up: "Index (do not change]" is stripped
        // too. An unclosed bracket is left in place.
        var s = Regex.Replace(raw, @"[\(\[].*?[\)\]]", " ");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // Removes spaces around slashes, so "Drawn / Checked" becomes "Drawn/Checked".
        s = Regex.Replace(s, @"\s*/\s*", "/");
        // The ends are trimmed after brackets are removed, so "Title (x)," ends up as "Title".
        s = s.Trim().Trim('/', '-', ',', ':', ';', '.').Trim();
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Stable comparison key for de-duplication and membership: trimmed, internal whitespace
    /// runs removed, upper-cased. In practice this collapses case and spacing variants of the
    /// <b>same field wording</b> (<c>Drawn By</c>/<c>DRAWN BY</c>/<c>drawn  by</c>) while
    /// keeping distinct wording apart (<c>Checked By</c>, <c>Approved By</c>). Deliberately not
    /// a full punctuation normalizer: a company that writes <c>"Drawn&amp;By"</c> keeps that as
    /// its own entry rather than being merged — merging would silently revive <c>And</c> as a
    /// mined Vocabulary role, exactly the artifact normalization exists to remove. A residual duplicate
    /// is the lesser, visible error.
    /// </summary>
    public static string CanonicalKey(string normalizedName) =>
        Regex.Replace(normalizedName, @"\s+", "").ToUpperInvariant();

    /// <summary>
    /// The comparison key of a raw field name: normalized as by
    /// <see cref="NormalizeFieldName"/>, then canonicalized as by <see cref="CanonicalKey"/>.
    /// A name that normalizes to nothing yields the empty key.
    /// </summary>
    public static string CanonicalFieldKey(string rawFieldName) =>
        CanonicalKey(NormalizeFieldName(rawFieldName) ?? "");

    /// <summary>Approval/signoff and revision-history cells are provenance, not reusable wording.</summary>
    public static bool IsApprovalSignoffField(string? field)
    {
        if (string.IsNullOrWhiteSpace(field)) return false;
        var raw = field.Trim();
        // CJK tokens are matched against the text before lower-casing, since they have no case.
        if (CjkApprovalSignoffTokens.Any(t => raw.Contains(t))) return true;
        var f = raw.ToLowerInvariant();
        // Matching is by substring, so "app" also matches "Approved By" and "Application".
        return ApprovalSignoffTokens.Any(t => f.Contains(t));
    }

    /// <summary>
    /// True when the normalized field name indicates temporal/provenance data (drawn/checked
    /// dates, approvals, revision dates) — recorded for fingerprinting but always excluded
    /// from <c>drawing-standard.json</c>.
    /// </summary>
    public static bool IsDateField(string? field)
    {
        if (string.IsNullOrWhiteSpace(field)) return false;
        var f = field.Trim().ToLowerInvariant();
        // A name that ends in " by" names a person who signs or draws ("Drawn By", "Checked
        // By"), not when something happened.
        if (f.EndsWith(" by")) return false;
        return DateTokens.Any(t => f == t || f.Contains(t));
    }
}
