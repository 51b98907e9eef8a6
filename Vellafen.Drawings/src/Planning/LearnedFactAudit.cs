using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// What the learned standard knows that this plan has <b>not carried through</b> — compared with what
/// the generator <i>reads</i> from that standard, so a learned convention that can no longer reach the
/// drawing becomes a stated fact rather than a silently dropped one.
/// </summary>
/// <remarks>
/// A standard is only worth extracting if the generator acts on it, and the wiring between the two has to
/// be watched the day it's written — not assumed once and left to rot. Every fact the extractor adds to
/// <c>CompanyDrawingStandard</c> is already <i>merged</i> into <see cref="PartTypePolicies"/>; the failure
/// this catches is a convention the standard records that no policy ends up giving effect to, because
/// nothing compares the two at planning time.
/// </remarks>
public static class LearnedFactAudit
{

    /// <summary>
    /// A reference disclosing this share of its dimensions as hand-authored callouts that the plan cannot
    /// currently carry. Below this touching a handful of long runout/feature dimensions on every reference
    /// would call the criterion met — those callouts are drawing structure, not an author scattering them.
    /// </summary>
    private const double AuthoredDimensionDisclosureRatio = 0.25;

    public static IReadOnlyList<PlanValidationIssue> Find(
        CompanyDrawingStandard? standard,
        DrawingPlan? plan)
    {
        var findings = new List<PlanValidationIssue>();
        if (standard == null || plan == null) return findings;

        // A plan with no sheets audits against an empty view list, so the view-based checks report
        // every learned non-derived role as missing rather than skipping.
        var views = plan.Sheets?.SelectMany(sheet => sheet.Views).ToList()
                    ?? new List<DrawingViewSpec>();
        // Normalize may return null for an unknown drawing type; the null-forgiving operator
        // passes that straight to PoliciesFor, which then decides which rule applies.
        var policies = standard.PoliciesFor(DrawingPartTypes.Normalize(plan.Meta?.DrawingType)!);
        var partRule = policies.Rule;

        // Each audit appends independently and none returns early for the others, so the order
        // here is only the order findings are reported in.
        AuditDependentParents(findings, partRule, views);
        AuditMassConvention(findings, standard, plan);
        AuditProseOnlyConventions(findings, standard);
        AuditDimensionCounts(findings, policies);
        AuditPlannedViewRoles(findings, partRule, views);
        AuditAuthoredDimensions(findings, policies, plan);
        AuditMaterialRequirement(findings, standard, plan);
        AuditSheetFormat(findings, policies, plan);
        return findings;
    }

    /// <summary>
    /// Every reference of this part type states a material, so a drawing that will leave the title block's
    /// MATERIAL cell empty is saying something the company does not say — and the cell prints nothing at
    /// all, which reads as an unfinished drawing rather than as a known-empty field.
    /// </summary>
    private static void AuditMaterialRequirement(
        List<PlanValidationIssue> findings,
        CompanyDrawingStandard standard,
        DrawingPlan plan)
    {
        if (standard.Common?.Metadata?.MaterialRequired != true) return;
        if (!string.IsNullOrWhiteSpace(plan.TitleBlock?.Material)) return;

        findings.Add(Warning("LearnedMaterialMissingFromModel",
            "Every reference states a material, but this model carries none — the title block's MATERIAL "
            + "cell will print blank. Set the model's material; no value is ever invented for it.",
            relatedField: "common.metadata.materialRequired"));
    }

