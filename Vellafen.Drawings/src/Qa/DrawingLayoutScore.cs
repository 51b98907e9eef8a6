using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Layout quality, scored as components rather than hidden magic numbers.
///
/// A sheet can carry no errors yet sit off-centre, pack every view into one corner or stack
/// dimensions into an unreadable pile. This adds the grading a boolean gate cannot express,
/// without softening it: a blocking diagnostic still blocks no matter how high the score, and
/// a low component score keeps a release from calling itself good.
///
/// Every input comes straight off <see cref="DrawingLayoutSnapshot"/>, so synthetic layouts
/// score the same way a measured sheet does.
/// </summary>
public static class DrawingLayoutScore
{
    /// <summary>
    /// Target minimum margin between a view and each sheet border, as a fraction of the sheet.
    /// Measured against the annotated extent of a view when one is known, otherwise its bare
    /// outline.
    /// </summary>
    public const double TargetBorderMargin = 0.03;

    /// <summary>
    /// Three separate thresholds, all checked by IsPassing: the composite, every component in
    /// MinComponent, and the title block, which MinComponent does not include.
    /// </summary>
    public const int PassingComposite = 80;
    public const int ComponentFloor = 65;
    public const int TitleBlockFloor = 70;

    /// <summary>Dimension labels that fit on a typical orthographic view before clutter
    /// starts hurting reading order. The density ceiling is derived from this by
    /// <see cref="Planning.AnnotationCapacityPolicy"/>.</summary>
    public const int DimensionsPerViewBudget = 18;

    // Penalties are per offending item; every component is clamped to 0..100.
    /// <summary>
    /// A missing or off-sheet view, weighted as an absent view rather than as a single
    /// sliver of layout.
    /// </summary>
    private const int PenaltyViewOffSheet = 60;
    /// <summary>
    /// Overlap and wrong-side projection share one penalty, and border proximity shares the
    /// safe-area penalty.
    /// </summary>
    private const int PenaltyViewOutsideSafeArea = 25;
    private const int PenaltyViewOverlap = 35;
    private const int PenaltyAnnotationOverlap = 15;
    private const int PenaltyFarLeader = 12;
    private const int PenaltyDuplicateValue = 12;
    private const int PenaltyDensityPerExtraDim = 6;
    private const int PenaltySectionDetached = 40;
    private const int PenaltyTitleBlockIssue = 20;

    // The distribution of these weights is a disclosed policy, not a tested invariant.
    //
    //   - View legibility is reported but carries no weight: it never moves the composite.
    //   - Title block (0.08) cannot, by itself, clear a floor. Pushing it from its floor of 70
    //     to 100 buys at most 0.08*(100-70) = 2.4 points of composite. IsPassing also has to
    //     clear the component floor on every other component and stay free of blocking issues.

    public const double WeightViewMargin = 0.15;
    public const double WeightViewBalance = 0.10;
    public const double WeightAnnotationOverlap = 0.20;
    public const double WeightLeaderLength = 0.08;
    public const double WeightDimensionDensity = 0.08;
    public const double WeightSemanticRedundancy = 0.08;
    public const double WeightSectionOwnership = 0.08;
    public const double WeightTitleBlock = 0.08;
    public const double WeightDimensionCoverage = 0.15;

    /// <summary>
    /// Dimensions a sheet owes per view it dimensions when no expected count is supplied.
    /// Coverage asks whether the operation did its job, so it demands a floor rather than
    /// reading a capacity ceiling.
    /// </summary>
    public const int MinimumDimensionsPerView = 2;

    /// <summary>
    /// Coverage below this is release-blocking regardless of the weighted composite, so a
    /// release that dimensions almost nothing is a named event instead of a number somebody
    /// scrolls past.
    /// </summary>
    public const int CoverageFloor = 50;

    /// <summary>
    /// Result for a category with nothing to measure: a sheet that owes no dimensions, has no
    /// views with centres, or has no measured view share. 100, not merely "high": the centre
    /// of the corridor reads as the centre.
    /// </summary>
    private const int NothingToCover = 100;

