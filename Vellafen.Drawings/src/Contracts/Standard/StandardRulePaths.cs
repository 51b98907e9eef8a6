using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// The rule paths VELLAFEN reads back out of a drawing's own geometry — the plugin owns every path it
/// declares. Spelled once here so the read, the application, and the test that
/// pins the spelling all take it from one place.
///
/// This is the model's side of a contract whose schema lives across the plugin's bridge (`VALID_RULE_PATHS`)
/// and core (`ALLOWED_RULE_PATHS`); plugin-code.test.mjs #3.2 pins that all three stay the same set.
/// </summary>
public static class StandardRulePaths
{
    /// <summary>
    /// Names ending in "/" are prefixes: a rule path is the prefix plus a suffix, checked through
    /// Prefixes rather than Exact.
    /// </summary>
    public const string DocumentPreferences = "copy.document.preferences";
    public const string DocumentPreference = "copy.document.preference/";
    public const string DocumentTextFormats = "copy.document.textFormats";
    public const string SheetFormat = "copy.sheet.format/";
    public const string TitleBlockLinks = "copy.titleBlock.links";

    /// <summary>
    /// Every learn-channel path starts with "learn." and every copy-channel path with "copy.",
    /// which is how lookups pick a path's channel.
    /// </summary>
    public const string SheetPaper = "learn.sheet.paper";
    public const string SheetScale = "learn.sheet.scale";
    public const string SheetProjection = "learn.sheet.projection";
    public const string ViewSet = "learn.views.set";
    public const string ViewFront = "learn.views.front";
    public const string ViewScale = "learn.views.scale";
    public const string ViewDisplay = "learn.views.display";
    public const string ViewLayout = "learn.views.layout";
    public const string DetailTargets = "learn.views.detail_targets";
    public const string DimensionAuthoring = "learn.dimensions.authoring";
    public const string DimensionHabits = "learn.dimensions.habits";
    public const string DimensionPerView = "learn.dimensions.perView";
    public const string DimensionOffsets = "learn.dimensions.offsets";
    /// <summary>
    /// This path is also classed as typography by RuleKinds, which spells it again there, so a
    /// rename must change both.
    /// </summary>
    public const string DimensionTextHeightMm = "learn.dimensions.textHeightMm";
    public const string DimensionRecords = "learn.dimensions.records";
    public const string ReferenceDimensionScheme = "learn.dimensions.reference_scheme";
    public const string NotesCanon = "learn.notes.canon";
    public const string NotesAnchor = "learn.notes.anchor";
    public const string ComponentLabels = "learn.annotations.component_labels";
    public const string ProcessNotes = "learn.annotations.process_notes";
    public const string WeldSymbols = "learn.annotations.weld_symbols";
    public const string Tables = "learn.tables";
    public const string Bom = "learn.tables.bom";
    public const string SectionsConvention = "learn.sections.convention";
    public const string DetailScaleRatio = "learn.details.scaleRatio";

    /// <summary>The exact paths VELLAFEN generates from open drawings.</summary>
    public static readonly IReadOnlyList<string> Exact =
    [
        DocumentPreferences, DocumentTextFormats, TitleBlockLinks,
        SheetPaper, SheetScale, SheetProjection, ViewSet, ViewFront, ViewScale, ViewDisplay, ViewLayout, DetailTargets,
        DimensionAuthoring, DimensionHabits, DimensionPerView, DimensionOffsets, DimensionTextHeightMm, DimensionRecords, ReferenceDimensionScheme,
        NotesCanon, NotesAnchor, ComponentLabels, ProcessNotes, WeldSymbols, Tables, Bom, SectionsConvention, DetailScaleRatio
    ];

    /// <summary>
    /// Only these entries are matched by StartsWith; an exact path placed here would also accept
    /// any longer path that begins with it.
    /// </summary>
    public static readonly IReadOnlyList<string> Prefixes =
    [
        DocumentPreference,
        SheetFormat
    ];

    /// <summary>
    /// The rules a learned standard establishes across a document's whole population rather than
    /// a majority of it: the dimension text height and the projection convention.
    /// </summary>
    public static readonly IReadOnlyList<string> WholeStandard = [DimensionTextHeightMm, SheetProjection];

    /// <summary>True when the plugin declares this path — pinned against plugin-code.test.mjs #3.2.</summary>
    public static bool Declares(string path) =>
        path is not null && (Exact.Contains(path, StringComparer.Ordinal) || Prefixes.Any(prefix => path.StartsWith(prefix, StringComparison.Ordinal)));
}
