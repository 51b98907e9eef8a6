namespace Vellafen.Drawings.Qa;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;

/// <summary>
/// The one release judgment an editing session and a verdict share. Export readiness is this, plus whatever the active session observed that a snapshot cannot carry, so a loop that wrote the sheet judges it by the same numbers a verdict later does.
/// </summary>
public sealed record DrawingReleaseAssessmentResult(
    DrawingQaReport PlanReport,
    LayoutScoreReport LayoutReport,
    DrawingQualityReport QualityReport,
    DrawingFidelityGrade FidelityGrade)
{
    /// <summary>The release-ready bar, every check passing at once.</summary>
    public bool ReleaseReady => PlanReport.Verified && LayoutReport.IsPassing && QualityReport.Releasable && FidelityGrade.ReleaseReady;

    /// <summary>The standard's judgment of the drawing, the score and the work it asks, or null where no standard governed the plan.</summary>
    public StandardJudgement? Judgement { get; init; }

    /// <summary>
    /// Only blocking fidelity findings stop release; non-blocking ones stay in the grade without
    /// reaching this list.
    /// </summary>
    public IReadOnlyList<string> ModelFidelityBlockers => FidelityGrade.Findings.Where(f => f.Blocking).Select(f => f.Message).ToList();

    public IReadOnlyList<string> NotReadyBecause
    {
        get
        {
            // Empty exactly when every check passes, so callers can test the list instead of
            // ReleaseReady.
            if (ReleaseReady)
            {
                return Array.Empty<string>();
            }

            var because = new List<string>();
            if (!PlanReport.Verified)
            {
                because.Add(PlanReport.Summarize());
            }
            if (!LayoutReport.IsPassing)
            {
                because.Add(LayoutReport.Summarize());
            }
            if (!QualityReport.Releasable)
            {
                because.Add($"professional drawing rubric {QualityReport.Score}/100, release checks not met");
            }
            // Fidelity blockers are listed one per finding rather than summarised, so each message
            // reaches the caller.
            because.AddRange(ModelFidelityBlockers);
            return because;
        }
    }
}

/// <summary>Computes the release judgment from a sheet, with or without the plan that required it and the model behind them.</summary>
public static class DrawingReleaseAssessment
{
    /// <summary>
    /// The standard's judgment of a drawing while nothing has changed the sheet since the plan that required it: the plan's own rules and checks, the live sheet's layout score, and whether the quality rubric's release checks are met.
    /// The model is optional: every one of its inputs lets a check refuse to grade, and without it the drawing is judged on what it contains rather than on what the part is.
    /// Where any of those cannot be met the result says so and why.
    /// </summary>
    public static DrawingReleaseAssessmentResult Evaluate(DrawingLayoutSnapshot snapshot, DrawingPlan? plan, ModelContextSummary? model, CompanyDrawingStandard? activeStandard = null, DrawingDocumentModel? drawn = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var standard = StandardThePlanWasDrawnTo(plan, activeStandard);
        var partType = PartTypeOf(snapshot, plan, model);
        // Without a plan, checks run on what the sheet itself contains instead of against planned
        // content.
        var plan_report = plan is null
            ? DrawingQaChecker.RunPlanIndependent(snapshot, standard, partType, model)
            : DrawingQaChecker.Run(plan, snapshot, standard, partType, model);
        // Assemblies are exempt from the dimension-count part of the layout score.
        var layout = DrawingLayoutScore.Score(snapshot, DimensionBudget(plan, standard), DimensionCoverageExpectation.Of(snapshot, plan, standard, model)?.Count, dimensionsBelongOnThisSheet: !AssemblyDrawingPolicy.Applies(partType));
        var quality = DrawingQualityRubric.Evaluate(new DrawingQualityInput
        {
            Snapshot = snapshot,
            ModelBoundingBoxMm = model?.BoundingBoxMm,
            SheetThicknessMm = model?.Inventory?.SheetThicknessMm,
            DocumentUnit = DrawingUnitOf(snapshot, model),
            SectionRequired = model?.HasInternalFeatures == true && plan?.Meta.LeavesOutASectionByChoice != true,
            ModelHasRevolvedGeometry = model?.Inventory?.HasRevolvedGeometry ?? false,
            ModelMaterial = model?.Material,
            ModelHasCircularFeatures = model is null ? null : HasCircularFeatures(model),
            Geometry = model?.Geometry,
            DrawingNumber = plan?.TitleBlock?.DrawingNumber,
            Title = plan?.TitleBlock?.Description,
            DraftingStandard = plan?.Meta.Standard ?? standard?.Common?.Standard?.Value?.ToString(),
            Requested = plan?.Requested ?? RequestedOutcome.Nothing,
            Standard = standard,
            PartType = partType,
            FollowedDimensionTextMm = DimensionTextMetrics.FollowedMm(plan, standard, drawn),
        });
        // Judgement is attached only when some standard governs, and it reuses the plan report's
        // results rather than rerunning checks.
        return new DrawingReleaseAssessmentResult(plan_report, layout, quality, DrawingModelFidelityGrader.Grade(snapshot, model, plan))
        {
            Judgement = standard is null
                ? null
                : new StandardJudgement(standard, partType, plan_report.Results),
        };
    }