    /// <summary>
    /// A learned standard describes a company's own sheet format, whose border and title block are not
    /// the house format's. Drawn on the house format instead, the reference's learned title-block fields land
    /// on the wrong cells — the sheet reads as filled in while the company's title block above it is
    /// empty. Says what needs uploading, so the drawing can be reissued rather than trusted.
    /// </summary>
    private static void AuditSheetFormat(
        List<PlanValidationIssue> findings,
        PartTypePolicies policies,
        DrawingPlan plan)
    {
        var sheetFormat = TemplateSelectionPolicy.NameKey(policies.Layout?.TemplateName);
        if (sheetFormat == null) return;
        // A plan already on the learned sheet format has nothing to disclose; the name key
        // comparison tolerates path and extension differences that a raw string compare would not.
        if (TemplateSelectionPolicy.SameTemplate(sheetFormat, plan.Meta?.TemplatePath)) return;
        // A bespoke sheet format whose template was uploaded carries its own title-block layout — the
        // learned sheet format's cells don't apply to it, so this isn't a gap to disclose.
        if (plan.CarriesTheReferencesFormat) return;
        // When the template tier itself chose this template, the mismatch was deliberate, so it is
        // not reported as a missing upload.
        if (TemplateTier.IsTheChosenTemplate(plan)) return;

        findings.Add(Warning("LearnedSheetFormatNotUploaded",
            $"The references are drawn on sheet format '{sheetFormat}', which this drawing is not using — its "
            + $"border and title block will not be the company's. Upload that sheet format to close this.",
            relatedField: "layout.templateName"));
    }

    /// <summary>
    /// A view the standard cuts from another costs capacity on that other view before a line is placed
    /// there, so the budget charges it — and the views are then given in dependency order, so the cut is
    /// seated with a parent it can hang from. But <see cref="DependentViewPlanner"/> decides which parent
    /// a planned view actually hangs from, and when the plan's parent disagrees with the standard's the
    /// cut is taken on the wrong view: the sheet draws a section the reference takes from somewhere else.
    /// </summary>
    private static void AuditDependentParents(
        List<PlanValidationIssue> findings,
        PartTypeRule? partRule,
        List<DrawingViewSpec> views)
    {
        var learnedViews = partRule?.Layout?.Views;
        if (learnedViews == null) return;

        foreach (var learned in learnedViews)
        {
            if (string.IsNullOrWhiteSpace(learned.RelativeTo)) continue;
            // Only derived views have a parent to disagree about; base and orientation views are
            // checked by AuditPlannedViewRoles instead.
            if (learned.Role is not ("section" or "detail" or "auxiliary")) continue;

            // "below front", "right_of top" — the last token names the parent the reference
            // took this view from.
            var parentRole = learned.RelativeTo.Split(' ').Last().Trim();
            if (parentRole.Length == 0) continue;

            // Only the first planned view of this kind is checked, so a second section in the plan
            // with a wrong parent goes unreported.
            var planned = views.FirstOrDefault(v =>
                string.Equals(v.Kind, learned.Role, StringComparison.OrdinalIgnoreCase));
            if (planned == null) continue;

            var plannedParent = views.FirstOrDefault(v =>
                string.Equals(v.Id, planned.ParentViewId, StringComparison.OrdinalIgnoreCase));
            // A planned view with no parent, or a parent id not found among the views, resolves to
            // null and is always reported.
            if (ParentMatchesLearnedRole(plannedParent, parentRole)) continue;

            findings.Add(Warning("LearnedViewParentNotApplied",
                $"The standard cuts '{learned.Role}' from '{parentRole}', but the plan parents it to " +
                $"'{plannedParent?.Kind ?? planned.ParentViewId ?? "nothing"}' — the cut will be taken on a " +
                $"different view than the reference takes it on.",
                relatedViewId: planned.Id, relatedField: "layout.views.relativeTo"));
        }
    }

    /// <summary>
    /// Parented only to the drawing's <i>model</i> view, while the standard derives it from
    /// <i>another orientation view</i>. That pair is interchangeable — the first drawn is the base
    /// view, the rest are projected from it — so requiring a literal role match here would call the
    /// criterion unmet on the one thing the plan and the reference agree on.
    /// </summary>
    private static bool ParentMatchesLearnedRole(DrawingViewSpec? parent, string learnedParentRole)
    {
        if (parent == null) return false;
        // An exact role match is accepted before the orientation equivalence, so two
        // non-orientation roles must agree literally.
        if (string.Equals(parent.Kind, learnedParentRole, StringComparison.OrdinalIgnoreCase)) return true;
        return AnnotationCapacityPolicy.IsProjectedOrientation(learnedParentRole)
               && AnnotationCapacityPolicy.IsProjectedOrientation(parent.Kind);
    }

