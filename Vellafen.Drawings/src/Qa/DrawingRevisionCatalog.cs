/*
 * Maps finding codes from several measurement families onto revision rules, each rule pairing a
 * category with an action through one of the DrawingRevisionRule factories. BuildRules fills a
 * case-insensitive dictionary once, during type initialization, and CategoryOfAction is then
 * derived from that dictionary, so the two fields must be initialized in that order. RuleFor
 * answers any code. It tries an exact catalogue hit first, then fallbacks by family for reviewer,
 * expectation, program, critic-split and process codes, and finally returns a Told("sheet") rule.
 * ReviewerCode builds the review.* codes that RuleFor later turns back into a rule, and Actions
 * and CategoryOf expose the action vocabulary taken from the same table.
 */
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// The whole vocabulary of revisions: every finding code a measurement can carry, and the revision
/// (category and action) each one answers to.
///
/// Keys are namespaced by the family that produced them: layout findings, QA-suite stages, rubric
/// rows, gates, fidelity checks, critic kinds, part expectations and program checks.
/// </summary>
public static class DrawingRevisionCatalog
{
    /// <summary>
    /// The local helpers in BuildRules glue each prefix to a short code, so a catalogue key is the
    /// prefix plus the finding, such as "layout." + "view_off_sheet" giving
    /// "layout.view_off_sheet". Lookups ignore case because the rules dictionary uses
    /// OrdinalIgnoreCase.
    /// </summary>
    public const string LayoutPrefix = "layout.";
    public const string QaPrefix = "qa.";
    public const string RubricPrefix = "rubric.";
    public const string GatePrefix = "gate.";
    public const string FidelityPrefix = "fidelity.";
    public const string CriticPrefix = "critic.";
    public const string ExpectationPrefix = "expectation.";
    public const string ProgramPrefix = "program.";

    /// <summary>
    /// No catalogue entry uses this prefix. RuleFor resolves review.* codes only through its
    /// fallbacks, which read the text after the prefix as an action name or a category name.
    /// </summary>
    public const string ReviewerPrefix = "review.";

    /// <summary>An engine QA-suite stage that failed: <c>expectation.qa_HasSectionView</c>.</summary>
    private const string ExpectationQaPrefix = "expectation.qa_";

    /// <summary>A 3D-model expectation that failed.</summary>
    private const string ExpectationModelPrefix = "expectation.model_";

    /// <summary>
    /// Stages of the target-selection critic: not defects a revision answers on its own.
    /// </summary>
    private const string CriticSplitPrefix = "critic.split.";

    /// <summary>
    /// A reviewer finding is keyed by the revision it names when that is a known action, and by its
    /// category otherwise.
    /// </summary>
    public static string ReviewerCode(string category) => ReviewerPrefix + category;

    /// <summary>
    /// Prefers the action so that RuleFor can resolve the code back to that action. If
    /// DrawingReadability.Actions holds "addSection", a revision with that action gives
    /// "review.addSection". Otherwise the code is built from the category, such as "review.views",
    /// which RuleFor can answer only with a Told rule.
    /// </summary>
    public static string ReviewerCode(VisualRevision revision) =>
        ReviewerPrefix + (DrawingReadability.Actions.Contains(revision.Action)
            ? revision.Action
            : revision.Category);

    /// <summary>
    /// Inverts the catalogue into a map from action to category. TryAdd ignores later entries, so
    /// an action catalogued under two categories keeps only the one enumerated first. For example,
    /// "textOffGeometry" appears under both "dimensions" (OverGeometry) and "notes"
    /// (gate.overlap.bend_note_geometry).
    /// </summary>
    private static IReadOnlyDictionary<string, string> CategoriesOfActions()
    {
        // Uses Ordinal comparison, unlike the case-insensitive catalogue, so CategoryOf needs the
        // action in its exact casing.
        var categoryOfAction = new Dictionary<string, string>(StringComparer.Ordinal);
        // A rule without an action or without a category adds nothing here, so CategoryOf never
        // resolves through it.
        foreach (var rule in Rules.Values)
            if (rule?.Action is not null && rule.Category is not null)
                categoryOfAction.TryAdd(rule.Action, rule.Category);
        // Many keys share one action, but each action appears once in the result.
        return categoryOfAction;
    }

