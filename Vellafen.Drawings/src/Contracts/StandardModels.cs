using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Contracts;

public sealed class CompanyDrawingStandard
{
    /// <summary>
    /// These identifiers mark the built-in standard, so a stored standard should not reuse them.
    /// </summary>
    public const string DefaultStandardId = "std-default";
    public const string DefaultOrgId = "default";

    /// <summary>The HOUSE's own rules — the standard used when no reference was read.</summary>
    public static CompanyDrawingStandard BuiltIn(string family) => new()
    {
        StandardId = DefaultStandardId,
        OrgId = DefaultOrgId,
        Common = new()
        {
            Standard = new()
            {
                Value = family.ToUpperInvariant(),
                Confidence = 1.0,
            },
        },
    };

    /// <summary>
    /// Counted separately from SourcePatterns and ReferenceFingerprints, and LearnedNothing
    /// requires all three to be empty or zero.
    /// </summary>
    [JsonPropertyName("createdFromReferenceCount")] public int CreatedFromReferenceCount { get; set; }

    [JsonPropertyName("isActive")] public bool IsActive { get; set; }

    [JsonPropertyName("common")]
    public CommonRules Common
    {
        get => _common;
        // A JSON null for "common" becomes an empty CommonRules, so callers such as PoliciesFor
        // can read Common without a null check.
        set => _common = value ?? new CommonRules();
    }
    private CommonRules _common = new();

    [JsonPropertyName("partTypeRules")] public Dictionary<string, PartTypeRule> PartTypeRules { get; set; } = new();
    [JsonPropertyName("qaRules")] public List<string> QaRules { get; set; } = [];
    [JsonPropertyName("markdownSummary")] public string? MarkdownSummary { get; set; }
    [JsonPropertyName("standardId")] public string StandardId { get; set; } = "";
    [JsonPropertyName("orgId")] public string OrgId { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("status")] public string Status { get; set; } = "Draft";

    /// <summary>
    /// The patterns extracted from the references this standard was learned from.
    /// </summary>
    [JsonPropertyName("sourcePatterns")] public List<ExtractedDrawingPattern> SourcePatterns { get; set; } = new();

    /// <summary>
    /// What each analysed reference read as, keyed by its fingerprint.
    /// </summary>
    [JsonPropertyName("referenceFingerprints")] public Dictionary<string, string> ReferenceFingerprints { get; set; } = new();

    [JsonPropertyName("failedReferences")] public List<FailedReference> FailedReferences { get; set; } = [];

    /// <summary>
    /// Shallow copy: the clone shares PartTypeRules, Common, QaRules and every other list with this
    /// instance, so mutating them through either object affects both; only SourcePatterns is
    /// replaced.
    /// </summary>
    public CompanyDrawingStandard WithSourcePatterns(List<ExtractedDrawingPattern> patterns)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        // MemberwiseClone also copies _common by reference, keeping the non-null guarantee on
        // Common.
        var clone = (CompanyDrawingStandard)MemberwiseClone();
        clone.SourcePatterns = patterns;
        return clone;
    }

    /// <summary>
    /// Whether this standard read ANY reference — WHICHEVER way. Both the source patterns and
    /// the reference fingerprints are consulted.
    /// </summary>
    public bool LearnedFromReferences() =>
        (SourcePatterns is { Count: > 0 }) || (ReferenceFingerprints is { Count: > 0 });

    /// <summary>
    /// Whether the job learned ANYTHING — no reference, no part-type rule and no common
    /// layout, hints, scale policy or observed scale.
    /// </summary>
    [JsonIgnore]
    public bool LearnedNothing =>
        !LearnedFromReferences()
        && CreatedFromReferenceCount == 0
        && PartTypeRules.Count == 0
        && Common is { LayoutPolicy: null, GenerationHints: null, ScalePolicy: null, ObservedScales: { Count: 0 } };

    /// <summary>
    /// THIS part type's EFFECTIVE policies: the stored rule for the part type's scope, with
    /// the common rules as the base wherever the rule says nothing.
    /// </summary>
    public PartTypePolicies PoliciesFor(string partType)
    {
        // A null scope key, or a key with no stored rule, leaves rule null so every policy falls
        // back to Common.
        string? key = Vellafen.Drawings.Contracts.Standard.RuleScopes.ForPartType(partType);
        PartTypeRule? rule = key is not null && PartTypeRules.TryGetValue(key, out var found) ? found : null;
        // Each policy falls back independently: a rule with Layout set but Dimensions null still
        // takes Common.DimensionPolicy.
        return new PartTypePolicies(
            rule,
            Hints: rule?.GenerationHints ?? Common.GenerationHints,
            Layout: rule?.Layout ?? Common.LayoutPolicy,
            Dimensions: rule?.Dimensions ?? Common.DimensionPolicy
        );
    }
}