    // 60/40, not a single blended score: the count on its own cannot tell whether the
    // dimensions are spread across the views, and a spread term keeps one well-covered view
    // from carrying a silent one.
    private const double CoverageQuantityShare = 0.60;
    /// <summary>
    /// The two shares must sum to 1 so that full quantity and full spread together reach exactly
    /// 100.
    /// </summary>
    private const double CoverageSpreadShare = 0.40;

    /// <summary>
    /// The release-blocking codes, so other adjudicators consult one definition instead of
    /// carrying their own copy.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> ReleaseBlocking => ReleaseBlockingCodes;

    /// <summary>
    /// Sum of the weights above, exposed so the policy can be asserted rather than the
    /// arithmetic restated.
    /// </summary>
    public static double WeightsSumToOne =>
        WeightViewMargin + WeightViewBalance + WeightAnnotationOverlap + WeightLeaderLength
        + WeightDimensionDensity + WeightSemanticRedundancy + WeightSectionOwnership + WeightTitleBlock
        + WeightDimensionCoverage;

    /// <summary>
    /// Whether an issue keeps a sheet from being released, by one definition: error severity,
    /// or a code on the release-blocking list.
    /// </summary>
    public static bool IsReleaseBlocking(LayoutIssue issue) =>
        issue is not null
        && (string.Equals(issue.Severity, "error", StringComparison.OrdinalIgnoreCase)
            || ReleaseBlockingCodes.Contains(issue.Code));

    public static LayoutScoreReport Score(
        DrawingLayoutSnapshot snapshot,
        int dimensionsPerViewBudget = DimensionsPerViewBudget,
        int? expectedDimensions = null,
        bool dimensionsBelongOnThisSheet = true)
    {
        // Every scorer below reads this snapshot and its issue list without null checks, so a null
        // snapshot has to be refused here first.
        ArgumentNullException.ThrowIfNull(snapshot);

        var issues = snapshot.Issues;
        var report = new LayoutScoreReport
        {
            ViewMargin = ScoreViewMargin(snapshot, issues),
            ViewBalance = ScoreViewBalance(snapshot),
            AnnotationOverlap = ScoreAnnotationOverlap(snapshot, issues),
            LeaderLength = ScoreLeaderLength(snapshot, issues),
            DimensionDensity = ScoreDimensionDensity(snapshot, Planning.AnnotationCapacityPolicy.Ceiling(dimensionsPerViewBudget)),
            SemanticRedundancy = ScoreSemanticRedundancy(issues),
            SectionOwnership = ScoreSectionOwnership(snapshot, issues),
            TitleBlock = ScoreTitleBlock(issues),
            DimensionCoverage = dimensionsBelongOnThisSheet
                ? ScoreDimensionCoverage(snapshot, expectedDimensions)
                : NothingToCover,
            ViewLegibility = ScoreViewLegibility(snapshot),
        };

        // The weights sum to 1, so the composite stays in 0..100. It is rounded to an integer
        // before being compared with PassingComposite, so a weighted sum of 79.5 rounds to 80 and
        // passes that test.
        report.Composite = (int)Math.Round(
            report.ViewMargin * WeightViewMargin
            + report.ViewBalance * WeightViewBalance
            + report.AnnotationOverlap * WeightAnnotationOverlap
            + report.LeaderLength * WeightLeaderLength
            + report.DimensionDensity * WeightDimensionDensity
            + report.SemanticRedundancy * WeightSemanticRedundancy
            + report.SectionOwnership * WeightSectionOwnership
            + report.TitleBlock * WeightTitleBlock
            + report.DimensionCoverage * WeightDimensionCoverage);

        // This is computed separately from the components: a blocking code still blocks even when
        // its penalty was clamped away.
        report.HasBlockingIssues = issues.Any(IsReleaseBlocking);
        return report;
    }

    private static int ScoreViewLegibility(DrawingLayoutSnapshot snapshot)
    {
        // With no measured share the result is 100, so a sheet that cannot be measured never reads
        // as illegible. Otherwise a 6% share maps to 100; for example, a share of 0.03 scores 50,
        // and anything at or above 0.06 clamps to 100.
        if (ViewCoverage.MeasuredShare(snapshot) is not double share)
            return NothingToCover;

        return Clamp(100d * share / 0.06);
    }