    /// <summary>
    /// The references show weight as a sheet note rather than as a sheet-level form field. When the
    /// standard records that, the generator should draw the mass note — its absence is reported so a
    /// reverted plan cannot look complete.
    /// </summary>
    private static void AuditMassConvention(
        List<PlanValidationIssue> findings,
        CompanyDrawingStandard standard,
        DrawingPlan plan)
    {
        if (!string.Equals(standard.Common?.Metadata?.MassDestination, "note", StringComparison.OrdinalIgnoreCase))
            return;

        // A note counts as carrying mass if its text contains "weight" or "mass" anywhere,
        // case-insensitively; a note that merely mentions those words therefore also satisfies the
        // check.
        var plannedToCarry = plan.AnnotationPolicy?.CustomNotes?.Any(note =>
            (note.Text ?? "").IndexOf("weight", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (note.Text ?? "").IndexOf("mass", StringComparison.OrdinalIgnoreCase) >= 0) == true;
        if (plannedToCarry) return;

        findings.Add(Warning("LearnedMassConventionNotApplied",
            "The standard shows weight as a sheet note, but this plan carries no weight note — the drawing "
            + "will be missing a field the reference always displays.",
            relatedField: "common.metadata.massDestination"));
    }

    /// <summary>
    /// Conventions such as the mass destination or the linear unit may be extracted as prose only, so the
    /// generator has nothing structured to act on. A convention is only fully felt when both ends are wired.
    /// </summary>
    private static readonly (string Prefix, string WiredField, Func<CompanyDrawingStandard, bool> SetInStandard)[]
        ProseBackedConventions =
        [
            ("mass.", "common.metadata.massDestination",
                standard => !string.IsNullOrEmpty(standard.Common?.Metadata?.MassDestination)),
            ("units", "common.metadata.linearUnit",
                standard => !string.IsNullOrEmpty(standard.Common?.Metadata?.LinearUnit))
        ];

    private static void AuditProseOnlyConventions(List<PlanValidationIssue> findings, CompanyDrawingStandard standard)
    {
        // Null pattern lists, null item lists and null or empty keys are all dropped, so a
        // standard with no learned keys produces no prose findings.
        var learnedKeys = (standard.SourcePatterns ?? [])
            .SelectMany(pattern => pattern.Items ?? [])
            .Select(item => item.Key ?? "")
            .Where(key => key.Length > 0)
            .ToList();
        if (learnedKeys.Count == 0) return;

        foreach (var (prefix, wiredField, isSetInStandard) in ProseBackedConventions)
        {
            // Only the first key with a given prefix is named in the message, so each convention
            // is reported at most once however many prose keys match it.
            var learned = learnedKeys.FirstOrDefault(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            // The finding fires only when prose was learned and the structured field is still
            // empty; a set field with no prose key stays silent.
            if (learned != null && !isSetInStandard(standard))
            {
                findings.Add(Warning("LearnedConventionNotStructured",
                    $"'{learned}' was learned from the references but only as prose — '{wiredField}' is unset, so " +
                    $"the generator cannot act on it. Re-learn the standard once the extractor records it.",
                    relatedField: wiredField));
            }
        }
    }

    /// <summary>
    /// The views rule learns average dimension counts per role, and pruning decisions already test
    /// "below the learned average" — but nothing gave a view *more* than the flat default budget, so
    /// dimension-heavy sheets (dimension-heavy sheets want considerably more) came out sparse whatever
    /// the reference did. Applied when there are enough references to trust each role's
    /// mean as a property of the design rather than of the sample.
    /// </summary>
    private static void AuditDimensionCounts(List<PlanValidationIssue> findings, PartTypePolicies policies)
    {
        var byRole = policies.Dimensions?.ByViewRole?.Where(rule => rule.AvgCount > 0).ToList();
        if (byRole == null || byRole.Count == 0) return;
        // Any trusted per-role rule means the per-role counts are acted on, so the warning is only
        // for the case where none reached the trust threshold.
        if (AnnotationCapacityPolicy.TrustedRules(policies.Dimensions).Count > 0) return;

        var average = policies.Layout?.AvgDimensionsPerView;
        // A learned sheet-wide average of zero or less, or none at all, is treated as absent, and
        // the message says the flat default budget applies.
        var applied = average is > 0
            ? $"so every view is budgeted at the {average:0.#} dimension(s) per view the references " +
              $"average, rather than per role"
            : "so every view falls back to the default budget";
        findings.Add(Warning("LearnedDimensionCountsNotApplied",
            $"The references show how many dimensions {byRole.Count} view role(s) carry, but the evidence is " +
            $"too thin to act on (fewer than 3 references), " +
            $"{applied} — dimensions may not land where the reference puts them. " +
            $"Learn more references of this part type to close this.",
            relatedField: "dimensions.byViewRole"));
    }

    private static void AuditPlannedViewRoles(
        List<PlanValidationIssue> findings,
        PartTypeRule? partRule,
        List<DrawingViewSpec> views)
    {
        var learnedViews = partRule?.Layout?.Views;
        if (learnedViews == null) return;

        foreach (var learned in learnedViews)
        {
            if (string.IsNullOrWhiteSpace(learned.Role)) continue;
            // Learned views without at least an x and y centre are skipped, so a view the
            // references never placed cannot be demanded of the plan.
            if (learned.NormalizedCenter == null || learned.NormalizedCenter.Length < 2) continue;
            // Section/detail/auxiliary sheets are derived from a parent; their presence is a judgement call.
            if (learned.Role is "section" or "detail" or "auxiliary") continue;

            if (views.Any(v => string.Equals(v.Kind, learned.Role, StringComparison.OrdinalIgnoreCase))) continue;

            // Orientation views stand in for one another: a plan drawing any of them still reads as the
            // reference — guard against false noise.
            if (AnnotationCapacityPolicy.IsProjectedOrientation(learned.Role)
                && views.Any(v => AnnotationCapacityPolicy.IsProjectedOrientation(v.Kind)))
                continue;

            findings.Add(Warning("LearnedViewRoleNotPlanned",
                $"The standard places a '{learned.Role}' view, but this plan has none — the sheet will not match " +
                $"the reference's view set.",
                relatedField: "layout.views.role"));
        }
    }

    /// <summary>
    /// Every reference discloses its dimensions, but the source session's knowledge engine is the
    /// <em>typical</em> section's — so the confirmed breakdown says where most dimensions live, and not
    /// that most of a sheet's dimensions are authored on the drawing rather than in the model. A standard
    /// that says so while the plan only imports model dimensions describes a drawing this engine cannot
    /// reproduce, and the dimensions those callouts carried are simply absent.
    /// </summary>
    private static void AuditAuthoredDimensions(
        List<PlanValidationIssue> findings,
        PartTypePolicies policies,
        DrawingPlan plan)
    {
        var authored = policies.Dimensions?.ReferenceDimensionRatio;
        // The ratio must strictly exceed 0.25; exactly a quarter authored on the drawing is not
        // disclosed.
        if (authored is not { } ratio || ratio <= AuthoredDimensionDisclosureRatio) return;

        var imports = plan.AnnotationPolicy?.ImportModelDimensions == true;
        // A plan that does not import model dimensions is not warned, since it makes no claim that
        // model dimensions cover the sheet.
        if (!imports) return;

        findings.Add(Warning("AuthoredDimensionsNotReproduced",
            $"{ratio * 100:0}% of the reference's dimensions were created on the drawing rather than in the " +
            $"model. This plan only imports model dimensions, so those callouts will be absent and the views " +
            $"that carried them will look under-dimensioned.",
            relatedField: "dimensions.referenceDimensionRatio"));
    }

    private static PlanValidationIssue Warning(
        string code,
        string message,
        string? relatedViewId = null,
        string? relatedField = null)
    {
        return new PlanValidationIssue
        {
            Code = code,
            Severity = "warning",
            Message = message,
            RelatedViewId = relatedViewId,
            RelatedField = relatedField,
        };
    }
}
