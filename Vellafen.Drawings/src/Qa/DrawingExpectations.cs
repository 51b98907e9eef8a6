using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// The required content of a drawing, compiled from its plan and model. This covers the
/// plan's standard QA checks, the layout invariants the executor enforces, and the model
/// coverage counts. Each expectation can be evaluated against a layout snapshot and a QA report.
/// </summary>
public static class DrawingExpectations
{
    public sealed class DrawingExpectation
    {
        public string Id { get; init; } = "";
        public string Description { get; init; } = "";
        /// <summary>
        /// Stable kind token. <c>qa_check</c>: <see cref="Target"/> is a standard check id
        /// evaluated by <see cref="DrawingQaReport"/>. <c>no_issue</c>: <see cref="Target"/> is a
        /// layout issue code that must be absent. <c>model_coverage</c>: <see cref="Target"/> is a
        /// model coverage class whose placements are counted on the sheet.
        /// </summary>
        public string Kind { get; init; } = KindQaCheck;
        public string Target { get; init; } = "";
        public string RepairHint { get; init; } = "";
        /// <summary>
        /// How many placements the sheet needs to meet this expectation. 0 for invariants.
        /// </summary>
        public int RequiredCount { get; init; }
        /// <summary>
        /// The tool whose single act closes the gap, or null when none exists.
        /// </summary>
        public string? RepairTool { get; init; }
        public string Group { get; init; } = "";
        /// <summary>
        /// The table that lists this expectation's target, when one applies; null otherwise.
        /// </summary>
        public string? ListedByTable { get; init; }
        /// <summary>
        /// The diameters the listing table carries. Empty for classes whose placements are unlabeled.
        /// </summary>
        public IReadOnlyList<double> ListedDiametersMm { get; init; } = Array.Empty<double>();
    }

    /// <summary>
    /// One expectation the snapshot fails to satisfy, with the observed evidence.
    /// </summary>
    public sealed class UnmetExpectation
    {
        public DrawingExpectation Expectation { get; init; } = new();
        public string Evidence { get; init; } = "";
    }

    /// <summary>
    /// How the snapshot measured against the compiled expectations: what was met, what was
    /// unmet, and what could not be measured on this sheet.
    /// </summary>
    public sealed class ExpectationReport
    {
        /// <summary>
        /// Met, unmet and unmeasured never overlap: each expectation lands in exactly one of the
        /// three.
        /// </summary>
        public int MetCount { get; set; }
        public List<UnmetExpectation> Unmet { get; } = new();

        /// <summary>
        /// Expectations whose check was not applicable or was skipped. They count as neither met
        /// nor unmet.
        /// </summary>
        public List<DrawingExpectation> Unmeasured { get; } = new();

        /// <summary>
        /// Unmeasured entries are listed without grouping, one line each, in evaluation order.
        /// </summary>
        public List<string> UnmeasuredLines() =>
            (from e in Unmeasured select e.Description + " — not measured on this sheet, so it is neither met nor unmet").ToList();

        public List<string> UnmetLines() =>
            Unmet
            .GroupBy(u => string.IsNullOrEmpty(u.Expectation.Group) ? u.Expectation.Id : u.Expectation.Group,
                StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(u => u.Expectation.Kind == DrawingExpectations.KindNoIssue ? 0 : 1).First())
            .Select(u => $"{u.Expectation.Description} — {u.Evidence}. Repair: {u.Expectation.RepairHint}")
            .ToList();
    }

    public const string KindQaCheck = "qa_check";
    public const string KindNoIssue = "no_issue";
    public const string KindModelCoverage = "model_coverage";
    public const string OverallDimensionsCheckId = "hasoveralldimensions";
    public const string SectionViewGroup = "section_view";
    public const string FlatPatternGroup = "flat_pattern";

    /// <summary>
    /// True when the check belongs to the flat-pattern group and the model makes no flat pattern.
    /// </summary>
    private static bool ThePartCannotMeet(DrawingPlan plan, string checkId) =>
        GroupForQaCheck(checkId) == FlatPatternGroup && !plan.Meta.ModelMakesAFlatPattern;