    /// <summary>
    /// Coverage rewards both how many dimensions exist and how many dimension-bearing views own at
    /// least one. Worked example: 3 eligible views, no expected count, 3 dimensions carried, 2
    /// views with dimensions. That gives owed = 6, quantity = 0.5 and spread = 0.667, so 100 *
    /// (0.30 + 0.267) = 57.
    /// </summary>
    private static int ScoreDimensionCoverage(DrawingLayoutSnapshot snapshot, int? expectedDimensions)
    {
        // A sheet with no views at all scores 0, which falls below CoverageFloor and blocks
        // release. A sheet whose views include none that can carry dimensions scores 100 instead.
        if (snapshot.Views.Count == 0)
            return 0;

        var dimensionedViews = snapshot.Views.Where(CarriesDimensions).ToList();
        if (dimensionedViews.Count == 0)
            return NothingToCover;

        // Ownership is matched by view name ignoring case, so a dimension whose owner name differs
        // only in case still counts for that view.
        var viewsWithDimensions = dimensionedViews.Count(view =>
            snapshot.Dimensions.Any(dimension =>
                string.Equals(dimension.OwnerView, view.Name, StringComparison.OrdinalIgnoreCase)));

        // An expected count of zero, a negative count or no count falls back to two per eligible
        // view. Only a positive expected count overrides that fallback.
        var owed = expectedDimensions is > 0
            ? expectedDimensions.Value
            : dimensionedViews.Count * MinimumDimensionsPerView;
        // Every dimension on the sheet counts toward quantity, including ones owned by views that
        // cannot carry dimensions. Quantity is capped at 1, so extra dimensions cannot make up for
        // a weak spread.
        var carried = snapshot.Dimensions.Count;

        var quantity = owed <= 0 ? 1d : Math.Min(1d, (double)carried / owed);
        var spread = (double)viewsWithDimensions / dimensionedViews.Count;

        return Clamp(100d * (quantity * CoverageQuantityShare + spread * CoverageSpreadShare));
    }

    /// <summary>
    /// A view without a usable name can never be matched by a dimension owner, so it is left out.
    /// It does not count as an uncovered view.
    /// </summary>
    private static bool CarriesDimensions(ViewLayoutInfo view) =>
        !string.IsNullOrWhiteSpace(view.Name)
        && Execution.ViewDisplayModes.CarriesCenterGeometry(view.Type ?? view.Orientation);

    /// <summary>
    /// Up to 40 points come from the tightest margin of any view. The rest comes from flat
    /// per-issue penalties, so a single off-sheet or missing view costs 60 on its own.
    /// </summary>
    private static int ScoreViewMargin(DrawingLayoutSnapshot snapshot, System.Collections.Generic.IReadOnlyList<LayoutIssue> issues)
    {
        double score = 100d;
        double smallestMargin = double.MaxValue;

        foreach (var view in snapshot.Views)
        {
            // The annotated outline is preferred so that dimensions hanging off a view count
            // against its margin. Outlines hold normalised left, bottom, right and top values in
            // 0..1, and anything shorter than four values is skipped.
            var outline = view.AnnotatedOutline ?? view.Outline;
            if (outline is null || outline.Length < 4)
                continue;

            var margin = Math.Min(
                Math.Min(outline[0], outline[1]),
                Math.Min(1d - outline[2], 1d - outline[3]));
            smallestMargin = Math.Min(smallestMargin, margin);
        }

        // The MaxValue check covers sheets where no view had a usable outline: they take no margin
        // deduction at all. Worked example: a smallest margin of 0.015 against the 0.03 target is
        // a shortfall of 0.5, which costs 20 points. A view past the border caps the loss at 40.
        if (smallestMargin < TargetBorderMargin && smallestMargin != double.MaxValue)
        {
            var shortfall = Math.Min(1d, Math.Max(0d, TargetBorderMargin - smallestMargin) / TargetBorderMargin);
            score -= shortfall * 40d;
        }

        score -= Count(issues, "view_off_sheet") * PenaltyViewOffSheet;
        score -= Count(issues, "view_outside_safe_area") * PenaltyViewOutsideSafeArea;
        score -= Count(issues, "view_overlaps_view") * PenaltyViewOverlap;
        score -= Count(issues, "view_overlaps_title_block") * PenaltyViewOverlap;
        score -= Count(issues, "view_overlaps_table") * PenaltyViewOverlap;
        score -= Count(issues, "projected_view_wrong_side") * PenaltyViewOverlap;
        score -= Count(issues, "view_too_close_to_border") * PenaltyViewOutsideSafeArea;
        score -= Count(issues, "planned_view_missing") * PenaltyViewOffSheet;
        score -= Count(issues, "formed_view_shows_the_blank") * PenaltyViewOffSheet;
        score -= Count(issues, "planned_sheet_unidentified") * PenaltyViewOffSheet;
        score -= Count(issues, "table_off_sheet") * PenaltyViewOffSheet;
        score -= Count(issues, "table_outside_safe_area") * PenaltyViewOutsideSafeArea;
        score -= Count(issues, "bom_overlaps_title_block") * PenaltyViewOverlap;

        return Clamp(score);
    }

