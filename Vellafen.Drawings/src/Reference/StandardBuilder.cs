/*
 * Turns a list of extracted drawing patterns into a CompanyDrawingStandard by counting how many
 * source drawings agree on each value. The private Build splits failed patterns from usable ones
 * and records the failures. It tags every taught item with its drawing's fingerprint, then fills
 * the common rules, notes, scales, part-type rules, QA rules and a markdown summary in a fixed
 * order, since later steps read fields set by earlier ones. Without and FromWhatItHolds rebuild an
 * existing standard from the patterns and failures it stores, through Rebuilt, which carries over
 * IsActive. Every merge helper is static, so the builder keeps no state between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Deterministically merges repeated drawing-pattern extractions into a
/// company standard. No LLM — pure frequency/clustering logic. The examples
/// fed in are always named so the caller can attach accurate provenance to
/// the resulting standard (never invents a source reference).
/// </summary>
public sealed partial class StandardBuilder
{
    /// <summary>
    /// IsNoteKey matches this as a case-insensitive prefix, so keys such as "note", "notes.general"
    /// and "note.bend" are all treated as note items.
    /// </summary>
    private const string NoteKeyPrefix = "note";
    /// <summary>
    /// The trailing dot means "titleblock.fields" matches this prefix but a bare "titleblock" key
    /// does not.
    /// </summary>
    private const string TitleBlockKeyPrefix = "titleblock.";
    /// <summary>
    /// How many distinct source fingerprints a single observed scale value needs before
    /// BuildScalePolicy turns it into a Fixed policy; a value seen on one drawing gives no policy.
    /// </summary>
    private const int ReferencesThatShowAScaleBinds = 2;

    /// <summary>
    /// Serves both as the bar a non-inferred "standard" item must reach to count as stated and as
    /// the confidence cap applied in MergeStandard when nothing was stated.
    /// </summary>
    public const double StatedConfidently = 0.6;

    /// <summary>
    /// The public entry point carries no earlier failures, so the only failures reported are the
    /// ones found among the patterns passed in.
    /// </summary>
    public CompanyDrawingStandard Build(string orgId, string standardId, int version, IReadOnlyList<ExtractedDrawingPattern> patterns)
    {
        return Build(orgId, standardId, version, patterns, Array.Empty<FailedReference>());
    }

    /// <summary>
    /// Rebuilds a standard with every pattern and failure whose fingerprint
    /// matches one of <paramref name="removed"/> taken out — the reference is
    /// forgotten. A removed reference that only ever supported a failure
    /// simply drops that failure too.
    ///
    /// <c>IsActive</c> is carried over from <paramref name="held"/>: rebuilding is
    /// not a decision about whether the standard may be applied.
    /// </summary>
    public CompanyDrawingStandard Without(
        CompanyDrawingStandard held,
        IReadOnlyCollection<string> removed)
    {
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(removed);

        // Matching goes through DrawingFingerprintKey.Matches rather than string equality, so a
        // fingerprint is dropped when it matches any removed entry; an empty removed collection
        // drops nothing and gives a plain rebuild.
        bool WasRemoved(string fingerprint) =>
            removed.Any(gone => DrawingFingerprintKey.Matches(fingerprint, gone));

        // Build stores only the non-failed patterns in SourcePatterns, so failed references can
        // survive here only as FailedReferences entries, which are filtered separately on the next
        // line.
        List<ExtractedDrawingPattern> remaining = PatternsOf(held)
            .Where(pattern => !WasRemoved(pattern.Fingerprint))
            .ToList();
        // Left as a lazy sequence; it is enumerated inside Build when earlier failures are merged
        // with the new ones.
        IEnumerable<FailedReference> failures = FailuresOf(held)
            .Where(failure => !WasRemoved(failure.Fingerprint));

        return Rebuilt(held, remaining, failures);
    }

    /// <summary>
    /// Re-derives the standard from the patterns and failures it <i>holds</i> —
    /// only when it cites a reference it no longer holds, otherwise
    /// <paramref name="stored"/> is returned unchanged. Like
    /// <see cref="Without"/>, it never changes whether the standard is active.
    /// </summary>
    public CompanyDrawingStandard FromWhatItHolds(CompanyDrawingStandard stored)
    {
        ArgumentNullException.ThrowIfNull(stored);

        // Re-deriving is skipped unless some citation dangles, and in that case the caller gets
        // back the very same instance.
        if (!CitesAReferenceItNoLongerHolds(stored))
        {
            return stored;
        }

        // Rebuilds from everything held, with no removals; failed references come back through
        // FailuresOf because SourcePatterns never holds failed patterns.
        return Rebuilt(stored, PatternsOf(stored), FailuresOf(stored));
    }

    /// <summary>
    /// Rebuilds from <paramref name="patterns"/> and <paramref name="earlierFailures"/>
    /// — the one thing that differs between the builds that remove a reference
    /// and the healing build that keeps every reference it holds — and carries
    /// <paramref name="held"/>'s owner-set fields over, which no build settles.
    /// </summary>
    private CompanyDrawingStandard Rebuilt(
        CompanyDrawingStandard held,
        IReadOnlyList<ExtractedDrawingPattern> patterns,
        IEnumerable<FailedReference> earlierFailures)
    {
        // Org, standard id and version are taken from the held standard, while Status, counts and
        // every merged rule are recomputed from the given patterns.
        CompanyDrawingStandard standard = Build(held.OrgId, held.StandardId, held.Version, patterns, earlierFailures);

        // IsActive is the owner's to set, not the build's: carried over so a
        // rebuild never switches the standard off, and never switches it on.
        standard.IsActive = held.IsActive;

        return standard;
    }

    /// <summary>
    /// True when a note (kept or excluded) or an observed scale cites a
    /// fingerprint that neither the source patterns nor the reference index
    /// hold any more.
    /// </summary>
    private static bool CitesAReferenceItNoLongerHolds(CompanyDrawingStandard stored)
    {
        // A citation counts as held when it matches either a source pattern's fingerprint or a key
        // of the ReferenceFingerprints index; a null index adds nothing.
        var held = PatternsOf(stored)
            .Select(pattern => pattern.Fingerprint)
            .Concat(stored.ReferenceFingerprints?.Keys ?? Enumerable.Empty<string>())
            .ToList();

        // Citations come from kept notes, excluded notes and observed scales, and a null list at
        // any level is read as empty.
        IEnumerable<string> cited = stored.Common.Notes
            .Concat(stored.Common.ExcludedNotes ?? new List<NoteRule>())
            .SelectMany(note => note.SourceFingerprints ?? new List<string>())
            .Concat((stored.Common.ObservedScales ?? new List<ObservedScale>())
                .SelectMany(scale => scale.SourceFingerprints ?? new List<string>()));

        // A single unmatched fingerprint is enough: for example, a note citing "A" while only "B"
        // is held returns true and triggers a rebuild.
        return cited.Any(fingerprint => !held.Any(h =>
            DrawingFingerprintKey.Matches(h, fingerprint)));
    }

    /// <summary>
    /// A null SourcePatterns yields a fresh empty list that is not attached to the standard.
    /// </summary>
    private static List<ExtractedDrawingPattern> PatternsOf(CompanyDrawingStandard standard) =>
        standard.SourcePatterns ?? new List<ExtractedDrawingPattern>();

    /// <summary>
    /// A null FailedReferences likewise yields a detached empty list.
    /// </summary>
    private static List<FailedReference> FailuresOf(CompanyDrawingStandard standard) =>
        standard.FailedReferences ?? new List<FailedReference>();

    /// <summary>
    /// Merges the delivering references into a standard, then carries over
    /// those <paramref name="earlierFailures"/> whose fingerprint this build
    /// does not itself report as failed — a failure this build also reports
    /// is its own reading and replaces the earlier one.
    /// </summary>
    private CompanyDrawingStandard Build(
        string orgId,
        string standardId,
        int version,
        IReadOnlyList<ExtractedDrawingPattern> patterns,
        IEnumerable<FailedReference> earlierFailures)
    {
        ArgumentNullException.ThrowIfNull(patterns);

        // Each pattern lands in exactly one of these two lists: failed patterns feed only
        // BuildFailedReferences, and effective ones feed every merge below.
        List<ExtractedDrawingPattern> failed = patterns.Where(PatternAccumulator.IsFailed).ToList();
        List<ExtractedDrawingPattern> effective = patterns.Where(p => !PatternAccumulator.IsFailed(p)).ToList();

        // Failures read in this build come first; an earlier failure is appended only when no
        // failure already in the list matches its fingerprint, so a reference that fails again is
        // reported with its new reading.
        List<FailedReference> failures = BuildFailedReferences(failed);
        failures.AddRange(earlierFailures.Where(earlier =>
            !failures.Any(failure => DrawingFingerprintKey.Matches(failure.Fingerprint, earlier.Fingerprint))));

        // Null ids become empty strings, a version of zero or below becomes 1, and any failure at
        // all, new or carried over, sets Status to NeedsReview instead of Draft.
        CompanyDrawingStandard standard = new()
        {
            OrgId = orgId ?? "",
            StandardId = standardId ?? "",
            Version = version <= 0 ? 1 : version,
            Status = failures.Count > 0 ? "NeedsReview" : "Draft",
            CreatedFromReferenceCount = DrawingFingerprintKey.DrawingsAmong(
                effective.Select(p => p.Fingerprint))
        };

        // Floored at 1 so the scoring helpers never divide support by zero; with a single drawing,
        // Score's refCount > 1 check never adds the agreement bonus.
        int effectiveRefCount = Math.Max(1, standard.CreatedFromReferenceCount);

        // Each taught item is tagged with its pattern's fingerprint (a null fingerprint becomes
        // "") so every merge can count support in drawings, not items.
        var allItems = effective
            .SelectMany(p => ItemsTaughtBy(p).Select(i => new SourcedItem(i, p.Fingerprint ?? "")))
            .ToList();

        standard.Common.Standard = MergeStandard(allItems, effectiveRefCount);
        // Units and projection first try each pattern's Metadata field and fall back to scanning
        // items only when no pattern supplied one.
        standard.Common.Units = MergeUnits(effective, allItems, effectiveRefCount);
        standard.Common.Projection = MergeProjection(effective, allItems, effectiveRefCount);

        // Notes are merged once and then split by scope: company_template and part_type scopes are
        // kept, excluded scopes go to ExcludedNotes, and a scope in neither set appears in neither
        // list.
        var mergedNotes = MergeNotes(effective, effectiveRefCount);
        standard.Common.Notes = mergedNotes
            .Where(n => n.Scope == "company_template" || n.Scope == "part_type")
            .ToList();
        standard.Common.ExcludedNotes = mergedNotes
            .Where(n => NoteClassifier.IsExcludedScope(n.Scope))
            .ToList();

        // Null when no item carries the key or none of their stated values is usable;
        // TitleBlockFields then stays null and the date and ambiguous field lists are not set
        // here.
        StandardRuleList titleFields = MergeList(allItems, "titleblock.fields", effectiveRefCount);
        if (titleFields != null)
        {
            // Needs ExcludedNotes to be assigned first, because excluded note texts are what the
            // normalizer compares title-block fields against to flag ambiguous ones.
            var normalized = TitleBlockFieldNormalizer.Normalize(
                titleFields.Values,
                standard.Common.ExcludedNotes.Select(n => n.Text));

            titleFields.Values = normalized.Fields;
            standard.Common.TitleBlockDateFields = normalized.DateFields;
            standard.Common.TitleBlockAmbiguousFields = normalized.AmbiguousFields;
        }

        standard.Common.TitleBlockFields = titleFields;

        // Scales are read per pattern; the scale policy on the next line is derived only from
        // these observed scales, so the two steps must stay in this order.
        standard.Common.ObservedScales = BuildObservedScales(effective);
        standard.Common.ScalePolicy = BuildScalePolicy(standard.Common.ObservedScales);

        // Layout, typography, dimensions and metadata are each merged from the matching sub-object
        // of every effective pattern.
        standard.Common.LayoutPolicy = LayoutPolicyBuilder.Merge(effective.Select(p => p.Layout));

        standard.Common.Typography = TypographyPolicyBuilder.Merge(effective.Select(p => p.Typography));
        standard.Common.DimensionPolicy = DimensionPolicyBuilder.Merge(effective.Select(p => p.Dimensions));
        standard.Common.Metadata = MetadataProfileBuilder.Merge(effective.Select(p => p.Metadata));

        // One candidate rule per distinct rule key, including "unknown" for patterns whose type
        // check stored no part type.
        foreach (string partType in effective.Select(RuleKeyOf).Distinct())
        {
            // The items come only from patterns that share this rule key, with untaught items
            // already removed by ItemsTaughtBy.
            var items = effective
                .Where(p => RuleKeyOf(p) == partType)
                .SelectMany(ItemsTaughtBy)
                .ToList();

            PartTypeRule rule = BuildPartTypeRule(partType, items);

            var ownerPatterns = effective.Where(p => RuleKeyOf(p) == partType).ToList();
            rule.Layout = LayoutPolicyBuilder.Merge(ownerPatterns.Select(p => p.Layout));
            rule.Dimensions = DimensionPolicyBuilder.Merge(ownerPatterns.Select(p => p.Dimensions));

            // Hints are built before the emptiness check, and IsEmptyPartTypeRule ignores them, so
            // hints alone never keep a rule in the standard.
            rule.GenerationHints = GenerationHintsBuilder.BuildForPartType(rule);

            // Rules that say nothing about views, sections, dimensioning, flat pattern, bend notes
            // or layout blocks are left out of PartTypeRules.
            if (IsEmptyPartTypeRule(rule))
            {
                continue;
            }

            standard.PartTypeRules[partType] = rule;
        }

        // Built only after every common field has been set, because the hints are derived from the
        // whole Common section.
        standard.Common.GenerationHints = GenerationHintsBuilder.BuildCommon(standard.Common);

        // The QA rules read Notes, TitleBlockFields and PartTypeRules, so this step has to follow
        // all three.
        standard.QaRules = DeriveQaRules(standard);
        // Only effective patterns are kept as sources, which is what later lets Without and
        // FromWhatItHolds rebuild from the standard alone.
        standard.SourcePatterns = effective.ToList();

        // An ordinal index from fingerprint to reference name; blank fingerprints are skipped, and
        // when two patterns share a fingerprint the later pattern's reference wins.
        standard.ReferenceFingerprints = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (ExtractedDrawingPattern pattern in standard.SourcePatterns)
        {
            if (!string.IsNullOrWhiteSpace(pattern.Fingerprint))
            {
                standard.ReferenceFingerprints[pattern.Fingerprint] = pattern.Reference ?? "";
            }
        }

        standard.FailedReferences = failures;

        // Rendered last because the summary reads every field set above, including
        // FailedReferences.
        standard.MarkdownSummary = RenderMarkdown(standard);

        return standard;
    }

    /// <summary>
    /// The standard key a pattern teaches. A pattern whose type check stored
    /// no part type HOLDS the unknown rule — its teaching stands on its own
    /// instead of being pooled with a part type it may not be. Every other
    /// pattern keys by its normalized part type.
    /// </summary>
    private static string RuleKeyOf(ExtractedDrawingPattern pattern)
    {
        // Matches only a non-null TypeCheck whose StoredType is null; a pattern with no TypeCheck
        // at all falls through and keys by its part type.
        if (pattern.TypeCheck is { StoredType: null })
        {
            return "unknown";
        }

        return DrawingPartTypes.Normalize(pattern.PartType);
    }

    /// <summary>
    /// The items a pattern actually TAUGHT — its items minus the note and
    /// title-block keys that <see cref="ReferenceUsability.DidNotTeach"/> says
    /// it did not teach. With no `Usability` at all (a standard assembled by
    /// hand, a test) nothing is taken back.
    /// </summary>
    private static IEnumerable<ExtractedItem> ItemsTaughtBy(ExtractedDrawingPattern p) =>
        (p.Items ?? new List<ExtractedItem>()).Where(item => !LeftUntaught(p.Usability, item.Key));

    /// <summary>
    /// Only two sections can be withheld: note items when "notes" was not taught, and titleblock.*
    /// items when "title_block" was not taught; every other key is always kept.
    /// </summary>
    private static bool LeftUntaught(ReferenceUsability usability, string key) =>
        usability is not null &&
        ((usability.DidNotTeach("notes") && IsNoteKey(key)) ||
         (usability.DidNotTeach("title_block") && HasPrefix(key, TitleBlockKeyPrefix)));

    private static bool IsNoteKey(string key) => HasPrefix(key, NoteKeyPrefix);

    /// <summary>
    /// A null key never matches a prefix, so such items are neither note nor title-block items.
    /// </summary>
    private static bool HasPrefix(string key, string prefix) =>
        key != null && key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Confidence, Dimensions and GenerationHints are not consulted; a null Layout, or a Layout
    /// with no views and no title-block, revision-table or notes block, counts as empty.
    /// </summary>
    private static bool IsEmptyPartTypeRule(PartTypeRule r) =>
        r.RequiredViews.Count == 0 &&
        r.ViewPolicy.Count == 0 &&
        string.IsNullOrWhiteSpace(r.SectionWhen) &&
        string.IsNullOrWhiteSpace(r.DimensioningPolicy) &&
        r.FlatPattern == null &&
        r.BendNotes == null &&
        (r.Layout == null ||
         (r.Layout.Views.Count == 0 &&
          r.Layout.TitleBlock == null &&
          r.Layout.RevisionTable == null &&
          r.Layout.NotesBlock == null));

    /// <summary>
    /// One <see cref="FailedReference"/> per failed pattern, carrying the
    /// error, mode, response size, code and detail that pattern recorded.
    /// </summary>
    private static List<FailedReference> BuildFailedReferences(List<ExtractedDrawingPattern> failed)
    {
        var failures = new List<FailedReference>();

        foreach (var pattern in failed)
        {
            List<ExtractedItem> items = pattern.Items ?? new List<ExtractedItem>();
            // The diagnostics are read from the failed pattern's own items by exact key (trimmed,
            // case-insensitive), and the first matching item wins.
            string errorMessage = items.FirstOrDefault(i => KeyEquals(i.Key, "extraction.error"))?.Value;
            string mode = items.FirstOrDefault(i => KeyEquals(i.Key, "extraction.mode"))?.Value;

            string respChars = items.FirstOrDefault(i => KeyEquals(i.Key, "extraction.respChars"))?.Value;
            // Parsed as a plain invariant-culture integer: "12000" gives 12000, while a missing or
            // non-numeric value such as "12k" gives null.
            int? maxResponseChars = int.TryParse(respChars, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : null;

            string code = PatternAccumulator.CodeOf(pattern);
            string detail = PatternAccumulator.DetailOf(pattern);

            // Blank values are replaced: the reference becomes "(unnamed)", the reason becomes
            // "extraction failed", and blank mode, code and detail become null.
            failures.Add(new FailedReference
            {
                Reference = string.IsNullOrWhiteSpace(pattern.Reference) ? "(unnamed)" : pattern.Reference,
                Fingerprint = pattern.Fingerprint ?? "",
                Reason = string.IsNullOrWhiteSpace(errorMessage) ? "extraction failed" : errorMessage,
                Mode = string.IsNullOrWhiteSpace(mode) ? null : mode,
                ResponseChars = maxResponseChars,
                Code = string.IsNullOrWhiteSpace(code) ? null : code,
                Detail = string.IsNullOrWhiteSpace(detail) ? null : detail
            });
        }

        return failures;
    }

    /// <summary>
    /// The most agreed-upon trimmed value per group, along with how many of
    /// the SOURCE DRAWINGS (not items) independently said it. Counting items
    /// let one drawing with several qualifying items vote above several
    /// drawings saying one thing. Drawings, not items, is also the number the
    /// summary reports to the person reading the standard ("Learned from N
    /// reference drawing(s)"). Groups by exact trimmed value, not fuzzy
    /// similarity — leave fuzzy clustering to the caller's normalizer.
    /// Ties break by the number of agreeing items.
    /// </summary>
    private static StandardRule MergeScalar(List<SourcedItem> items, string key, int refCount)
    {
        // Keys are compared trimmed and case-insensitively, and only values that LearnedValues
        // accepts as usable take part.
        var candidates = items
            .Where(s => KeyEquals(s.Item.Key, key) && LearnedValues.IsUsable(s.Item.Value))
            .ToList();

        if (candidates.Count == 0) return null;

        // Groups by trimmed value ignoring case, ranks by drawing agreement and then by item
        // count, and because LINQ ordering is stable a full tie goes to the value seen first.
        var ranked = candidates
            .GroupBy(s => s.Item.Value.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => DistinctRefAgreement(g.ToList()))
            .ThenByDescending(g => g.Count())
            .ToList();

        // The group key is the spelling of the first item in the group, so for "iso" seen before
        // "ISO" the rule reads "iso".
        var best = ranked[0];
        var bestItems = best.Select(s => s.Item).ToList();
        int distinctRefs = DistinctRefAgreement(best.ToList());

        // Any second distinct value is treated as a conflict: Score multiplies by 0.7 (an average
        // of 0.8 with full agreement, 0.9, becomes 0.63) and ResolveVariability returns Unknown.
        bool multipleValues = ranked.Count > 1;
        return new StandardRule
        {
            Value = best.Key,
            Confidence = Score(bestItems, distinctRefs, refCount, multipleValues),
            Variability = ResolveVariability(bestItems, distinctRefs, refCount, multipleValues)
        };
    }

    /// <summary>
    /// Units and projection are reported per reference by the model and
    /// stored in its own field — search the right places rather than
    /// trusting the model to have mirrored them into `items`. Prefers the
    /// per-pattern field when ANY reference taught one; falls back to
    /// scanning items only when none did.
    /// </summary>
    private static StandardRule MergeUnits(List<ExtractedDrawingPattern> effective, List<SourcedItem> allItems, int refCount)
    {
        // MergeObservedVotes returns null only when no pattern's metadata supplied a non-blank
        // unit; the winning unit is shown through ConventionSupport.UnitName.
        return MergeObservedVotes(
                       effective.Select(p => p.Metadata?.LinearUnit),
                       ConventionSupport.UnitName)
                   ?? MergeScalar(allItems, "units", refCount);
    }

    private static StandardRule MergeProjection(List<ExtractedDrawingPattern> effective, List<SourcedItem> allItems, int refCount)
    {
        // Projection votes are shown exactly as voted, with no renaming function.
        return MergeObservedVotes(
                       effective.Select(p => p.Metadata?.Projection),
                       value => value)
                   ?? MergeScalar(allItems, "projection", refCount);
    }

    /// <summary>
    /// A value decided by vote across the references' own fields: the most
    /// common trimmed value wins. Agreement of every vote (more than one)
    /// raises the confidence; any disagreement lowers it and marks the rule
    /// Variable.
    /// </summary>
    private static StandardRule MergeObservedVotes(IEnumerable<string> rawVotes, Func<string, string> present)
    {
        // OfType drops null votes, and blank votes disappear after trimming, so a pattern with no
        // value casts no vote.
        List<string> cleaned = rawVotes
            .OfType<string>()
            .Select(v => v.Trim())
            .Where(v => v.Length > 0)
            .ToList();

        if (cleaned.Count == 0) return null;

        // Ranked by vote count alone; on a tie the value seen first wins, because GroupBy keeps
        // first-seen order and OrderByDescending is stable.
        var ranked = cleaned
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ToList();

        var best = ranked[0];
        bool variable = ranked.Count > 1;

        // Worked values: three votes of "mm" give 0.95 and Fixed; two "mm" and one "in" give 0.9 ×
        // 0.7 = 0.63 and Variable; a single vote stays at 0.9.
        double confidence = 0.9;
        if (cleaned.Count > 1 && best.Count() == cleaned.Count)
        {
            confidence = Math.Min(1.0, confidence + 0.05);
        }

        if (variable) confidence *= 0.7;

        return new StandardRule
        {
            Value = present(best.Key),
            Confidence = Math.Round(confidence, 2),
            Variability = variable ? "Variable" : "Fixed"
        };
    }

    /// <summary>
    /// Hands both the items' fingerprints and their raw count to ConventionSupport.Agreement, which
    /// decides the support number.
    /// </summary>
    private static int DistinctRefAgreement(IReadOnlyCollection<SourcedItem> sourced) =>
        ConventionSupport.Agreement(sourced.Select(s => s.Fingerprint), sourced.Count);

    /// <summary>
    /// Like <see cref="MergeScalar"/>, but when no reference stated the
    /// standard confidently and the value names no explicit standard (ISO,
    /// Y14.5, DIN, JIS, ANSI), it reads as `Unknown`, capped at
    /// <see cref="StatedConfidently"/>, even when every source agreed on the
    /// exact same value.
    /// </summary>
    private static StandardRule MergeStandard(List<SourcedItem> items, int refCount)
    {
        // The base rule has already chosen the value and scored it; the steps below can only
        // relabel it and lower its confidence.
        StandardRule baseRule = MergeScalar(items, "standard", refCount);
        if (baseRule is null) return null;

        // "Stated confidently" means a reference named the value without
        // inferring it, and with at least StatedConfidently confidence.
        bool anyReferenceNamesIt = items
            .Select(s => s.Item)
            .Where(i => KeyEquals(i.Key, "standard") && !string.IsNullOrWhiteSpace(i.Value))
            .Any(i => i.Inferred is not true && i.Confidence >= StatedConfidently);

        // The token check runs on the winning value only, not on the losing candidates.
        bool valueIsExplicit = HasExplicitStandardToken(baseRule.Value?.ToString());

        // For example, a winning value "drafting standard" whose items were all inferred is
        // relabeled Unknown, and a 0.9 confidence is cut to 0.6.
        if (!anyReferenceNamesIt && !valueIsExplicit)
        {
            baseRule.Variability = "Unknown";
            baseRule.Confidence = Math.Min(baseRule.Confidence, StatedConfidently);
        }

        return baseRule;
    }

    private static StandardRuleList MergeList(
        List<SourcedItem> items,
        string key,
        int refCount,
        Func<string, string> valueNormalizer = null)
    {
        // Items are filtered by key only; usability is checked per stated value below, so an item
        // whose values are all unusable still counts toward confidence.
        var candidates = items
            .Where(s => KeyEquals(s.Item.Key, key))
            .ToList();

        if (candidates.Count == 0) return null;

        // Each usable value is paired with its item's fingerprint and passed to
        // ConventionSupport.PerValue, which groups the values case-insensitively; a normalizer
        // that returns null drops that value through OfType.
        IReadOnlyList<ValueSupport> supports = ConventionSupport.PerValue(
            candidates.SelectMany(s => s.Item.StatedValues
                .Select(v => valueNormalizer != null ? valueNormalizer(v) : v.Trim())
                .OfType<string>()
                .Where(LearnedValues.IsUsable)
                .Select(value => (value, s.Fingerprint))),
            (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase));

        if (supports.Count == 0) return null;

        // Agreement is the best support reached by any single value; only when that maximum is
        // zero does the count fall back to agreement across all candidate items.
        int distinctRefs = supports.Max(value => value.Fingerprints.Count);
        int agreeCount = distinctRefs > 0 ? distinctRefs : DistinctRefAgreement(candidates);
        // Confidence averages every candidate item, not only those behind the strongest value.
        var allAgreeing = candidates
            .Select(s => s.Item)
            .ToList();

        // Values keep the order PerValue returns, and lists are never scored as conflicting, so a
        // spread of values does not by itself lower confidence.
        return new StandardRuleList
        {
            Values = supports.Select(value => value.Value).ToList(),
            Confidence = Score(allAgreeing, agreeCount, refCount, false),
            Variability = ResolveVariability(allAgreeing, agreeCount, refCount, false)
        };
    }

    /// <summary>
    /// Buckets are grouped by value but carry the item lists and source
    /// fingerprints of every contributing pattern so
    /// <see cref="ClassifyNoteApplicability"/> and the distinct-support
    /// count see the real spread across references.
    ///
    /// <para>Grouping by exact value is not enough. The model writes the
    /// same instruction a little differently on each drawing, and a company
    /// standard must not split those references into separate notes of
    /// strength one — so buckets whose displays are near-duplicates are
    /// folded together first, keeping the leading bucket's wording. The
    /// other wordings are not thrown away: they ride along as
    /// <see cref="NoteRule.ObservedVariants"/>, which is precisely the
    /// spread a person reviewing the standard needs to see.</para>
    /// </summary>
    private static List<NoteRule> MergeNotes(List<ExtractedDrawingPattern> effective, int refCount)
    {
        // Format-owned note texts from every effective pattern, deduplicated ignoring case, are
        // handed to NoteClassifier so it can judge scope against all references.
        var allProvenance = effective
            .SelectMany(p => p.FormatOwnedNotes ?? new List<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Buckets are keyed by whitespace-normalized text ignoring case, so "Break  all edges" and
        // "break all edges" share one bucket.
        var groups = new Dictionary<string, NoteGroup>(StringComparer.OrdinalIgnoreCase);

        foreach (var pattern in effective)
        {
            string fingerprint = pattern.Fingerprint ?? "";

            // Only note items the pattern actually taught are bucketed.
            foreach (var item in ItemsTaughtBy(pattern).Where(i => IsNoteKey(i.Key)))
            {
                // Both Value and each entry of Values are bucketed, so one item can feed several
                // buckets; if Value also appears in Values, the item enters that bucket twice and
                // its item count rises.
                var carriedValues = new List<string>();
                if (!string.IsNullOrWhiteSpace(item.Value)) carriedValues.Add(item.Value.Trim());
                if (item.Values != null) carriedValues.AddRange(item.Values.Select(v => v.Trim()).Where(v => v.Length > 0));

                foreach (string value in carriedValues)
                {
                    string norm = NormalizeWhitespace(value);
                    if (norm.Length == 0) continue;

                    if (!groups.TryGetValue(norm, out var group))
                    {
                        // Display is fixed by the first text to reach this bucket; later wordings
                        // are only added to Texts.
                        group = new NoteGroup { Display = value };
                        groups[norm] = group;
                    }

                    group.Items.Add(item);
                    group.Texts.Add(value);

                    if (!string.IsNullOrWhiteSpace(item.Key)) group.Keys.Add(item.Key.Trim());
                    // Fingerprints is a set, so a drawing is counted once per bucket however many
                    // of its items land there.
                    if (!string.IsNullOrWhiteSpace(fingerprint)) group.Fingerprints.Add(fingerprint);
                }
            }
        }

        // Fuzzy folding runs only after every exact bucket has been filled, so the item counts
        // that decide leadership are complete.
        var fuzzyMerged = FuzzyMergeNoteGroups(groups.Values.ToList());

        var merged = new List<NoteRule>();

        foreach (var group in fuzzyMerged)
        {
            // Support comes from the bucket's distinct fingerprints together with its item count,
            // the same pairing MergeScalar uses.
            int agreeCount = ConventionSupport.Agreement(
                group.Fingerprints, group.Items.Count);

            // Wordings whose normalized form equals the display, ignoring case, are not variants;
            // the rest are deduplicated ordinally, so two variants differing only in case are both
            // kept.
            string displayNorm = NormalizeWhitespace(group.Display);
            var variants = group.Texts
                .Where(t => !string.Equals(NormalizeWhitespace(t), displayNorm, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // NeedsHumanReview is true exactly when at least one variant wording survived.
            merged.Add(new NoteRule
            {
                Text = group.Display,
                AppliesTo = ClassifyNoteApplicability(group.Keys),
                Scope = NoteClassifier.Classify(group.Keys, group.Display, agreeCount, refCount, allProvenance),
                ObservedVariants = variants,
                SourceFingerprints = group.Fingerprints.ToList(),
                NeedsHumanReview = variants.Count > 0,
                Confidence = Score(group.Items, agreeCount, refCount, false),
                Variability = ResolveVariability(group.Items, agreeCount, refCount, false)
            });
        }

        // Highest confidence first; notes with equal confidence keep their fuzzy-merge order.
        return merged.OrderByDescending(n => n.Confidence).ToList();
    }

    /// <summary>
    /// Merges buckets whose displays are near-duplicates of each other
    /// (<see cref="NoteSimilarity.AreSame"/> at 0.9). Runs after the
    /// exact-value grouping in <see cref="MergeNotes"/>.
    ///
    /// Greedy/leader-based: buckets with more items, then longer displays,
    /// are seen first and lead; each later bucket joins the first leader it
    /// matches, or becomes a leader itself.
    /// </summary>
    private static List<NoteGroup> FuzzyMergeNoteGroups(List<NoteGroup> groups)
    {
        var result = new List<NoteGroup>();

        // More items first and then longer display, so for example a three-item bucket leads a
        // one-item bucket with similar wording and keeps its wording.
        foreach (var group in groups.OrderByDescending(g => g.Items.Count).ThenByDescending(g => g.Display.Length))
        {
            // A bucket is compared only with each leader's display, never with texts that joined
            // the leader, so if B resembles leader A and C resembles B but not A, C becomes a
            // leader of its own.
            NoteGroup existing = result.FirstOrDefault(candidate =>
                NoteSimilarity.AreSame(candidate.Display, group.Display, 0.9));

            if (existing is null)
            {
                result.Add(group);
                continue;
            }

            // The joining bucket is folded into the leader in place; its own display survives only
            // as one of the leader's Texts and so can show up as a variant.
            existing.Items.AddRange(group.Items);
            existing.Texts.AddRange(group.Texts);
            foreach (var key in group.Keys) existing.Keys.Add(key);
            foreach (var fingerprint in group.Fingerprints) existing.Fingerprints.Add(fingerprint);
        }

        return result;
    }

    private static List<string> ClassifyNoteApplicability(IEnumerable<string> keys)
    {
        // Matches substrings of the lowercased keys, so "note.bend" or "notes.kfactor" yields
        // sheet_metal and flat_pattern, while "notes.general" yields all.
        bool mentionsFlatOrGauge = keys.Any(k =>
        {
            string lower = (k ?? "").ToLowerInvariant();
            return lower.Contains("flat") || lower.Contains("bend") || lower.Contains("blank") ||
                   lower.Contains("gauge") || lower.Contains("gage") || lower.Contains("kfactor") ||
                   lower.Contains("k-factor") || lower.Contains("k_factor");
        });

        return mentionsFlatOrGauge
            ? new List<string> { "sheet_metal", "flat_pattern" }
            : new List<string> { "all" };
    }

    /// <summary>
    /// Groups per (value, partType), counting the distinct drawings and the
    /// average confidence behind each observed scale.
    /// </summary>
    private static List<ObservedScale> BuildObservedScales(List<ExtractedDrawingPattern> effective)
    {
        // Keyed by lowercased value plus "|" plus rule key, so "1:2" on a sheet-metal drawing and
        // "1:2" on a machined drawing become two observed scales.
        var byValueAndPartType = new Dictionary<string, ObservedScale>(StringComparer.OrdinalIgnoreCase);
        var confidencesByKey = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);

        foreach (var pattern in effective)
        {
            string partType = RuleKeyOf(pattern);

            // Reads the pattern's full Items rather than ItemsTaughtBy, takes the first item under
            // any of the three scale keys that carries a non-blank value, and each pattern
            // contributes at most one scale.
            ExtractedItem scaleItem = (pattern.Items ?? new List<ExtractedItem>())
                .FirstOrDefault(i => (KeyEquals(i.Key, "sheet.scale") || KeyEquals(i.Key, "scale") || KeyEquals(i.Key, "scaleBySize")) &&
                                     (!string.IsNullOrWhiteSpace(i.Value) || (i.Values ?? new List<string>()).Any(v => !string.IsNullOrWhiteSpace(v))));

            if (scaleItem is null) continue;

            // A scale is a single fact: the `value` slot is read first, and the
            // `values` collection only when `value` supplies nothing.
            string value = Supplied.Text(scaleItem.Value) ?? (scaleItem.Values ?? new List<string>()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

            if (value is null) continue;
            value = value.Trim();

            // The value is lowercased for the key, but the scale keeps the trimmed spelling of the
            // first pattern that created the bucket.
            string bucketKey = value.ToLowerInvariant() + "|" + partType;

            if (!byValueAndPartType.TryGetValue(bucketKey, out ObservedScale scale))
            {
                scale = new ObservedScale { Value = value, PartType = partType };
                byValueAndPartType[bucketKey] = scale;
                confidencesByKey[bucketKey] = new List<double>();
            }

            // One confidence per contributing pattern, which is later averaged for the bucket.
            confidencesByKey[bucketKey].Add(scaleItem.Confidence);

            // Each fingerprint is recorded once per scale, so repeat patterns from the same
            // drawing do not add more source fingerprints.
            if (!string.IsNullOrWhiteSpace(pattern.Fingerprint) && !scale.SourceFingerprints.Contains(pattern.Fingerprint))
            {
                scale.SourceFingerprints.Add(pattern.Fingerprint);
            }
        }

        foreach (var pair in byValueAndPartType)
        {
            var scale = pair.Value;
            var bucketConfidences = confidencesByKey[pair.Key];

            scale.SourceCount = ConventionSupport.Agreement(
                scale.SourceFingerprints, bucketConfidences.Count);
            // For example, confidences 0.8 and 0.9 give 0.85; the 0.5 fallback applies only to a
            // bucket with no recorded confidence.
            scale.Confidence = Math.Round(bucketConfidences.Count > 0 ? bucketConfidences.Average() : 0.5, 2);
        }

        return byValueAndPartType.Values.ToList();
    }

    private static StandardRule BuildScalePolicy(List<ObservedScale> scales)
    {
        // Distinct values are counted across all part types, ignoring case.
        var distinctValues = scales.Select(s => s.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Two different values anywhere, even within the same part type, give the fixed
        // "varies_by_part_size" rule at 0.4.
        if (distinctValues.Count >= 2)
        {
            return new StandardRule
            {
                Value = "varies_by_part_size",
                Confidence = 0.4,
                Variability = "Variable"
            };
        }

        // A single value counts as binding only when at least two distinct fingerprints across its
        // scales show it: "1:1" on two drawings gives Fixed at 1.0.
        if (distinctValues.Count == 1 &&
            scales.SelectMany(s => s.SourceFingerprints).Distinct(StringComparer.Ordinal).Count() >= ReferencesThatShowAScaleBinds)
        {
            return new StandardRule
            {
                Value = distinctValues[0],
                Confidence = 1.0,
                Variability = "Fixed"
            };
        }

        // No scales, or one value from a single drawing, gives no policy, and AppendRule then
        // prints nothing for it.
        return null;
    }

    private static PartTypeRule BuildPartTypeRule(string partType, List<ExtractedItem> items)
    {
        // Every key starting with "views" contributes its stated values; tokens that
        // CanonicalizeViewToken cannot place are dropped, and the rest are deduplicated ignoring
        // case.
        var canonicalViews = items
            .Where(i => i.Key != null && i.Key.StartsWith("views", StringComparison.OrdinalIgnoreCase))
            .SelectMany(i => i.StatedValues)
            .Select(v => v.Trim())
            .Where(v => v.Length > 0)
            .Select(CanonicalizeViewToken)
            .Where(v => v != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The first usable value wins; later items under the same key are ignored.
        string sectionWhen = FirstValue(items, "section.when");
        string dimensioningPolicy = FirstValue(items, "dimensioning.policy");

        // A flat pattern is required either by a truthy flag item or by any canonical view
        // containing "flat", and in both cases it gets a fixed 0.9.
        BoolRule flatPattern = null;
        if (HasTruthy(items, "flatpattern.present", "flatpattern.required", "flatpattern") ||
            canonicalViews.Any(v => v.Contains("flat", StringComparison.OrdinalIgnoreCase)))
        {
            flatPattern = new BoolRule
            {
                Required = true,
                Confidence = 0.9,
                Variability = "Fixed"
            };
        }

        BendNoteRule bendNotes = BuildBendNoteRule(items);

        // The average item confidence is capped at 1 and rounded to two places, and a rule with no
        // items gets 0.5.
        double avgConfidence = items.Count > 0 ? Math.Round(Math.Min(1.0, items.Average(i => i.Confidence)), 2) : 0.5;

        return new PartTypeRule
        {
            RequiredViews = canonicalViews,
            ViewPolicy = ViewPolicyNormalizer.Build(partType, canonicalViews, sectionWhen, avgConfidence),
            SectionWhen = sectionWhen,
            DimensioningPolicy = dimensioningPolicy,
            FlatPattern = flatPattern,
            BendNotes = bendNotes,
            Confidence = avgConfidence
        };
    }

    private static BendNoteRule BuildBendNoteRule(List<ExtractedItem> items)
    {
        // Formats are the usable stated values of either key spelling, trimmed and deduplicated
        // ignoring case.
        var formats = items
            .Where(i => KeyEquals(i.Key, "bend_note.format") || KeyEquals(i.Key, "bendnote.format"))
            .SelectMany(i => LearnedValues.Usable(i.StatedValues))
            .Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // No rule at all unless a format was seen or a bend-note flag positively states true; a
        // blank flag is not enough here.
        if (formats.Count == 0 && !StatesTrue(items, "bendnotes", "bendnotes.required", "note.bend"))
        {
            return null;
        }

        // Confidence comes from items whose keys start with bend_note or bendnote; a rule raised
        // only by a "note.bend" flag has none and falls back to 0.85.
        var relevant = items.Where(i =>
            i.Key != null && (i.Key.StartsWith("bend_note", StringComparison.OrdinalIgnoreCase) ||
                              i.Key.StartsWith("bendnote", StringComparison.OrdinalIgnoreCase))).ToList();

        // The underscore spelling of the policy key is tried before the spelling without it.
        string policy = FirstValue(items, "bend_note.policy") ?? FirstValue(items, "bendnote.policy");

        double confidence = relevant.Count > 0 ? Math.Round(Math.Min(1.0, relevant.Average(i => i.Confidence)), 2) : 0.85;

        return new BendNoteRule
        {
            Required = true,
            Policy = policy,
            ObservedFormats = formats,
            Confidence = confidence,
            Variability = "Fixed"
        };
    }

    /// <summary>
    /// Named QA rules, derived structurally from what the standard already
    /// says rather than invented.
    /// </summary>
    private static List<string> DeriveQaRules(CompanyDrawingStandard std)
    {
        var rules = new List<string>();

        // Needs a title-block value that equals "Material" ignoring case; a null field list counts
        // as no material.
        bool hasMaterial = std.Common.TitleBlockFields?.Values.Any(v => v.Equals("Material", StringComparison.OrdinalIgnoreCase)) == true;
        if (hasMaterial) rules.Add("MustHaveMaterial");

        if (std.Common.Notes.Count > 0) rules.Add("MustHaveStandardNotes");

        // These look up the keys "sheet_metal" and "machined", so they fire only when RuleKeyOf
        // produced exactly those keys.
        if (std.PartTypeRules.TryGetValue("sheet_metal", out var sheetMetal) && sheetMetal.FlatPattern?.Required == true)
        {
            rules.Add("SheetMetalMustHaveFlatPattern");
        }

        if (std.PartTypeRules.TryGetValue("machined", out var machined) && !string.IsNullOrWhiteSpace(machined.SectionWhen))
        {
            rules.Add("MachinedInternalMustHaveSection");
        }

        return rules;
    }

    /// <summary>
    /// Worked example: items averaging 0.8 with refCount 2 and agreeCount 2 get 0.9; a conflict
    /// then gives 0.63; no items starts from 0.5; the result is clamped to 0–1 and rounded to two
    /// places.
    /// </summary>
    private static double Score(IEnumerable<ExtractedItem> agreeing, int agreeCount, int refCount, bool conflict)
    {
        double score = agreeing.Any() ? agreeing.Average(i => i.Confidence) : 0.5;

        if (refCount > 1 && agreeCount >= refCount)
        {
            score = Math.Min(1.0, score + 0.1);
        }

        if (conflict) score *= 0.7;

        return Math.Round(Math.Max(0.0, Math.Min(1.0, score)), 2);
    }

    /// <summary>
    /// Worked example: with refCount 3, agreeCount 2 and items that only say Fixed, the result is
    /// Unknown; with a single reference and a Fixed item it is Fixed; an item saying Variable wins
    /// over Fixed.
    /// </summary>
    private static string ResolveVariability(IEnumerable<ExtractedItem> agreeing, int agreeCount, int refCount, bool conflict)
    {
        var items = agreeing.ToList();

        if (conflict) return "Unknown";

        if (refCount > 1 && agreeCount < refCount &&
            items.All(i => !string.Equals(i.Variability, "Variable", StringComparison.OrdinalIgnoreCase)))
        {
            return "Unknown";
        }

        if (items.Any(i => string.Equals(i.Variability, "Variable", StringComparison.OrdinalIgnoreCase))) return "Variable";
        if (items.Any(i => string.Equals(i.Variability, "Fixed", StringComparison.OrdinalIgnoreCase))) return "Fixed";

        return "Unknown";
    }

    /// <summary>
    /// The section order is fixed: header, failures, common conventions, layout, dimensioning,
    /// standard notes, part-type rules, excluded notes, ambiguous fields, then QA rules.
    /// </summary>
    private static string RenderMarkdown(CompanyDrawingStandard std)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"# Drawing Standard — {std.OrgId} ({std.StandardId} v{std.Version}, {std.Status})");
        sb.AppendLine();
        sb.AppendLine($"Learned from {std.CreatedFromReferenceCount} reference drawing(s).");
        sb.AppendLine();

        // Failed references are listed with their reason so a reader sees which drawings
        // contributed nothing to the merge.
        if (std.FailedReferences != null && std.FailedReferences.Count > 0)
        {
            sb.AppendLine($"> ⚠ {std.FailedReferences.Count} reference(s) could not be extracted and were skipped (not merged):");
            foreach (FailedReference failure in std.FailedReferences)
            {
                sb.AppendLine($"> - {failure.Reference}: {failure.Reason}");
            }

            sb.AppendLine();
        }

        sb.AppendLine("## Common conventions");
        AppendRule(sb, "Standard", std.Common.Standard);
        AppendRule(sb, "Units", std.Common.Units);
        AppendRule(sb, "Projection", std.Common.Projection);

        StandardRuleList titleFields = std.Common.TitleBlockFields;
        if (titleFields != null)
        {
            sb.AppendLine($"- Title-block fields: {string.Join(", ", titleFields.Values)} {Tag(titleFields.Confidence, titleFields.Variability)}");
        }

        if (std.Common.TitleBlockDateFields.Count > 0)
        {
            sb.AppendLine($"- Title-block date fields: {string.Join(", ", std.Common.TitleBlockDateFields)}");
        }

        // Every observed scale is printed with a Variable tag and its source count, whatever the
        // scale policy turned out to be.
        foreach (ObservedScale scale in std.Common.ObservedScales)
        {
            sb.AppendLine($"- Observed scale ({scale.PartType}): {scale.Value} _[Variable, seen in {scale.SourceCount} reference(s)]_");
        }

        AppendRule(sb, "Scale policy", std.Common.ScalePolicy);
        AppendTypography(sb, std.Common.Typography);
        AppendLayout(sb, std.Common.LayoutPolicy);
        AppendDimensionPolicy(sb, std.Common.DimensionPolicy);

        if (std.Common.Notes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Standard notes");

            foreach (NoteRule note in std.Common.Notes)
            {
                // Notes with variant wordings get a review marker, and each variant is listed
                // beneath the note.
                sb.AppendLine($"- \"{note.Text}\" {Tag(note.Confidence, note.Variability)}{(note.NeedsHumanReview ? " ⚠ review wording" : "")}");
                foreach (string variant in note.ObservedVariants)
                {
                    sb.AppendLine($"  - also seen as: \"{variant}\"");
                }
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Per part-type rules");

        foreach (var pair in std.PartTypeRules)
        {
            PartTypeRule rule = pair.Value;
            // The rule confidence is printed with invariant culture and no fixed format.
            sb.AppendLine($"### {pair.Key} (confidence {rule.Confidence.ToString(CultureInfo.InvariantCulture)})");

            if (rule.RequiredViews.Count > 0)
            {
                sb.AppendLine($"- Required views: {string.Join(", ", rule.RequiredViews)}");
            }

            if (rule.ViewPolicy.Count > 0)
            {
                // Optional roles are printed with the condition under which they apply.
                var roles = rule.ViewPolicy.Select(v => v.Required ? v.Role : v.Role + " (when " + v.OptionalWhen + ")");
                sb.AppendLine($"- View policy: {string.Join(", ", roles)}");
            }

            if (!string.IsNullOrWhiteSpace(rule.SectionWhen))
            {
                sb.AppendLine($"- Section view when: {rule.SectionWhen}");
            }

            if (!string.IsNullOrWhiteSpace(rule.DimensioningPolicy))
            {
                sb.AppendLine($"- Dimensioning: {rule.DimensioningPolicy}");
            }

            if (rule.FlatPattern?.Required == true)
            {
                sb.AppendLine($"- Flat pattern required {Tag(rule.FlatPattern.Confidence, rule.FlatPattern.Variability)}");
            }

            if (rule.BendNotes?.Required == true)
            {
                string policy = rule.BendNotes.Policy;
                if (rule.BendNotes.ObservedFormats.Count > 0)
                {
                    // Only the first observed format is shown, as an example appended after any
                    // stated policy.
                    policy = (string.IsNullOrWhiteSpace(policy) ? "" : policy + " ") + "(e.g. " + rule.BendNotes.ObservedFormats[0] + ")";
                }

                sb.AppendLine($"- Bend notes required{(string.IsNullOrWhiteSpace(policy) ? "" : ": " + policy)} {Tag(rule.BendNotes.Confidence, rule.BendNotes.Variability)}");
            }
        }

        if (std.Common.ExcludedNotes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Part/view-specific notes (not company standard)");
            foreach (NoteRule note in std.Common.ExcludedNotes)
            {
                // Excluded notes show their scope label instead of a confidence tag.
                sb.AppendLine($"- \"{note.Text}\" _[{note.Scope}]_");
            }
        }

        if (std.Common.TitleBlockAmbiguousFields.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Ambiguous title-block fields (need review)");
            sb.AppendLine("These were extracted as title-block fields but also classified as part/view-specific notes — confirm where they belong:");
            foreach (string field in std.Common.TitleBlockAmbiguousFields)
            {
                sb.AppendLine($"- \"{field}\"");
            }
        }

        if (std.QaRules.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## QA rules");
            foreach (string qaRule in std.QaRules)
            {
                sb.AppendLine($"- {qaRule}");
            }
        }

        return sb.ToString();
    }

    private static void AppendRule(StringBuilder sb, string label, StandardRule rule)
    {
        // Null rules and rules whose value renders blank are left out of the summary.
        if (rule == null || string.IsNullOrWhiteSpace(rule.Value?.ToString())) return;

        sb.AppendLine($"- {label}: {rule.Value} {Tag(rule.Confidence, rule.Variability)}");
    }

    private static void AppendTypography(StringBuilder sb, TypographyPolicy typo)
    {
        if (typo == null) return;

        // DescribeTextStyle returns null for a missing or empty style, so that font line is
        // skipped.
        string noteFont = DescribeTextStyle(typo.NoteFont);
        string dimensionFont = DescribeTextStyle(typo.DimensionFont);

        if (noteFont != null) sb.AppendLine($"- Note font: {noteFont}");
        if (dimensionFont != null) sb.AppendLine($"- Dimension font: {dimensionFont}");
    }

    private static void AppendLayout(StringBuilder sb, LayoutPolicy layout)
    {
        if (layout == null) return;

        // The Layout heading is written whenever a layout exists, even if no line follows it.
        sb.AppendLine();
        sb.AppendLine("## Layout");

        if (!string.IsNullOrWhiteSpace(layout.SheetSizeClass) || !string.IsNullOrWhiteSpace(layout.Orientation))
        {
            // Either part may be blank; TrimEnd removes the space left behind by a missing
            // orientation.
            sb.AppendLine(("- Sheet: " + layout.SheetSizeClass + " " + layout.Orientation).TrimEnd());
        }

        if (!string.IsNullOrWhiteSpace(layout.IsoCorner))
        {
            sb.AppendLine($"- Isometric placement: {layout.IsoCorner}");
        }

        if (layout.TitleBlock != null)
        {
            sb.AppendLine($"- Title block: {layout.TitleBlock.Zone} (seen in {layout.TitleBlock.SourceCount})");
        }

        if (layout.RevisionTable != null)
        {
            sb.AppendLine($"- Revision table: {layout.RevisionTable.Zone} (seen in {layout.RevisionTable.SourceCount})");
        }

        if (layout.NotesBlock != null)
        {
            sb.AppendLine($"- Notes block: {layout.NotesBlock.Zone} (seen in {layout.NotesBlock.SourceCount})");
        }

        if (!string.IsNullOrWhiteSpace(layout.DimensionDensity))
        {
            sb.AppendLine($"- Dimension density: {layout.DimensionDensity} (~{layout.AvgDimensionsPerView} dims/view)");
        }

        // Views with no zone are skipped because they have no placement to report.
        foreach (ViewLayoutRule view in layout.Views.Where(v => !string.IsNullOrEmpty(v.Zone)))
        {
            string relative = string.IsNullOrWhiteSpace(view.RelativeTo) ? "" : " — " + view.RelativeTo;
            string label = string.IsNullOrWhiteSpace(view.Label) ? "" : " [" + view.Label + "]";
            sb.AppendLine($"- View {view.Role}{label}: {view.Zone}{relative} {Tag(view.Confidence, view.Variability)}");
        }
    }

    private static void AppendDimensionPolicy(StringBuilder sb, DimensionPolicy dims)
    {
        // Without per-role rules the whole Dimensioning section is skipped, including the ratio
        // lines below.
        if (dims == null || dims.ByViewRole.Count == 0) return;

        sb.AppendLine();
        sb.AppendLine("## Dimensioning");

        if (dims.InsertMarkedModelAnnotations.HasValue)
        {
            // A null ratio prints as empty text after "marked ratio".
            string ratio = dims.MarkedForDrawingRatio?.ToString("0.##", CultureInfo.InvariantCulture);
            sb.AppendLine($"- Import marked model dimensions: {(dims.InsertMarkedModelAnnotations.Value ? "yes" : "no")} (marked ratio {ratio})");
        }

        if (dims.ReferenceDimensionRatio.HasValue)
        {
            sb.AppendLine($"- Reference-dimension share: {dims.ReferenceDimensionRatio.Value.ToString("0.##", CultureInfo.InvariantCulture)}");
        }

        // Roles with the most dimensions per view come first, and each role's types are listed by
        // count as, for example, "linear×12".
        foreach (ViewDimensionRule rule in dims.ByViewRole.OrderByDescending(r => r.AvgCount))
        {
            string types = string.Join(", ", rule.TypeCounts
                .OrderByDescending(kv => kv.Value)
                .Select(kv => $"{kv.Key}×{kv.Value}"));

            sb.AppendLine($"- {rule.Role}: ~{rule.AvgCount.ToString("0.#", CultureInfo.InvariantCulture)} dims/view{(types.Length > 0 ? " (" + types + ")" : "")}");
        }

        if (dims.HoleCalloutExemplars.Count > 0)
        {
            sb.AppendLine($"- Hole callout format e.g. \"{dims.HoleCalloutExemplars[0]}\"");
        }
    }

    /// <summary>
    /// For example, 0.85 with Fixed renders as "_[Fixed, conf 0.85]_", and 1.0 renders as "conf 1".
    /// </summary>
    private static string Tag(double confidence, string variability) =>
        $"_[{variability}, conf {confidence.ToString("0.##", CultureInfo.InvariantCulture)}]_";

    /// <summary>
    /// Only the first argument is trimmed; the second is always a literal key passed by this class.
    /// </summary>
    private static bool KeyEquals(string a, string b) =>
        string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The returned value is trimmed, and null when no item has both the key and a usable value.
    /// </summary>
    private static string FirstValue(List<ExtractedItem> items, string key) =>
        items.FirstOrDefault(i => KeyEquals(i.Key, key) && LearnedValues.IsUsable(i.Value))?.Value?.Trim();

    /// <summary>
    /// Looser than StatesTrue: a matching item with a blank value counts as true, "yes" counts as
    /// true, and only a non-blank, non-true word with no Values, such as "false", counts as false.
    /// </summary>
    private static bool HasTruthy(List<ExtractedItem> items, params string[] keys)
    {
        foreach (var item in items)
        {
            if (!keys.Any(k => KeyEquals(item.Key, k))) continue;

            string value = item.Value?.Trim().ToLowerInvariant();
            if (IsTrueWord(value) || item.Values?.Count > 0) return true;
            if (string.IsNullOrEmpty(value)) return true;
        }

        return false;
    }

    /// <summary>
    /// A matching item counts only with a true word or at least one usable entry in Values; a blank
    /// value is not enough.
    /// </summary>
    private static bool StatesTrue(List<ExtractedItem> items, params string[] keys) =>
        items.Any(item =>
            keys.Any(key => KeyEquals(item.Key, key)) &&
            (IsTrueWord(item.Value?.Trim().ToLowerInvariant()) || LearnedValues.Usable(item.Values).Any()));

    private static bool IsTrueWord(string value) =>
        value is "true" or "1" or "yes" or "required" or "present";

    /// <summary>
    /// Substring checks on the lowercased value: "ASME Y14.5" and "ISO 128" count, while a bare
    /// "ANSI" does not, because it needs a following space.
    /// </summary>
    private static bool HasExplicitStandardToken(string value)
    {
        string lower = (value ?? "").ToLowerInvariant();
        return lower.Contains("y14.5") || lower.Contains("iso ") || lower.StartsWith("iso") ||
               lower.Contains("din") || lower.Contains("jis") || lower.Contains("ansi ");
    }

    /// <summary>
    /// Collapses every whitespace run to one space and trims, so "Deburr\t all  edges " becomes
    /// "Deburr all edges".
    /// </summary>
    private static string NormalizeWhitespace(string s) =>
        Regex.Replace(s ?? "", @"\s+", " ").Trim();

    /// <summary>
    /// The first substring that matches wins, so order matters: "Section A-A (front)" becomes
    /// section, and "top left" becomes left.
    /// </summary>
    private static string CanonicalizeViewToken(string raw)
    {
        string lower = (raw ?? "").ToLowerInvariant();

        if (lower.Contains("flat")) return "flat_pattern";
        if (lower.Contains("section")) return "section";
        if (lower.Contains("detail")) return "detail";
        if (lower.Contains("aux")) return "auxiliary";
        if (lower.Contains("iso")) return "isometric";
        if (lower.Contains("front")) return "front";
        if (lower.Contains("back") || lower.Contains("rear")) return "back";
        if (lower.Contains("right")) return "right";
        if (lower.Contains("left")) return "left";
        if (lower.Contains("top")) return "top";
        if (lower.Contains("bottom")) return "bottom";
        if (lower.Contains("project")) return "projected";
        if (lower.Contains("named")) return "named";

        return null;
    }

    /// <summary>
    /// For example, Arial at 3.5 mm in bold renders as "Arial @ 3.5 mm bold" followed by its tag; a
    /// style with no face, no height and no bold returns null.
    /// </summary>
    internal static string DescribeTextStyle(TextStyleRule rule)
    {
        if (rule == null) return null;

        string face = string.IsNullOrWhiteSpace(rule.TypeFace) ? "" : rule.TypeFace;
        string height = rule.HeightMm.HasValue
            ? rule.HeightMm.Value.ToString("0.##", CultureInfo.InvariantCulture) + " mm"
            : "";
        string bold = rule.Bold == true ? " bold" : "";

        string text = (face + (face.Length > 0 && height.Length > 0 ? " @ " : "") + height + bold).Trim();

        return text.Length == 0 ? null : text + " " + Tag(rule.Confidence, rule.Variability);
    }
}