    /// <summary>
    /// True when the plan leaves out the internal section by choice.
    /// </summary>
    private static bool ThePlanLeavesOut(DrawingPlan plan, string coverageClass) =>
        coverageClass == "internal_section" && plan.Meta.LeavesOutASectionByChoice;

    /// <summary>
    /// Reads the report's measured facts: the standard checks' verdicts, the model coverage
    /// counts and the snapshot's structured layout issues. A check the report marks as not
    /// applicable or skipped is recorded as unmeasured.
    /// </summary>
    public static ExpectationReport Evaluate(
        IReadOnlyList<DrawingExpectation> expectations,
        DrawingQaReport qaReport,
        DrawingLayoutSnapshot snapshot,
        ModelGeometryIndex? index = null)
    {
        if (expectations is null) throw new ArgumentNullException(nameof(expectations));
        if (qaReport is null) throw new ArgumentNullException(nameof(qaReport));
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));

        var report = new ExpectationReport();
        foreach (var expectation in expectations)
        {
            string? evidence = null;
            switch (expectation.Kind)
            {
                case KindQaCheck:
                    var result = qaReport.Results.FirstOrDefault(r =>
                        string.Equals(r.CheckId, expectation.Target, StringComparison.OrdinalIgnoreCase));
                    // A report with no result for this check leaves evidence null, so a missing
                    // result counts as met; only NotApplicable or Skipped are set aside as
                    // unmeasured, and continue skips the met/unmet tally entirely.
                    if (result is not null && result.Status is QaStatus.NotApplicable or QaStatus.Skipped)
                    {
                        report.Unmeasured.Add(expectation);
                        continue;
                    }
                    // Only an explicit Fail produces evidence; a Pass, or any other status not
                    // caught above, counts as met.
                    if (result is { Status: QaStatus.Fail }) evidence = result.Detail;
                    break;
                case KindModelCoverage:
                    // The listed diameters are passed only when the snapshot actually carries the
                    // listing table; otherwise null goes through, so a table the plan expected but
                    // the sheet lacks cannot lend its sizes to the count.
                    var observed = DimensionCoverageExpectation.Observed(snapshot, expectation.Target, index,
                        expectation.ListedByTable is not null && CarriedTableCoverage.Lists(snapshot, expectation.ListedByTable)
                            ? expectation.ListedDiametersMm
                            : null);
                    // With a RequiredCount of 0 this can never fail, so a class the model measures
                    // nothing in is always met.
                    if (observed < expectation.RequiredCount)
                        evidence = $"the sheet carries {observed} of the {expectation.RequiredCount} the model measures";
                    break;
                // Every kind other than qa_check and model_coverage is read as no_issue: the
                // expectation is met exactly when no snapshot issue carries the target code,
                // compared case-insensitively.
                default:
                    var issue = snapshot.Issues.FirstOrDefault(i =>
                        string.Equals(i.Code, expectation.Target, StringComparison.OrdinalIgnoreCase));
                    if (issue is not null) evidence = issue.Message;
                    break;
            }

            // A null evidence means met; any non-null string, even an empty Detail or Message,
            // marks the expectation unmet.
            if (evidence is null) report.MetCount++;
            else report.Unmet.Add(new UnmetExpectation { Expectation = expectation, Evidence = evidence });
        }
        return report;
    }

    /// <summary>
    /// One repair act per measured model coverage class.
    /// </summary>
    private static (string RepairTool, string RepairHint) RepairForModelCoverage(string coverageClass) =>
        coverageClass switch
        {
            "envelope_extents" => ("add_drawing_dimension", "add_drawing_dimension on the primary view for each missing envelope extent"),
            "diameter_callouts" => ("add_hole_callout", "add_hole_callout on each hole group, or add_drawing_dimension for a turned diameter"),
            "internal_section" => ("add_drawing_view", "add_drawing_view kind=section through the internal features"),
            _ => throw new ArgumentOutOfRangeException(nameof(coverageClass), coverageClass, "no repair is defined for this model coverage class"),
        };

    private static string GroupForModelCoverage(string coverageClass) =>
        coverageClass switch
        {
            "envelope_extents" => GroupForQaCheck(OverallDimensionsCheckId),
            "diameter_callouts" => "diameter_callouts",
            "internal_section" => SectionViewGroup,
            _ => throw new ArgumentOutOfRangeException(nameof(coverageClass), coverageClass, "no group is defined for this model coverage class"),
        };

    public static List<DrawingExpectation> Compile(DrawingPlan plan, ModelContextSummary? model = null)
    {
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        var expectations = new List<DrawingExpectation>();

        // Duplicate check ids, compared case-insensitively, compile to one expectation; the first
        // spelling seen becomes the Target.
        foreach (var checkId in plan.QaChecks.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Flat-pattern checks are dropped for a model that makes no flat pattern, since no
            // edit to the drawing could meet them.
            if (ThePartCannotMeet(plan, checkId)) continue;

            var (description, repairTool, repairHint) = DescribeQaCheck(checkId);
            expectations.Add(new DrawingExpectation
            {
                Id = "qa_" + checkId.ToLowerInvariant(),
                Description = description,
                Kind = KindQaCheck,
                Target = checkId,
                RepairTool = repairTool,
                RepairHint = repairHint,
                Group = GroupForQaCheck(checkId),
            });
        }

        // Layout invariants the plan must not undo during an editing pass.
        void NoIssue(string id, string code, string description, string? tool, string hint, string? group = null) =>
            expectations.Add(new DrawingExpectation
            {
                Id = id, Description = description, Kind = KindNoIssue, Target = code,
                RepairTool = tool, RepairHint = hint,
                Group = group ?? id,
            });

        NoIssue("scale_cell_matches_sheet", "sheet_scale_mismatch",
            "The title block's SCALE field matches the dominant view scale",
            "set_sheet_scale", "set_sheet_scale to the dominant view scale (the cell follows the sheet)");
        NoIssue("no_note_over_title_block", "text_over_format",
            "No note, balloon or dimension prints over the sheet format",
            "move_drawing_note", "move_drawing_note or move_drawing_dimension clear of the title block and the format's own text");
        NoIssue("material_binding_resolved", "material_cell_unresolved",
            "The material value is visible on the sheet",
            "update_title_block_field", "update_title_block_field 'Material', or fix the sheet format's property link",
            group: "material");
        NoIssue("weight_binding_resolved", "weight_cell_unresolved",
            "The weight value is visible on the sheet",
            "update_title_block_field", "update_title_block_field 'Weight', or fix the sheet format's property link",
            group: "weight");
        NoIssue("views_on_sheet", "view_off_sheet",
            "Every view sits fully on the sheet",
            "move_drawing_view", "move_drawing_view back inside the border (reduce scale only when translation cannot fit)");
        NoIssue("views_inside_border", "view_outside_safe_area",
            "Every view sits inside the template border safe area",
            "move_drawing_view", "move_drawing_view inside the border safe area (reduce scale only when translation cannot fit)");
        NoIssue("sections_track_their_parent", "section_artifacts_detached",
            "Section cut lines, labels and arrows track their parent view",
            "recreate_section_view", "recreate_section_view on the parent's current geometry (the cut line detached)");
        NoIssue("no_weight_without_evidence", "weight_without_evidence",
            "No weight note appears unless the learned standard shows weight in a note",
            "delete_drawing_annotation", "delete_drawing_annotation on the stray weight note — weight display is reference-learned, not a default");

        // BOM invariants apply only when the plan has a BOM; otherwise a sheet without one would
        // never raise these issue codes and would count as met for nothing.
        if (plan.Bom is not null)
        {
            NoIssue("bom_clear_of_title_block", "bom_overlaps_title_block",
                "The BOM stays inside its reserved zone",
                null, "re-anchor the BOM bottom-left (regenerate or adjust in SolidWorks)");
            NoIssue("balloons_clear_of_tables", "balloon_overlaps_table",
                "Balloons stay clear of the BOM and title block",
                "move_drawing_note", "move_drawing_note (balloons are movable) back beside the balloon view");
        }

        // Model coverage: the placements the model calls for, per coverage class.
        foreach (var measured in DimensionCoverageExpectation.PerModelClass(model, SheetMetalBlank.DefinesTheProfile(model?.IsSheetMetal ?? false, plan)))
        {
            // A section the plan leaves out by choice is not demanded, even when the model
            // measures internal features.
            if (ThePlanLeavesOut(plan, measured.Id)) continue;

            // RepairForModelCoverage and GroupForModelCoverage throw for any class they do not
            // name, so a new coverage class from PerModelClass must be added to both before
            // Compile can run.
            var (repairTool, repairHint) = RepairForModelCoverage(measured.Id);
            expectations.Add(new DrawingExpectation
            {
                Id = "model_" + measured.Id,
                Description = measured.Requirement,
                Kind = KindModelCoverage,
                Target = measured.Id,
                RequiredCount = measured.Count,
                RepairTool = repairTool,
                RepairHint = repairHint,
                Group = GroupForModelCoverage(measured.Id),
                // A hole table lists diameters, so its own sizes are the count that can be met.
                ListedByTable = measured.Id == "diameter_callouts" ? "hole" : null,
                ListedDiametersMm = measured.Id == "diameter_callouts"
                    ? CarriedTableCoverage.HoleDiametersTheTableLists(plan, model)
                    : Array.Empty<double>(),
            });
        }

        return expectations;
    }

    /// <summary>
    /// Input is trimmed and lower-cased before matching, so "HasBOM " and "hasbom" land in the same
    /// group. Ids not listed here form their own normalized group.
    /// </summary>
    public static string GroupForQaCheck(string checkId) => checkId.Trim().ToLowerInvariant() switch
    {
        "hassectionview" or "machinedinternalmusthavesection" => SectionViewGroup,
        "musthavematerial" => "material",
        "hastitleblock" => "title_block",
        "hasflatpattern" or "sheetmetalmusthaveflatpattern" => FlatPatternGroup,
        "hasbom" or "hasballoons" => "bom",
        _ => checkId.Trim().ToLowerInvariant(),
    };

    /// <summary>
    /// The description, repair tool and repair sentence for a standard check.
    /// </summary>
    private static (string Description, string? RepairTool, string RepairHint) DescribeQaCheck(string checkId) => checkId.Trim().ToLowerInvariant() switch
    {
        "hassectionview" =>
            ("A section view clarifies the internal features", "add_drawing_view",
                "add_drawing_view kind=section on the primary view (user-requested), or regenerate"),
        "hasflatpattern" or "sheetmetalmusthaveflatpattern" =>
            ("A true flat-pattern view shows the blank", null,
                "regenerate — the executor derives the flat from the active configuration; a folded fallback is a model/feature problem"),
        "hastitleblock" =>
            ("Title-block fields are visibly resolved", "update_title_block_field",
                "update_title_block_field for the missing field, or fix the sheet format's $PRP links"),
        DrawingExpectations.OverallDimensionsCheckId =>
            ("Overall envelope dimensions are present", "add_drawing_dimension",
                "add_drawing_dimension on the primary view (imports the model's marked dimensions)"),
        "viewcountinrange" =>
            ("Every planned view landed on the sheet", null,
                "regenerate — a required view was skipped; see the result warnings for the reason"),
        "hasbom" =>
            ("The BOM lists the assembly's components", null,
                "regenerate — BOM insertion failed; check that components are resolved (not suppressed)"),
        "hasballoons" =>
            ("Balloon numbers map onto the BOM items", null,
                "regenerate balloons — numbering must follow the BOM (duplicates/out-of-range found)"),
        "musthavematerial" =>
            ("Material is populated from the model", null,
                "set the part's material (or Material custom property) and regenerate — values are never invented"),
        "musthavestandardnotes" =>
            ("Every learned standard note is on the sheet", null,
                "regenerate — a planned company note was not placed; see result warnings"),
        "machinedinternalmusthavesection" =>
            ("Internal features carry a section view", "add_drawing_view",
                "add_drawing_view kind=section on the primary view (user-requested), or regenerate"),
        "hasfeaturecallouts" =>
            ("Every planned feature callout is on the sheet", null,
                "name the pattern feature in the model so the callout can caption it, then regenerate"),
        _ => ($"Standard check '{checkId}' passes", null,
                "this client cannot evaluate the check — review manually"),
    };
}