/// <summary>
/// One part type's effective policies: <c>Rule</c> the stored rule (null when this type
/// has none — there is no rule to expose, which is not the same outcome as a rule that
/// says nothing), the rest resolved with company-sourced defaults as the base.
/// </summary>
public sealed record PartTypePolicies(
    PartTypeRule? Rule,
    GenerationHints? Hints,
    LayoutPolicy? Layout,
    DimensionPolicy? Dimensions
);

/// <summary>
/// Standard-wide rules; the part-type values in PartTypeRule override only the matching generation
/// hints, layout and dimension policy.
/// </summary>
public sealed class CommonRules
{
    [JsonPropertyName("standard")] public StandardRule? Standard { get; set; }
    [JsonPropertyName("units")] public StandardRule? Units { get; set; }
    [JsonPropertyName("projection")] public StandardRule? Projection { get; set; }

    [JsonPropertyName("notes")]
    public List<NoteRule> Notes
    {
        get => _notes;
        // A JSON null for "notes" becomes an empty list, so enumeration never meets null.
        set => _notes = value ?? [];
    }
    private List<NoteRule> _notes = [];

    [JsonPropertyName("excludedNotes")] public List<NoteRule> ExcludedNotes { get; set; } = [];
    [JsonPropertyName("titleBlockFields")] public StandardRuleList? TitleBlockFields { get; set; }
    [JsonPropertyName("titleBlockDateFields")] public List<string> TitleBlockDateFields { get; set; } = [];
    [JsonPropertyName("titleBlockAmbiguousFields")] public List<string> TitleBlockAmbiguousFields { get; set; } = [];

    /// <summary>
    /// Still bound so older documents deserialize; nothing shown here reads it.
    /// </summary>
    [Obsolete("Use ObservedScales + ScalePolicy. Retained for legacy-document read compatibility only.")]
    [JsonPropertyName("scaleBySize")] public StandardRule? ScaleBySize { get; set; }

    [JsonPropertyName("observedScales")]
    public List<ObservedScale> ObservedScales { get; set; } = [];

    [JsonPropertyName("scalePolicy")] public StandardRule? ScalePolicy { get; set; }

    [JsonPropertyName("layoutPolicy")] public LayoutPolicy? LayoutPolicy { get; set; }
    [JsonPropertyName("typography")] public TypographyPolicy? Typography { get; set; }

    /// <summary>
    /// Standard-level DIMENSION conventions (per-part-type overrides live on
    /// PartTypeRule.Dimensions).
    /// </summary>
    [JsonPropertyName("dimensionPolicy")] public DimensionPolicy? DimensionPolicy { get; set; }

    [JsonPropertyName("metadata")] public MetadataProfile? Metadata { get; set; }

    [JsonPropertyName("generationHints")] public GenerationHints? GenerationHints { get; set; }
}

public sealed class PartTypeRule
{
    [JsonPropertyName("requiredViews")] public List<string> RequiredViews { get; set; } = [];

    [JsonPropertyName("sectionWhen")] public string? SectionWhen { get; set; }

    [JsonPropertyName("viewPolicy")] public List<ViewRoleRule> ViewPolicy { get; set; } = [];

    /// <summary>
    /// THIS part type's dimension policy, where it differs from the standard's.
    /// </summary>
    [JsonPropertyName("dimensioningPolicy")] public string? DimensioningPolicy { get; set; }

    [JsonPropertyName("flatPattern")] public BoolRule? FlatPattern { get; set; }
    [JsonPropertyName("bendNotes")] public BendNoteRule? BendNotes { get; set; }

    /// <summary>
    /// THIS part type's LAYOUT, where it differs from the standard's.
    /// </summary>
    [JsonPropertyName("layout")] public LayoutPolicy? Layout { get; set; }

    /// <summary>
    /// THIS part type's DIMENSION policy, where it differs from the standard's.
    /// </summary>
    [JsonPropertyName("dimensions")] public DimensionPolicy? Dimensions { get; set; }

    /// <summary>
    /// THIS part type's generation hints, where they differ from the standard's.
    /// </summary>
    [JsonPropertyName("generationHints")] public GenerationHints? GenerationHints { get; set; }

    /// <summary>
    /// Kept as read from JSON; no range is enforced here.
    /// </summary>
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

public sealed class NoteRule
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";

    /// <summary>
    /// Defaults to "all" when the JSON omits the property; an explicit empty array gives an empty
    /// list instead.
    /// </summary>
    [JsonPropertyName("appliesTo")] public List<string> AppliesTo { get; set; } = ["all"];
    [JsonPropertyName("observedVariants")] public List<string> ObservedVariants { get; set; } = [];

    /// <summary>
    /// The references whose drawing sheets carry this note, each as a fingerprint.
    /// </summary>
    [JsonPropertyName("sourceFingerprints")] public List<string> SourceFingerprints { get; set; } = [];

    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
    [JsonPropertyName("scope")] public string Scope { get; set; } = "company_template";

    [JsonPropertyName("confidence")] public double Confidence { get; set; }
    [JsonPropertyName("needsHumanReview")] public bool NeedsHumanReview { get; set; }
}