    /// <summary>
    /// The category a named revision belongs to, or <c>null</c> if no rule names it.
    /// </summary>
    public static string? CategoryOf(string action) => CategoryOfAction.TryGetValue(action, out var category)
        ? category : null;

    /// <summary>
    /// Static field initializers run in text order. Rules must be assigned before CategoryOfAction,
    /// whose initializer enumerates it. If the two declarations were swapped, CategoriesOfActions
    /// would read a null dictionary and type initialization would fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DrawingRevisionRule> Rules = BuildRules();

    /// <summary>The first category each action is catalogued under.</summary>
    private static readonly IReadOnlyDictionary<string, string> CategoryOfAction = CategoriesOfActions();

    // ---- the catalogue ---------------------------------------------------------------------

    /// <summary>Prefixes that name a <i>process</i>, not a defect a revision could answer.</summary>
    private static readonly string[] UncheckedPrefixes = ["process.", "generation.", "ops.", "RC-"];

    /// <summary>
    /// Enumerates the catalogue again on every access. An action shared by many keys is listed
    /// once, and OfType drops rules that have no action.
    /// </summary>
    public static IEnumerable<string> Actions =>
        Rules.Values.Select(rule => rule.Action).OfType<string>().Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Resolves <paramref name="code"/> to the revision it names; an uncatalogued code falls back by its
    /// family, and otherwise to the sheet.
    /// </summary>
    public static DrawingRevisionRule? RuleFor(string code)
    {
        // Normalizes a null or padded code here. A null code therefore becomes "", misses every
        // check below and ends at the Told("sheet") fallback instead of throwing.
        var key = code?.Trim() ?? "";
        // An exact hit wins over every fallback below. Catalogued keys such as
        // "program.dimensions.uncovered" or "RC-SAVE-UNVERIFIED" therefore get their own rule
        // rather than the default for their family.
        if (Rules.TryGetValue(key, out var rule)) return rule;

        // a reviewer finding that names a known revision resolves to that revision under its category
        if (key.StartsWith(ReviewerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Holds the suffix after "review.", which is tested as an action name. The pattern
            // variable below then holds that action's catalogued category. StartsWith ignores
            // case, but the suffix keeps its original casing, and CategoryOf compares it
            // ordinally.
            var category = key[ReviewerPrefix.Length..];
            // Both checks must pass: DrawingReadability must know the action, and this catalogue
            // must file it under a category. For example, "review.addSection" gives
            // CategoryOf("addSection") = "views" and the rule Measured("views", "addSection"). If
            // either check fails, the code falls on to the later checks.
            if (DrawingReadability.Actions.Contains(category))
                if (CategoryOf(category) is { } action)
                    return DrawingRevisionRule.Measured(action, category);
        }

        // An expectation named by the QA stage that failed is the same defect the stage reports.
        if (key.StartsWith(ExpectationQaPrefix, StringComparison.OrdinalIgnoreCase) &&
            Rules.TryGetValue(QaPrefix + key[ExpectationQaPrefix.Length..], out rule)) return rule;
        // Every expectation.model_* code resolves to a new Measured("dimensions",
        // "addMissingDimensions"), whatever follows the prefix. An expectation.qa_* code whose
        // stage has no qa.* entry matches none of the later prefixes and ends at the sheet
        // fallback.
        if (key.StartsWith(ExpectationModelPrefix, StringComparison.OrdinalIgnoreCase))
            return DrawingRevisionRule.Measured("dimensions", "addMissingDimensions");

        // a reviewer finding that names only a known category is told to that category
        if (key.StartsWith(ReviewerPrefix, StringComparison.OrdinalIgnoreCase) &&
            DrawingRevisionCategories.Order.Contains(key[ReviewerPrefix.Length..], StringComparer.Ordinal))
            return DrawingRevisionRule.Told(key[ReviewerPrefix.Length..]);
        // Uncatalogued program checks and critic.split.* stages are Ignored. The split stages are
        // tested here, so they never reach the sheet fallback, although other uncatalogued
        // critic.* codes do.
        if (key.StartsWith(ProgramPrefix, StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith(CriticSplitPrefix, StringComparison.OrdinalIgnoreCase))
            return DrawingRevisionRule.Ignored;
        // Any code starting with "process.", "generation.", "ops." or "RC-", in any case, gets the
        // Unchecked rule.
        if (UncheckedPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            return DrawingRevisionRule.Unchecked;

        // Every other code ends here, including an empty code and uncatalogued layout.*, qa.*,
        // rubric.*, gate.*, fidelity.*, critic.* and plain expectation.* codes. All of them are
        // told to the sheet category.
        return DrawingRevisionRule.Told("sheet");
    }

    /// <summary>
    /// Tests exact membership only. It does not trim and skips all of RuleFor's fallbacks, so
    /// Knows("review.addSection") is false even when RuleFor resolves that code. Case is ignored. A
    /// null code throws, because Dictionary.ContainsKey rejects null keys.
    /// </summary>
    public static bool Knows(string code) => Rules.ContainsKey(code);

    private static IReadOnlyDictionary<string, DrawingRevisionRule> BuildRules()
    {
        // Add throws on a key already present, ignoring case. Because this runs inside the static
        // initializer, a repeated key makes the whole type fail to initialize instead of silently
        // overwriting the earlier entry.
        var rules = new Dictionary<string, DrawingRevisionRule>(StringComparer.OrdinalIgnoreCase);

        // Each helper prefixes the short code with its family, producing keys such as
        // "qa.HasSectionView", "rubric.dims.present" or "gate.overlap.text_text".
        void Layout(string code, DrawingRevisionRule rule) => rules.Add(LayoutPrefix + code, rule);
        void Qa(string id, DrawingRevisionRule rule) => rules.Add(QaPrefix + id, rule);
        void Rubric(string id, DrawingRevisionRule rule) => rules.Add(RubricPrefix + id, rule);
        void Gate(string code, DrawingRevisionRule rule) => rules.Add(GatePrefix + code, rule);
        void Fidelity(string code, DrawingRevisionRule rule) => rules.Add(FidelityPrefix + code, rule);
        void Critic(string kind, DrawingRevisionRule rule) => rules.Add(CriticPrefix + kind, rule);
        void Expectation(string kind, DrawingRevisionRule rule) => rules.Add(ExpectationPrefix + kind, rule);
        void Program(string code, DrawingRevisionRule rule) => rules.Add(ProgramPrefix + code, rule);

        // revisions that several findings answer to
        var View = DrawingRevisionRule.Suspected("views", "viewInsideSheet");
        var Overlap = DrawingRevisionRule.Suspected("views", "viewsApart");
        var Section = DrawingRevisionRule.Measured("views", "addSection");
        var FlatPattern = DrawingRevisionRule.Measured("views", "addFlatPattern");
        var StandardViews = DrawingRevisionRule.Measured("views", "matchStandardViews");
        var RecreateSection = DrawingRevisionRule.Measured("views", "recreateSection");
        var Alignment = DrawingRevisionRule.Suspected("views", "alignProjectedViews");
        var ProjectionSide = DrawingRevisionRule.Measured("views", "projectedViewSide");
        var Rebalance = DrawingRevisionRule.Cosmetic("views", "rebalanceSheet");
        var Spacing = DrawingRevisionRule.Suspected("dimensions", "separateText");
        var OverGeometry = DrawingRevisionRule.Suspected("dimensions", "textOffGeometry");
        var OffSheet = DrawingRevisionRule.Suspected("sheet", "textInsideBorder");
        var Duplicate = DrawingRevisionRule.Measured("dimensions", "removeDuplicateDimension");
        var Long = DrawingRevisionRule.Cosmetic("dimensions", "shortenLeader");
        var Envelope = DrawingRevisionRule.Measured("dimensions", "addOverallDimensions");
        var Missed = DrawingRevisionRule.Measured("dimensions", "addMissingDimensions");
        var HoleCallout = DrawingRevisionRule.Measured("dimensions", "callOutHoles");
        var Reattach = DrawingRevisionRule.Measured("dimensions", "reattachDimension");
        var SmallText = DrawingRevisionRule.Suspected("dimensions", "raiseTextHeight");
        var DimensionStyle = DrawingRevisionRule.Cosmetic("dimensions", "dimensionStyleStandard");
        var CrossedLeaders = DrawingRevisionRule.Suspected("dimensions", "uncrossLeaders");
        var GeneralTolerances = DrawingRevisionRule.Measured("tolerances", "fillGeneralTolerances");
        var SymbolSpacing = DrawingRevisionRule.Suspected("tolerances", "separateSymbols");
        var OverFormat = DrawingRevisionRule.Suspected("sheet", "textOffFormat");
        var StandardNotes = DrawingRevisionRule.Measured("notes", "addStandardNotes");
        var StrayWeight = DrawingRevisionRule.Measured("notes", "removeStrayWeight");
        var NoteStyle = DrawingRevisionRule.Cosmetic("notes", "noteStyleStandard");
        var TitleBlock = DrawingRevisionRule.Suspected("title_block", "fillTitleBlock");
        var Placeholder = DrawingRevisionRule.Measured("title_block", "replacePlaceholder");
        var Material = DrawingRevisionRule.Suspected("title_block", "stateMaterial");
        var Weight = DrawingRevisionRule.Suspected("title_block", "showWeight");
        var WeightUnit = DrawingRevisionRule.Suspected("title_block", "weightUnit");
        var Scale = DrawingRevisionRule.Measured("title_block", "scaleMatchesViews");
        var UnsignedDate = DrawingRevisionRule.Measured("title_block", "clearUnsignedDate");
        var TitleBlockStyle = DrawingRevisionRule.Cosmetic("title_block", "titleBlockStandard");
        var BomOffTitleBlock = DrawingRevisionRule.Suspected("tables", "bomOffTitleBlock");
        var Bom = DrawingRevisionRule.Measured("tables", "addBom");
        var Balloons = DrawingRevisionRule.Measured("tables", "balloonAllItems");
        var BalloonsClear = DrawingRevisionRule.Suspected("tables", "balloonsClearOfTables");
        var TablePlacement = DrawingRevisionRule.Cosmetic("tables", "tablePlacementStandard");
        var Projection = DrawingRevisionRule.Measured("sheet", "useStandardProjection");
        var StandardScale = DrawingRevisionRule.Measured("sheet", "useStandardScale");
        var Units = DrawingRevisionRule.Measured("sheet", "unitsMatch");

        // ---- layout findings, by kind -----------------------------------------------------------
        Layout("view_off_sheet", View);
        Layout("view_outside_safe_area", View);
        Layout("view_too_close_to_border", DrawingRevisionRule.Cosmetic("views", "viewMargin"));
        Layout("projected_view_wrong_side", ProjectionSide);
        Layout("view_overlaps_view", Overlap);
        Layout("view_overlaps_title_block", DrawingRevisionRule.Suspected("views", "viewOffTitleBlock"));
        Layout("view_overlaps_table", DrawingRevisionRule.Suspected("views", "viewOffTable"));
        Layout("planned_view_missing", DrawingRevisionRule.Measured("views", "addMissingView"));
        Layout("formed_view_shows_the_blank", DrawingRevisionRule.Measured("views", "showFormedPart"));
        // Ignored entries are catalogued so that RuleFor returns Ignored for them instead of
        // falling through to Told("sheet").
        Layout("planned_sheet_unidentified", DrawingRevisionRule.Ignored);
        Layout("section_artifacts_detached", RecreateSection);
        Layout("text_crosses_border", OffSheet);
        Layout("note_overlaps_view", DrawingRevisionRule.Suspected("notes", "noteOffView"));
        Layout("text_over_format", OverFormat);
        Layout("note_overlaps_note", DrawingRevisionRule.Suspected("notes", "notesApart"));
        Layout("title_block_field_unresolved", TitleBlock);
        Layout("template_placeholder_unfilled", Placeholder);
        Layout("material_cell_unresolved", Material);
        Layout("weight_cell_unresolved", Weight);
        Layout("weight_unit_mismatch", WeightUnit);
        Layout("weight_without_evidence", StrayWeight);
        Layout("sheet_scale_mismatch", Scale);
        Layout("title_block_filename_overflow", DrawingRevisionRule.Suspected("title_block", "fitTitleText"));
        Layout("dimension_text_unresolved_token", DrawingRevisionRule.Measured("dimensions", "fillCalloutValue"));
        Layout("dimension_overlaps_dimension", Spacing);
        Layout("dimension_text_overlaps_text", Spacing);
        Layout("dimension_text_over_geometry", OverGeometry);
        Layout("dimension_line_crosses_text", DrawingRevisionRule.Suspected("dimensions", "lineClearOfText"));
        Layout("section_line_crosses_text", DrawingRevisionRule.Suspected("dimensions", "textOffSectionLine"));
        Layout("dimension_text_inside_arrows", DrawingRevisionRule.Suspected("dimensions", "textOutsideArrows"));
        Layout("dimension_overlaps_note", DrawingRevisionRule.Suspected("dimensions", "dimensionOffNote"));
        Layout("dimension_overlaps_other_view", DrawingRevisionRule.Suspected("dimensions", "dimensionWithItsView"));
        Layout("dimension_duplicate_value", Duplicate);
        Layout("dimension_leader_too_long", Long);
        Layout("dimension_far_from_view", DrawingRevisionRule.Cosmetic("dimensions", "dimensionNearView"));
        Layout("dimension_cluster_too_dense", DrawingRevisionRule.Cosmetic("dimensions", "spreadDimensions"));
        Layout("table_off_sheet", DrawingRevisionRule.Suspected("tables", "tableOnSheet"));
        // Uses the same action as table_off_sheet, but built as Measured rather than Suspected.
        Layout("table_outside_safe_area", DrawingRevisionRule.Measured("tables", "tableOnSheet"));
        Layout("bom_overlaps_title_block", BomOffTitleBlock);
        Layout("balloon_overlaps_table", BalloonsClear);
        Layout("balloon_overlaps_balloon", DrawingRevisionRule.Suspected("tables", "balloonsApart"));
        Layout("balloon_on_reference_view", DrawingRevisionRule.Measured("tables", "balloonsOnItemView"));
        Layout("balloon_coverage_incomplete", Balloons);
        Layout("symbol_overlaps_symbol", SymbolSpacing);
        Layout("symbol_overlaps_dimension", SymbolSpacing);
        Layout("symbol_overlaps_note", SymbolSpacing);
        Layout("symbol_off_sheet", DrawingRevisionRule.Suspected("tolerances", "symbolOnSheet"));
        Layout("symbol_unmeasured", DrawingRevisionRule.Ignored);
        // Added with its full key; this is equivalent to Layout("score", ...).
        rules.Add("layout.score", DrawingRevisionRule.Ignored);

        // ---- QA-suite stages ----------------------------------------------------------------------
        Qa("NoLayoutErrors", DrawingRevisionRule.Ignored);
        // Both section stages share Section, so a failure of either one resolves to the same rule.
        // The code "expectation.qa_HasSectionView" also lands here through the qa_ fallback in
        // RuleFor.
        Qa("HasSectionView", Section);
        Qa("MachinedInternalMustHaveSection", Section);
        Qa("HasFlatPattern", FlatPattern);
        Qa("SheetMetalMustHaveFlatPattern", FlatPattern);
        Qa("ViewCountInRange", StandardViews);
        Qa("ViewPresence", DrawingRevisionRule.Measured("views", "addMissingView"));
        Qa("StandardRequiredViews", StandardViews);
        Qa("StandardViewPlacement", DrawingRevisionRule.Cosmetic("views", "viewPlacementStandard"));
        Qa("HasTitleBlock", TitleBlock);
        Qa("StandardTitleBlockFields", TitleBlock);
        Qa("MustHaveMaterial", Material);
        Qa("StandardMaterialRequired", Material);
        Qa("NoUnsignedApprovals", UnsignedDate);
        Qa("NoTemplatePlaceholders", Placeholder);
        Qa("StandardMassConvention", WeightUnit);
        Qa("StandardDateFormat", TitleBlockStyle);
        Qa("StandardTitleBlockZone", TitleBlockStyle);
        Qa("HasGeneralTolerances", GeneralTolerances);
        Qa("MustHaveStandardNotes", StandardNotes);
        Qa("StandardNotesConformance", StandardNotes);
        Qa("HasFeatureCallouts", DrawingRevisionRule.Measured("notes", "addFeatureCallouts"));
        Qa("StandardBendNotes", DrawingRevisionRule.Measured("notes", "addBendNotes"));
        Qa("StandardNoteTextHeight", NoteStyle);
        Qa("StandardNoteTypeFace", NoteStyle);
        Qa("StandardNotesBlockZone", NoteStyle);
        Qa("HasOverallDimensions", Envelope);
        Qa("NotUnderDimensioned", Missed);
        // Uses the same action as Missed but is built as Cosmetic, so a density finding and an
        // under-dimensioned finding carry different kinds.
        Qa("StandardDimensionDensity", DrawingRevisionRule.Cosmetic("dimensions", "addMissingDimensions"));
        Qa("StandardDimensionTextHeight", DimensionStyle);
        Qa("StandardDimensionTypeFace", DimensionStyle);
        Qa("StandardArrowStyle", DimensionStyle);
        Qa("StandardAnnotationVocabulary", DimensionStyle);
        Qa("StandardHoleCallouts", HoleCallout);
        Qa("HasBom", Bom);
        Qa("HasBalloons", Balloons);
        Qa("StandardBomTableColumns", DrawingRevisionRule.Measured("tables", "bomColumns"));
        Qa("StandardRevisionTableColumns", DrawingRevisionRule.Measured("tables", "revisionTableColumns"));
        Qa("StandardBomTableZone", TablePlacement);
        Qa("StandardRevisionTableZone", TablePlacement);
        Qa("StandardProjectionConformance", Projection);
        Qa("StandardSheetTemplate", DrawingRevisionRule.Measured("sheet", "useSheetFormat"));
        Qa("StandardSheetOrientation", DrawingRevisionRule.Measured("sheet", "orientSheet"));
        Qa("StandardUnitPrecision", DrawingRevisionRule.Measured("sheet", "matchPrecision"));
        Qa("StandardDualUnits", Units);
        Qa("StandardDraftingStandard", DrawingRevisionRule.Measured("sheet", "useDraftingStandard"));

        // ---- the reviser's rubric -----------------------------------------------------------------
        Rubric("sheet.readable", DrawingRevisionRule.Ignored);
        Rubric("sheet.standard_scale", StandardScale);
        Rubric("units.declared", DrawingRevisionRule.Measured("sheet", "declareUnits"));
        Rubric("units.match", Units);
        Rubric("conformance.units", Units);
        Rubric("conformance.scale", StandardScale);
        Rubric("conformance.sheet_size", DrawingRevisionRule.Measured("sheet", "useStandardSheetSize"));
        Rubric("conformance.projection", Projection);
        Rubric("conformance.views", StandardViews);
        Rubric("dims.on_sheet", OffSheet);
        Rubric("dims.present", Missed);
        Rubric("dims.envelope", Envelope);
        Rubric("dims.every_view", DrawingRevisionRule.Cosmetic("dimensions", "dimensionEveryView"));
        Rubric("dims.positions", DrawingRevisionRule.Ignored);
        Rubric("dims.no_text_overlap", Spacing);
        Rubric("dims.no_double_dimensioning", Duplicate);
        Rubric("dims.text_height", SmallText);
        Rubric("dims.leader_length", Long);
        Rubric("dims.clear_of_geometry", OverGeometry);
        Rubric("dims.text_upright", DrawingRevisionRule.Suspected("dimensions", "uprightText"));
        Rubric("annot.no_crossing_leaders", CrossedLeaders);
        Rubric("annot.center_geometry", DrawingRevisionRule.Suspected("notes", "addCenterMarks"));
        // Rubric ids carry their own "layout." segment, which gives keys such as
        // "rubric.layout.view_overlap". These do not collide with the layout.* finding keys.
        Rubric("layout.view_overlap", Overlap);
        Rubric("layout.views_on_sheet", View);
        Rubric("layout.utilization", Rebalance);
        Rubric("layout.ink_coverage", DrawingRevisionRule.Suspected("views", "enlargeViews"));
        Rubric("layout.projection_alignment", Alignment);
        Rubric("layout.projection_angle", ProjectionSide);
        Rubric("views.section_when_internal", Section);
        Rubric("views.pictorial", DrawingRevisionRule.Cosmetic("views", "addPictorial"));
        Rubric("views.feature_legibility", DrawingRevisionRule.Suspected("views", "enlargeSmallFeatures"));
        Rubric("titleblock.no_placeholder", Placeholder);
        Rubric("titleblock.no_false_signoff", UnsignedDate);
        Rubric("titleblock.material", Material);
        Rubric("titleblock.identity", DrawingRevisionRule.Suspected("title_block", "showDrawingIdentity"));
        Rubric("titleblock.scale_truthful", Scale);
        Rubric("titleblock.general_tolerances", GeneralTolerances);
        Rubric("tables.revision", DrawingRevisionRule.Cosmetic("tables", "recordRevision"));

        // ---- gates --------------------------------------------------------------------------------
        Gate("read.unread", DrawingRevisionRule.Ignored);
        Gate("read.diagnostic", DrawingRevisionRule.Ignored);
        // Written with its full key and catalogued as Unchecked, while the other read gates beside
        // it are Ignored.
        rules.Add("gate.read_failed", DrawingRevisionRule.Unchecked);
        // program.dimensions.no_true_shape_view uses the same category and action, built as a
        // separate instance.
        Gate("completeness.uncovered_feature", DrawingRevisionRule.Measured("views", "addTrueShapeView"));
        Gate("completeness.intent_unmeasured", DrawingRevisionRule.Ignored);
        Gate("completeness.intent_missing", Missed);
        Gate("completeness.duplicate", Duplicate);
        Gate("attachment.dangling", Reattach);
        Gate("attachment.none", Reattach);
        Gate("attachment.off_part", Reattach);
        Gate("attachment.unread", DrawingRevisionRule.Ignored);
        Gate("overlap.text_unread", DrawingRevisionRule.Ignored);
        Gate("overlap.geometry_unread", DrawingRevisionRule.Ignored);
        Gate("overlap.text_text", Spacing);
        Gate("overlap.text_buried", DrawingRevisionRule.Measured("dimensions", "separateText"));
        Gate("overlap.text_geometry", OverGeometry);
        Gate("overlap.note_geometry", DrawingRevisionRule.Measured("notes", "noteOffView"));
        Gate("overlap.line_text", DrawingRevisionRule.Suspected("dimensions", "lineClearOfText"));
        // Files "textOffGeometry" under "notes", while OverGeometry files the same action under
        // "dimensions". CategoryOf reports only one of the two.
        Gate("overlap.bend_note_geometry", DrawingRevisionRule.Measured("notes", "textOffGeometry"));
        Gate("overlap.leader_text", DrawingRevisionRule.Measured("notes", "leaderClearOfText"));
        Gate("overlap.section_letter", DrawingRevisionRule.Measured("dimensions", "textOffSectionLine"));
        Gate("overlap.section_line", DrawingRevisionRule.Measured("dimensions", "textOffSectionLine"));
        Gate("overlap.view_view", Overlap);
        Gate("legibility.height_unread", DrawingRevisionRule.Ignored);
        Gate("legibility.text_small", SmallText);
        Gate("legibility.height_differs", DimensionStyle);
        Gate("legibility.dimension_floats", DrawingRevisionRule.Measured("dimensions", "dimensionNearView"));
        Gate("sheet.size_unread", DrawingRevisionRule.Ignored);
        Gate("sheet.view_unread", DrawingRevisionRule.Ignored);
        Gate("sheet.view_outside", View);
        Gate("sheet.text_outside", OffSheet);
        Gate("overlap.text_format", OverFormat);
        Gate("sheet.view_off_paper", DrawingRevisionRule.Measured("views", "viewInsideSheet"));
        Gate("sheet.duplicate_label", DrawingRevisionRule.Measured("views", "uniqueViewLabels"));
        Gate("sheet.section_missing", DrawingRevisionRule.Measured("views", "addSectionForCutLine"));
        // Told with only a category, the same shape RuleFor uses for its reviewer-category and
        // sheet fallbacks.
        Gate("sheet.view_shows_nothing", DrawingRevisionRule.Told("views"));
        Gate("sheet.view_content_unread", DrawingRevisionRule.Ignored);

        // ---- model fidelity -----------------------------------------------------------------------
        Fidelity("hole_group_uncalled", HoleCallout);
        Fidelity("envelope_dimension_missing", Envelope);
        Fidelity("section_missing_for_internal_features", Section);
        Fidelity("dimension_value_not_in_model", DrawingRevisionRule.Measured("dimensions", "fixDimensionValue"));
        Fidelity("planned_view_missing", DrawingRevisionRule.Measured("views", "addMissingView"));
        Fidelity("title_block_scale_disagrees", Scale);
        // Reporting that a layout error is present does not answer to a revision here. The
        // individual layout.* findings carry the rules instead.
        Fidelity("layout_error_present", DrawingRevisionRule.Ignored);
        Fidelity("no_dimensions_at_all", Missed);
        Fidelity("assembly_bom_missing", Bom);
        Fidelity("assembly_balloons_missing", Balloons);
        Fidelity("geometry_index_unavailable", DrawingRevisionRule.Ignored);

        // ---- critic kinds -------------------------------------------------------------------------
        Critic("front.descriptive", DrawingRevisionRule.Measured("views", "chooseFrontView"));
        // Every critic kind gets its own Measured rule rather than one of the shared instances.
        Critic("view.redundant", DrawingRevisionRule.Measured("views", "removeRedundantView"));
        Critic("view.cluttered", DrawingRevisionRule.Measured("views", "declutterView"));
        Critic("section.placement", DrawingRevisionRule.Measured("views", "placeSectionView"));
        Critic("dimension.side", DrawingRevisionRule.Measured("dimensions", "placeDimensionOutside"));
        Critic("dimension.legible", DrawingRevisionRule.Measured("dimensions", "separateText"));
        Critic("notes.readable", DrawingRevisionRule.Measured("notes", "notesReadable"));
        // Uses the same action as Rebalance, which rubric.layout.utilization uses, but is built as
        // Measured instead of Cosmetic.
        Critic("sheet.balanced", DrawingRevisionRule.Measured("views", "rebalanceSheet"));

        // the critic had nothing to grade: a fact about the run, not about the drawing
        rules.Add("critic.skipped", DrawingRevisionRule.Ignored);

        // ---- part expectations --------------------------------------------------------------------
        Expectation("scale_cell_matches_sheet", Scale);
        // Expectation keys reuse the shared rules of the matching layout findings. For example,
        // expectation.views_on_sheet and layout.view_off_sheet both resolve to View.
        Expectation("no_note_over_title_block", OverFormat);
        Expectation("material_binding_resolved", Material);
        Expectation("weight_binding_resolved", Weight);
        Expectation("views_on_sheet", View);
        Expectation("views_inside_border", View);
        Expectation("sections_track_their_parent", RecreateSection);
        Expectation("no_weight_without_evidence", StrayWeight);
        Expectation("bom_clear_of_title_block", BomOffTitleBlock);
        Expectation("balloons_clear_of_tables", BalloonsClear);

        // ---- program checks -----------------------------------------------------------------------
        Program("dimensions.uncovered", Missed);
        Program("dimensions.no_envelope", Envelope);
        Program("dimensions.no_true_shape_view", DrawingRevisionRule.Measured("views", "addTrueShapeView"));
        // This key has no family prefix, so it is written out whole. Its Unchecked rule is the
        // same result the "RC-" entry in UncheckedPrefixes would give it in RuleFor.
        rules.Add("RC-SAVE-UNVERIFIED", DrawingRevisionRule.Unchecked);

        // Returned as a read-only view of the same dictionary, so its case-insensitive comparer
        // still governs every lookup in RuleFor and Knows.
        return rules;
    }
}