    private static int ScoreViewBalance(DrawingLayoutSnapshot snapshot)
    {
        // Views without at least an x and y centre are ignored. If none remain, the score is 100.
        var centers = snapshot.Views
            .Select(view => view.Center)
            .Where(center => center is not null && center.Length >= 2)
            .ToList();

        if (centers.Count == 0)
            return NothingToCover;

        // The score is based on the unweighted mean of the view centres, not their bounding box.
        // Worked example: a mean of (0.75, 0.5) sits 0.25 from the sheet centre, which costs 0.5 *
        // 60 = 30 and scores 70. This component never drops below 40.
        var meanX = centers.Average(center => center[0]);
        var meanY = centers.Average(center => center[1]);
        var offset = Math.Sqrt((meanX - 0.5) * (meanX - 0.5) + (meanY - 0.5) * (meanY - 0.5));

        return Clamp(100d - Math.Min(1d, offset / 0.5) * 60d);
    }

    private static int ScoreAnnotationOverlap(DrawingLayoutSnapshot snapshot, System.Collections.Generic.IReadOnlyList<LayoutIssue> issues)
    {
        var faults =
            Count(issues, "dimension_overlaps_dimension")
            + Count(issues, "dimension_text_overlaps_text")
            + Count(issues, "dimension_text_over_geometry")
            + Count(issues, "dimension_line_crosses_text")
            + Count(issues, "section_line_crosses_text")
            + Count(issues, "dimension_overlaps_note")
            + Count(issues, "dimension_text_inside_arrows")
            + Count(issues, "dimension_cluster_too_dense")
            + Count(issues, "note_overlaps_note")
            + Count(issues, "dimension_overlaps_other_view")
            + Count(issues, "note_overlaps_view")
            + Count(issues, "text_over_format")
            + Count(issues, "text_crosses_border")
            + Count(issues, "dimension_text_unresolved_token")
            + Count(issues, "balloon_overlaps_table")
            + Count(issues, "balloon_overlaps_balloon")
            + Count(issues, "balloon_on_reference_view")
            + Count(issues, "balloon_coverage_incomplete")
            + Count(issues, "symbol_overlaps_symbol")
            + Count(issues, "symbol_overlaps_dimension")
            + Count(issues, "symbol_overlaps_note")
            + Count(issues, "symbol_off_sheet")
            + Count(issues, "symbol_unmeasured");

        // The denominator counts dimensions, notes that are not sheet-format notes, and symbols,
        // so the rate reflects the annotations the sheet actually placed.
        return Clamp(100d - WorseOfCountAndRate(faults, PenaltyAnnotationOverlap, AnnotationsOn(snapshot)));
    }

    private static int ScoreLeaderLength(DrawingLayoutSnapshot snapshot, System.Collections.Generic.IReadOnlyList<LayoutIssue> issues)
    {
        var faults = Count(issues, "dimension_far_from_view") + Count(issues, "dimension_leader_too_long");
        return Clamp(100d - WorseOfCountAndRate(faults, PenaltyFarLeader, snapshot.Dimensions.Count));
    }