    /// <summary>Which standard a plan was drawn to: the active, where the plan dates from that standard, and none where the standard has since changed.</summary>
    /// <remarks>
    /// A plan that names no standard is judged by the active one. A plan that names a different standard is judged by none.
    /// A plan that names the active standard and cites its sources is judged against the standard those sources identify.
    /// </remarks>
    public static CompanyDrawingStandard? StandardThePlanWasDrawnTo(DrawingPlan? plan, CompanyDrawingStandard? active)
    {
        // With no plan, no active standard, or a plan that names no standard id, the active
        // standard, possibly null, judges.
        if (plan is null || active is null || string.IsNullOrWhiteSpace(plan.Meta.StandardId))
        {
            return active;
        }

        // The ids are compared case-sensitively, so a plan naming another standard, or the same id
        // in other casing, is judged by none.
        if (!string.Equals(plan.Meta.StandardId, active.StandardId, StringComparison.Ordinal))
        {
            return null;
        }

        // A plan without fingerprints holds only while the standard has none either.
        if (plan.Meta.SourceReferenceFingerprints is not { Count: > 0 })
        {
            // A plan with no fingerprints keeps the active standard only while that standard has
            // none. Once the standard gains references, such a plan is judged by no standard.
            return active.ReferenceFingerprints.Count == 0 ? active : null;
        }

        return PlanningStandard.Judging(plan, active);
    }

    public static string PartTypeOf(DrawingLayoutSnapshot snapshot, DrawingPlan? plan, ModelContextSummary? model)
    {
        // Sheet metal wins over any document or planned type.
        if (model?.IsSheetMetal == true)
        {
            return "sheet_metal";
        }

        // The model's document type is trusted before the plan's, and an empty string counts as
        // absent.
        var modelType = model?.DocType;
        if (!string.IsNullOrEmpty(modelType))
        {
            return DrawingPartTypes.Normalize(modelType);
        }

        var plannedType = plan?.Meta.DrawingType;
        if (!string.IsNullOrEmpty(plannedType))
        {
            return DrawingPartTypes.Normalize(plannedType);
        }

        // A machined detail must never be mislabelled as an assembly solely because
        // the model context was missing. A sheet already carrying an assembly BOM is
        // the safest observable evidence for the assembly policy.
        return SheetCarriesABom(snapshot) ? "assembly" : "machined";
    }

    private static LinearUnitKind DrawingUnitOf(DrawingLayoutSnapshot snapshot, ModelContextSummary? model)
    {
        var onSheet = LinearUnitVocabulary.Canonical(snapshot.DocumentUnit);
        // The sheet's own unit decides; the model's unit is used only when the sheet's is
        // unrecognised.
        return onSheet is LinearUnitKind.Unknown ? LinearUnitVocabulary.Canonical(model?.LinearUnit) : onSheet;
    }

    private static bool SheetCarriesABom(DrawingLayoutSnapshot snapshot)
        => snapshot.Tables.Any(t => string.Equals(t.Type, "bom", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Budget precedence: the standard's dimension policy, then its observed per-view average, then
    /// the plan's positive cap, then 18.
    /// </summary>
    private static int DimensionBudget(DrawingPlan? plan, CompanyDrawingStandard? standard)
    {
        var perView = standard?.Common?.LayoutPolicy?.AvgDimensionsPerView;

        // The standard's dimension policy decides wherever one exists.
        if (standard?.Common?.DimensionPolicy is { } policy)
        {
            return AnnotationCapacityPolicy.LearnedPerViewBudget(policy, perView);
        }

        // Otherwise the standard's observed average per view.
        if (perView is > 0)
        {
            // Only a positive average counts; zero or a missing value falls through to the plan.
            return AnnotationCapacityPolicy.LearnedPerViewBudget(null, perView);
        }

        // Otherwise the plan's own cap, and a fixed default where it has none.
        if (plan?.AnnotationPolicy?.MaxDimsPerView is int fromPlan && fromPlan > 0)
        {
            return AnnotationCapacityPolicy.Ceiling(fromPlan);
        }
        // Reached when no standard budget applies and the plan's cap is missing, zero or negative.
        return 18;
    }

    /// <summary>
    /// Only flags set to true count, and only by substring, so a key such as "countersunkHole"
    /// matches "hole" regardless of case.
    /// </summary>
    private static bool HasCircularFeatures(ModelContextSummary model)
        => model.FeatureFlags.Any(pair => pair.Value && (pair.Key.Contains("hole", StringComparison.OrdinalIgnoreCase)
            || pair.Key.Contains("bore", StringComparison.OrdinalIgnoreCase)
            || pair.Key.Contains("circular", StringComparison.OrdinalIgnoreCase)
            || pair.Key.Contains("revolve", StringComparison.OrdinalIgnoreCase)));
}