    private static int AnnotationsOn(DrawingLayoutSnapshot snapshot) =>
        snapshot.Dimensions.Count
        + snapshot.Notes.Count(note => !note.IsSheetFormatNote.GetValueOrDefault())
        + snapshot.Symbols.Count;

    /// <summary>
    /// The larger of a flat per-fault penalty and the share of carried annotations that are
    /// faulty, so a crowded sheet cannot dilute its faults and a sparse one cannot hide them.
    /// </summary>
    private static double WorseOfCountAndRate(int faults, int penaltyPerFault, int annotationsCarried)
    {
        // When faults exist but nothing is carried to compare them with, the full 100 is deducted
        // and the component scores 0.
        if (faults <= 0)
            return 0d;

        // Worked example: 2 faults at 15 points each is 30. Among 40 annotations the rate is only
        // 5, so 30 applies. Among 4 annotations the rate is 50, so 50 applies.
        var byCount = (double)faults * penaltyPerFault;
        if (annotationsCarried <= 0)
            return 100d;

        var byRate = Math.Min(1d, (double)faults / annotationsCarried) * 100d;
        return Math.Max(byCount, byRate);
    }

    /// <summary>
    /// The budget passed in here is the ceiling derived from the per-view budget, not the raw
    /// value. Every dimension over the ceiling in a view costs 6 points; for example, 3 extra in
    /// one view cost 18. Views are grouped ignoring case, and dimensions with no owner are never
    /// counted.
    /// </summary>
    private static int ScoreDimensionDensity(DrawingLayoutSnapshot snapshot, int budget)
    {
        double score = 100d;

        var perView = snapshot.Dimensions
            .Where(dimension => dimension.OwnerView != null)
            .GroupBy(dimension => dimension.OwnerView, StringComparer.OrdinalIgnoreCase);

        foreach (var group in perView)
        {
            var extra = group.Count() - budget;
            if (extra > 0)
                score -= extra * PenaltyDensityPerExtraDim;
        }

        return Clamp(score);
    }

    private static int ScoreSemanticRedundancy(System.Collections.Generic.IReadOnlyList<LayoutIssue> issues) =>
        Clamp(100d - Count(issues, "dimension_duplicate_value") * PenaltyDuplicateValue);

    private static int ScoreSectionOwnership(DrawingLayoutSnapshot snapshot, System.Collections.Generic.IReadOnlyList<LayoutIssue> issues)
    {
        double score = 100d;

        var sections = snapshot.Views.Where(view =>
            string.Equals(view.Type, "section", StringComparison.OrdinalIgnoreCase) && view.DependentLabel != null);

        foreach (var section in sections)
        {
            // Only the part before the first hyphen is matched, so a section labelled "A-A" looks
            // for a parent line labelled "A", "A-..." or "A-A".
            var letter = section.DependentLabel.Split('-')[0].Trim();

            // The first view carrying a matching section line is taken as the parent. A section
            // whose letter appears on no view's line costs the full detached penalty.
            var parent = snapshot.Views.FirstOrDefault(view =>
                view.SectionLines?.Any(line => MatchesLabel(line.Label, letter)) == true);

            if (parent is null)
            {
                score -= PenaltySectionDetached;
                continue;
            }

            // A line or parent outline that is missing or has fewer than four values is not
            // penalised: the attachment simply goes unchecked.
            var line = parent.SectionLines.First(candidate => MatchesLabel(candidate.Label, letter)).Line;
            if (line is null || line.Length < 4)
                continue;

            var outline = parent.Outline;
            if (outline is null || outline.Length < 4)
                continue;

            var midX = (line[0] + line[2]) / 2d;
            var midY = (line[1] + line[3]) / 2d;
            // The midpoint of the section line may sit up to 0.02 of the sheet outside the
            // parent's bare outline before the section counts as detached.
            var insideParent =
                midX >= outline[0] - 0.02 && midX <= outline[2] + 0.02 &&
                midY >= outline[1] - 0.02 && midY <= outline[3] + 0.02;

            if (!insideParent)
                score -= PenaltySectionDetached;
        }

        // Detached-artifact issues are penalised on top of the geometric check, so the same
        // section can lose points twice.
        score -= Count(issues, "section_artifacts_detached") * PenaltySectionDetached;
        return Clamp(score);
    }

    private static bool MatchesLabel(string lineLabel, string letter)
    {
        if (string.IsNullOrWhiteSpace(lineLabel))
            return false;

        var label = lineLabel.Trim();
        return string.Equals(label, letter, StringComparison.OrdinalIgnoreCase)
            || label.StartsWith(letter + "-", StringComparison.OrdinalIgnoreCase)
            || string.Equals(label, letter + "-" + letter, StringComparison.OrdinalIgnoreCase);
    }

    private static int ScoreTitleBlock(System.Collections.Generic.IReadOnlyList<LayoutIssue> issues)
    {
        var faults =
            Count(issues, "title_block_field_unresolved")
            + Count(issues, "material_cell_unresolved")
            + Count(issues, "weight_cell_unresolved")
            + Count(issues, "title_block_filename_overflow")
            + Count(issues, "weight_unit_mismatch")
            + Count(issues, "weight_without_evidence")
            + Count(issues, "template_placeholder_unfilled")
            + Count(issues, "sheet_scale_mismatch");

        return Clamp(100d - faults * PenaltyTitleBlockIssue);
    }

    /// <summary>
    /// Codes are compared ignoring case, matching the case-insensitive release-blocking set.
    /// </summary>
    private static int Count(System.Collections.Generic.IReadOnlyList<LayoutIssue> issues, string code) =>
        issues.Count(issue => string.Equals(issue.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every component rounds half to even after clamping to 0..100.
    /// </summary>
    private static int Clamp(double score) =>
        (int)Math.Round(Math.Max(0d, Math.Min(100d, score)));

    private static readonly System.Collections.Generic.HashSet<string> ReleaseBlockingCodes = new(StringComparer.OrdinalIgnoreCase)
    {
            "view_overlaps_view", "view_overlaps_title_block", "view_overlaps_table",
            "projected_view_wrong_side", "dimension_overlaps_dimension",
            "dimension_text_overlaps_text", "dimension_text_over_geometry",
            "dimension_line_crosses_text", "section_line_crosses_text",
            "dimension_overlaps_note", "dimension_overlaps_other_view", "note_overlaps_note",
            "note_overlaps_view", "text_over_format", "balloon_overlaps_table",
            "balloon_overlaps_balloon", "balloon_on_reference_view",
            "bom_overlaps_title_block", "table_outside_safe_area",
            "symbol_overlaps_symbol", "symbol_overlaps_dimension", "symbol_overlaps_note",
            "symbol_off_sheet",
    };

    /// <summary>
    /// The codes <see cref="Score"/> reads, across every component.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> ScoredCodes = new[]
    {
            // position/margin
            "view_off_sheet", "view_outside_safe_area", "view_overlaps_view",
            "view_overlaps_title_block", "view_overlaps_table", "view_too_close_to_border",
            // presence
            "projected_view_wrong_side", "planned_view_missing",
            "formed_view_shows_the_blank",
            "planned_sheet_unidentified",
            // annotations
            "dimension_overlaps_dimension", "dimension_text_overlaps_text",
            "dimension_text_over_geometry", "dimension_overlaps_note",
            "dimension_line_crosses_text", "section_line_crosses_text",
            "dimension_text_inside_arrows", "dimension_cluster_too_dense",
            "dimension_overlaps_other_view", "dimension_text_unresolved_token",
            // leaders and redundancy
            "dimension_far_from_view", "dimension_leader_too_long", "dimension_duplicate_value",
            // notes and text
            "note_overlaps_view", "text_over_format", "text_crosses_border", "note_overlaps_note",
            // balloons
            "balloon_overlaps_table", "balloon_overlaps_balloon", "balloon_on_reference_view",
            "balloon_coverage_incomplete",
            // symbols
            "symbol_overlaps_symbol", "symbol_overlaps_dimension", "symbol_overlaps_note",
            "symbol_off_sheet", "symbol_unmeasured",
            // tables
            "table_off_sheet", "table_outside_safe_area", "bom_overlaps_title_block",
            // sections
            "section_artifacts_detached",
            // title block
            "title_block_field_unresolved", "title_block_filename_overflow",
            "material_cell_unresolved", "weight_cell_unresolved", "weight_unit_mismatch",
            "weight_without_evidence", "template_placeholder_unfilled", "sheet_scale_mismatch",
    };
}

/// <summary>
/// One number per concern, so a weak result says <i>which</i> part of the sheet is weak
/// instead of just "it did not pass".
/// </summary>
public sealed class LayoutScoreReport
{
    /// <summary>
    /// Composite and HasBlockingIssues are settable because Score fills them in after the
    /// components are built.
    /// </summary>
    public int Composite { get; set; }

    /// <summary>
    /// MinComponent covers these components except TitleBlock and DimensionCoverage, which have
    /// their own floors.
    /// </summary>
    public int ViewMargin { get; init; }
    public int ViewBalance { get; init; }
    public int AnnotationOverlap { get; init; }
    public int LeaderLength { get; init; }
    public int DimensionDensity { get; init; }
    public int SemanticRedundancy { get; init; }
    public int SectionOwnership { get; init; }
    public int TitleBlock { get; init; }
    public int DimensionCoverage { get; init; }

    /// <summary>
    /// How much of the sheet the views measurably cover, against a 6% share; 100 when no
    /// share was measured. Informational: it feeds neither the composite nor the floors.
    /// </summary>
    public int ViewLegibility { get; init; }

    /// <summary>
    /// A blocking layout issue caps the release regardless of the composite: a number is
    /// honest only if a drawing that fails a rule still cannot ship.
    /// </summary>
    public bool HasBlockingIssues { get; set; }

    /// <summary>The weakest single component — what the repair policy should address first.</summary>
    public int MinComponent => Math.Min(ViewMargin, Math.Min(ViewBalance,
        Math.Min(AnnotationOverlap, Math.Min(LeaderLength,
            Math.Min(DimensionDensity, Math.Min(SemanticRedundancy, SectionOwnership))))));

    /// <summary>
    /// The release threshold: a good composite, no blocking faults, and — the part that
    /// makes this stronger than a boolean on the way down — no single category allowed to
    /// collapse while the others compensate.
    /// </summary>
    public bool IsPassing =>
        Composite >= DrawingLayoutScore.PassingComposite &&
        !HasBlockingIssues &&
        MinComponent >= DrawingLayoutScore.ComponentFloor &&
        TitleBlock >= DrawingLayoutScore.TitleBlockFloor &&
        DimensionCoverage >= DrawingLayoutScore.CoverageFloor;

    public string Summarize()
    {
        var text = $"layout {Composite}/100 " +
                   $"(placement {Math.Min(ViewMargin, ViewBalance)}, " +
                   $"annotations {Math.Min(AnnotationOverlap, Math.Min(LeaderLength, DimensionDensity))}, " +
                   $"coverage {DimensionCoverage}" +
                   $", view legibility {ViewLegibility}" + $", sections {SectionOwnership}" + "; title block " + $"{TitleBlock} reported separately)";

        // The floor breakdown is added only when the composite and blocking checks pass, so the
        // listed floors are the whole reason the sheet failed.
        if (!IsPassing && Composite >= DrawingLayoutScore.PassingComposite && !HasBlockingIssues)
        {
            // A high composite that still fails is always a component below its floor.
            var floors = new System.Collections.Generic.List<string>();
            if (MinComponent < DrawingLayoutScore.ComponentFloor)
                floors.Add($"component {MinComponent}");
            if (TitleBlock < DrawingLayoutScore.TitleBlockFloor)
                floors.Add($"title block {TitleBlock}");
            if (DimensionCoverage < DrawingLayoutScore.CoverageFloor)
                floors.Add($"dimension coverage {DimensionCoverage} — the sheet does not dimension what it shows");
            text += " — NOT passing, below floor: " + string.Join(", ", floors);
        }

        return text;
    }
}
