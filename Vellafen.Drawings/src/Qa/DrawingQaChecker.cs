using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Qa
{
    /// <summary>
    /// Runtime QA engine: runs the plan's <c>qa_checks</c> against the post-execution
    /// layout snapshot and returns a report.
    /// </summary>
    public static class DrawingQaChecker
    {
        /// <summary>
        /// The token dropped from a title-block field key to reduce a date field to its
        /// approval stem.
        /// </summary>
        private const string ApprovalDateStemToken = "DATE";

        /// <summary>
        /// The trailing "by" every signature-line field ends with. Stripped once, as a suffix,
        /// to reduce an approver field to its approval stem.
        /// </summary>
        private const string ApprovalBylineStemToken = "BY";

        /// <summary>
        /// The note the drafting-compliance floor writes beside every result it left
        /// unmeasured.
        /// </summary>
        private const string UnmeasuredMarker = " — NOT verified, not a pass";

        /// <summary>
        /// The check's answer when the model makes no flat pattern at all.
        /// </summary>
        private const string NoFlatPatternToDraw = "not applicable (the part makes no flat pattern)";

        /// <summary>
        /// Executes the plan's qa_checks list against the layout snapshot and returns a report.
        /// Each check is evaluated using current layout data where possible; unsupported or
        /// indeterminate checks remain <c>Unmeasured</c>.
        /// </summary>
        public static DrawingQaReport Run(
            DrawingPlan plan,
            DrawingLayoutSnapshot snapshot,
            CompanyDrawingStandard standard = null,
            string partType = null,
            ModelContextSummary model = null)
        {
            if (plan == null)
                throw new System.ArgumentNullException("plan");
            if (snapshot == null)
                throw new System.ArgumentNullException("snapshot");

            // An explicit part type overrides the plan's drawing type. Both runs hand the same
            // normalized kind to the conformance checks and to the type scope.
            string partKind = DrawingPartTypes.Normalize(partType ?? plan.Meta.DrawingType);

            var report = new DrawingQaReport();

            // Duplicate check ids are run once, matched case-insensitively, so "HasBom" and
            // "hasbom" in the plan give one result, from the first spelling.
            foreach (string checkId in System.Linq.Enumerable.Distinct(plan.QaChecks, System.StringComparer.OrdinalIgnoreCase))
            {
                var result = Evaluate(checkId, plan, snapshot, model);
                report.Results.Add(result);
            }

            // Order matters: the layout gate adds its result outright, while the floors after it
            // only add a check the report doesn't yet hold. A plan-driven result for the same id
            // therefore always wins over a floor.
            AddLayoutErrorGate(snapshot, report);
            AddDraftingComplianceFloor(snapshot, standard, plan, report);
            AddStandardConformance(snapshot, standard, partKind, plan, report);
            AddDimensionCoverageFloor(snapshot, plan, standard, model, report);

            // Last, so the gates above judge the part on its own terms and drop out here together.
            DrawingTypeScope.Apply(report, partKind);

            return report;
        }

        /// <summary>
        /// Runs the checks that need no plan: view presence, title block, overall dimensions,
        /// material, the BOM and balloons when a BOM table is on the sheet, the flat pattern for
        /// sheet-metal parts, the standard's notes and projection, and the same floors
        /// <see cref="Run"/> adds.
        /// </summary>
        public static DrawingQaReport RunPlanIndependent(
            DrawingLayoutSnapshot snapshot,
            CompanyDrawingStandard standard = null,
            string partType = null,
            ModelContextSummary model = null)
        {
            if (snapshot == null)
                throw new System.ArgumentNullException("snapshot");

            string partKind = DrawingPartTypes.Normalize(partType);
            bool isSheetMetal = partKind == "sheet_metal";

            var report = new DrawingQaReport();
            report.Results.Add(EvaluateViewPresence(snapshot));
            report.Results.Add(EvaluateHasTitleBlock(snapshot));
            report.Results.Add(EvaluateHasOverallDimensions(snapshot, null));
            report.Results.Add(EvaluateMustHaveMaterial(snapshot, model));

            // The BOM and balloon checks only run when a BOM table is on the sheet. A part drawing
            // without one reports neither, where Run would fail HasBom when the plan asks for it.
            if (snapshot.Tables.Any(t => string.Equals(t.Type, "bom", System.StringComparison.OrdinalIgnoreCase)))
            {
                report.Results.Add(EvaluateHasBom(snapshot));
                report.Results.Add(EvaluateHasBalloons(snapshot));
            }

            if (isSheetMetal)
            {
                // With no model read, the part is taken to make a flat pattern, so the view is
                // still demanded. Only a model that says it makes none turns the check into a
                // not-applicable pass.
                report.Results.Add(model?.MakesAFlatPattern ?? true
                    ? EvaluateSheetMetalFlatPatternHonesty(snapshot)
                    : Result("SheetMetalMustHaveFlatPattern", true, NoFlatPatternToDraw));
            }

            report.Results.Add(StandardConformanceChecks.Notes(snapshot, standard));
            report.Results.Add(StandardConformanceChecks.Projection(snapshot, standard));

            AddLayoutErrorGate(snapshot, report);
            // The floors get a null plan here, so tolerance and coverage expectations rest on the
            // standard and the model alone.
            AddDraftingComplianceFloor(snapshot, standard, null, report);
            AddStandardConformance(snapshot, standard, partKind, null, report);
            AddDimensionCoverageFloor(snapshot, null, standard, model, report);

            DrawingTypeScope.Apply(report, partKind);

            return report;
        }

        /// <summary>
        /// Evaluates the company standard's conformance checks and adds their results to the
        /// report.
        /// </summary>
        /// <remarks>
        /// Additive like <see cref="AddDimensionCoverageFloor"/>: a check already reported
        /// keeps its result.
        /// </remarks>
        private static void AddStandardConformance(
            DrawingLayoutSnapshot snapshot,
            CompanyDrawingStandard standard,
            string partType,
            DrawingPlan plan,
            DrawingQaReport report)
        {
            // No standard — nothing to conform to.
            if (standard == null)
            {
                return;
            }
            foreach (var result in StandardConformanceChecks.For(snapshot, standard, partType, plan))
            {
                Adopt(report, result);
            }
        }

        /// <summary>
        /// Adds the result unless the report already holds a result for the same check.
        /// </summary>
        private static void Adopt(DrawingQaReport report, DrawingQaResult result)
        {
            // Check ids compare case-insensitively, so an adopted result never duplicates one
            // already in the report under different casing.
            if (report.Results.Any(existing =>
                    string.Equals(existing.CheckId, result.CheckId, System.StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            report.Results.Add(result);
        }

        /// <summary>
        /// Adds <c>NotUnderDimensioned</c> when the sheet carries markedly fewer dimensions than
        /// expected. <see cref="DimensionCoverageExpectation"/> owns the expectation and the
        /// floor; the adoption rule (additive — an existing result wins) stays here.
        /// </summary>
        private static void AddDimensionCoverageFloor(
            DrawingLayoutSnapshot snapshot,
            DrawingPlan plan,
            CompanyDrawingStandard standard,
            ModelContextSummary model,
            DrawingQaReport report)
        {
            // A null expectation means nothing implies a dimension count, and the check is left
            // out altogether rather than skipped.
            if (DimensionCoverageExpectation.Of(snapshot, plan, standard, model) is not
                { } expected)
            {
                return;
            }
            // Below four expected dimensions the floor can't tell a sparse drawing from a complete
            // one, so the check is skipped, and the skip too stays out when a result already
            // exists.
            if (expected.Count < 4)
            {
                // Too few to judge by; the skip says why.
                Adopt(report, Skipped(
                    "NotUnderDimensioned",
                    $"{expected.Source} imply only {expected.Count} dimension(s) — " +
                    "too few to judge coverage by"));
                return;
            }
            var floor = DimensionCoverageExpectation.Floor(expected.Count);
            var count = snapshot.Dimensions.Count;
            // Example: if the model implies 20 dimensions and Floor(20) returns some threshold, a
            // sheet with fewer dimensions than that threshold fails. Reaching the floor passes
            // even when the sheet has fewer than 20.
            Adopt(report, Result(
                "NotUnderDimensioned",
                count >= floor,
                count >= floor
                    ? $"{count} dimension(s) on the sheet against the {expected.Count} {expected.Source} imply"
                    : $"{count} dimension(s) on the sheet — {expected.Source} imply about {expected.Count}, " +
                      $"and fewer than {floor} is not a dimensioned drawing"));
        }

        /// <summary>
        /// Every stamped approval date in the title block that no one signed.
        /// </summary>
        /// <remarks>
        /// A date is unsigned when no approver field whose stem pairs with the date's stem
        /// holds a value. Only approval sign-off fields are considered; the approver is the
        /// first pairing cell, or <c>null</c> when the sheet has none.
        /// </remarks>
        public static IReadOnlyList<UnsignedApproval> UnsignedApprovals(DrawingLayoutSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new System.ArgumentNullException("snapshot");
            }
            // These are the approver cells: sign-off fields that aren't dates. Empty values are
            // kept here so that a blank cell can still be named as the one missing a signature.
            var title = snapshot.TitleBlock
                .Where(field => TitleBlockFieldNormalizer.IsApprovalSignoffField(field.Name) &&
                    !TitleBlockFieldNormalizer.IsDateField(field.Name))
                .ToList();
            var unsigned = new List<UnsignedApproval>();
            // Only dates with a value count. An unstamped date with a blank approver isn't an
            // unsigned approval.
            foreach (var date in snapshot.TitleBlock.Where(field =>
                !string.IsNullOrWhiteSpace(field.Value) &&
                TitleBlockFieldNormalizer.IsApprovalSignoffField(field.Name) &&
                TitleBlockFieldNormalizer.IsDateField(field.Name)))
            {
                var stem = ApprovalStem(date.Name);
                // Several approver cells can pair with one date. Any one of them holding a value
                // signs the date.
                var cells = title.Where(cell => StemsPair(ApprovalStem(cell.Name), stem)).ToList();
                if (cells.Any(cell => !string.IsNullOrWhiteSpace(cell.Value)))
                {
                    continue;
                }
                // A null approver field means no approver cell on the sheet pairs with this date's
                // stem.
                unsigned.Add(new UnsignedApproval(date.Name, cells.FirstOrDefault()?.Name));
            }
            return unsigned;
        }

        /// <summary>
        /// One line naming an unsigned date — the field and whose blank cell carries it.
        /// </summary>
        public static string DescribeUnsignedApproval(UnsignedApproval approval)
        {
            return approval.ApproverField is null
                ? $"{approval.DateField} (no approver cell on the sheet)"
                : $"{approval.DateField} ({approval.ApproverField} is blank)";
        }

        private static string TitleBlockFieldKey(string field)
        {
            return TitleBlockFieldNormalizer.CanonicalFieldKey(field);
        }

        /// <summary>
        /// The canonical field key with the field words dropped: letters and digits only, the
        /// date token removed, and the byline token stripped once, only as a suffix.
        /// </summary>
        private static string ApprovalStem(string field)
        {
            // The date token is removed wherever it occurs in the key, not just at an end. The
            // byline token is then stripped once and only as a suffix, so a stem that merely
            // contains it keeps it.
            string lettering = new string(TitleBlockFieldKey(field).Where(char.IsLetterOrDigit).ToArray());
            string token = lettering.Replace(ApprovalDateStemToken, string.Empty, System.StringComparison.Ordinal);
            return token.EndsWith(ApprovalBylineStemToken, System.StringComparison.Ordinal)
                ? token[..^ApprovalBylineStemToken.Length]
                : token;
        }

        /// <summary>
        /// Two approval stems may share a sign-off: both non-empty and one prefixing the
        /// other, in either direction.
        /// </summary>
        private static bool StemsPair(string approverStem, string dateStem)
        {
            // Empty stems never pair, so a field whose key is nothing but the date or byline token
            // can't match every other field through an empty prefix.
            return approverStem.Length > 0 && dateStem.Length > 0 &&
                (approverStem.StartsWith(dateStem, System.StringComparison.Ordinal) ||
                    dateStem.StartsWith(approverStem, System.StringComparison.Ordinal));
        }

        /// <summary>
        /// A check that ran and had nothing to say — distinct from a pass (it judged
        /// something and found it true) and from <c>Unmeasured</c> (it could not be judged).
        /// </summary>
        private static DrawingQaResult Skipped(string checkId, string detail)
        {
            return DrawingQaResult.Skipped(checkId, detail);
        }

        private static DrawingQaResult Unmeasured(string checkId, string detail)
        {
            return DrawingQaResult.Unmeasured(checkId, detail);
        }

        private static void AddLayoutErrorGate(DrawingLayoutSnapshot snapshot, DrawingQaReport report)
        {
            // Only release-blocking issues count. Warnings in the snapshot add no result here.
            int errorCount = snapshot.Issues.Count(DrawingLayoutScore.IsReleaseBlocking);
            // A sound sheet is silent — no check entry at all.
            if (errorCount > 0)
            {
                report.Results.Add(new DrawingQaResult
                {
                    CheckId = "NoLayoutErrors",
                    Status = QaStatus.Fail,
                    Detail = $"{errorCount} layout error(s) detected — see snapshot issues",
                });
            }
        }

        /// <summary>
        /// The drafting-compliance floor: <c>NoUnsignedApprovals</c>,
        /// <c>NoTemplatePlaceholders</c> and the general-tolerance check, judged from the
        /// layout snapshot, added after the plan-driven checks and additively: a check the
        /// report already holds keeps its own result. Unmeasured where the snapshot cannot
        /// settle the question, never a pass.
        /// </summary>
        private static void AddDraftingComplianceFloor(
            DrawingLayoutSnapshot snapshot,
            CompanyDrawingStandard standard,
            DrawingPlan plan,
            DrawingQaReport report)
        {
            void Floor(string checkId, QaStatus status, string detail)
            {
                // This is the same additive rule as Adopt. Floor results never replace a
                // plan-driven result for the same id.
                if (report.Results.Any(r => string.Equals(r.CheckId, checkId, System.StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                report.Results.Add(new DrawingQaResult { CheckId = checkId, Status = status, Detail = detail });
            }

            // No title-block state read back: the approval floor is indeterminate, not a pass.
            if (snapshot.TitleBlock.Count == 0)
            {
                Floor(
                    "NoUnsignedApprovals",
                    QaStatus.Unmeasured,
                    "no title-block state could be read from this sheet, so approval sign-off could not be judged" + UnmeasuredMarker);
            }
            else
            {
                var unsigned = UnsignedApprovals(snapshot);
                Floor(
                    "NoUnsignedApprovals",
                    unsigned.Count == 0 ? QaStatus.Pass : QaStatus.Fail,
                    unsigned.Count == 0
                        ? "no approval date is stamped without an approver"
                        : $"{unsigned.Count} approval date(s) stamped with no approver: " +
                            string.Join(", ", unsigned.Select(DescribeUnsignedApproval)));
            }

            if (snapshot.Notes.Count == 0)
            {
                // No notes read back means there is nothing to judge either floor against:
                // "no placeholder found" from zero notes would be a pass claim the snapshot
                // cannot back.
                Floor("NoTemplatePlaceholders", QaStatus.Unmeasured, "no notes could be read from this sheet, so placeholder text could not be judged" + UnmeasuredMarker);
                Floor("HasGeneralTolerances", QaStatus.Unmeasured, "no notes could be read from this sheet, so the tolerance block could not be judged" + UnmeasuredMarker);
                // This returns before the tolerance check runs, so the general-tolerance check is
                // never evaluated against a sheet with no notes read back.
                return;
            }

            // The match is case-insensitive and counts notes, not occurrences. A note holding two
            // placeholders counts once.
            int placeholders = snapshot.Notes.Count(n =>
                !string.IsNullOrEmpty(n.Text) &&
                n.Text.IndexOf("<INSERT", System.StringComparison.OrdinalIgnoreCase) >= 0);
            Floor(
                "NoTemplatePlaceholders",
                placeholders == 0 ? QaStatus.Pass : QaStatus.Fail,
                placeholders == 0
                    ? "no template placeholder text on the sheet"
                    : $"{placeholders} note(s) still show '<INSERT …>' placeholder text");

            // The tolerance block is judged by StandardConformanceChecks.GeneralTolerances.
            var tolerances = StandardConformanceChecks.GeneralTolerances(snapshot, standard, plan);
            Floor(tolerances.CheckId, tolerances.Status, tolerances.Detail);
        }

        private static DrawingQaResult Evaluate(
            string checkId,
            DrawingPlan plan,
            DrawingLayoutSnapshot snapshot,
            ModelContextSummary model)
        {
            // Ids are trimmed and lower-cased before matching, so the plan's casing and stray
            // whitespace don't matter.
            switch (checkId.Trim().ToLowerInvariant())
            {
                case "hassectionview":
                    return EvaluateHasSectionView(snapshot);
                case "hasflatpattern":
                    return EvaluateHasFlatPattern(snapshot);
                case "hastitleblock":
                    return EvaluateHasTitleBlock(snapshot);
                case "hasoveralldimensions":
                    // The wanted envelope comes from the plan and the model's round-face axes.
                    // With no model geometry it may be empty, which drops back to the
                    // any-linear-dimension rule.
                    return EvaluateHasOverallDimensions(snapshot, OverallSizesWanted.Asked(plan, RoundFaceAxes.Of(model?.Geometry)));
                case "viewcountinrange":
                {
                    // This sheet's own planned views, not the whole package's.
                    var scope = PlanSheetScoping.ForSnapshot(plan, snapshot);
                    // When the sheet can't be matched to a planned sheet the check fails, not
                    // Unmeasured.
                    if (!scope.Identified)
                    {
                        return Result(checkId, false, scope.CouldNotIdentify);
                    }
                    var plannedViews = scope.Views;
                    int plannedTotal = plannedViews.Count;
                    int required = plannedViews.Count(v => v.Required);
                    int placed = snapshot.Views.Count;
                    // Example: 4 planned views with 2 required passes for 2 to 7 placed views. Up
                    // to three views beyond the plan are tolerated, and fewer than the required
                    // count fails.
                    bool pass = placed >= required && placed <= plannedTotal + 3;
                    return Result(checkId, pass,
                        $"sheet '{scope.ResolvedSheetName}': {placed} view(s) vs {plannedTotal} planned " +
                        $"({required} required)");
                }
                case "hasbom":
                    return EvaluateHasBom(snapshot);
                case "hasballoons":
                    return EvaluateHasBalloons(snapshot);
                case "musthavematerial":
                    // This overload ignores the model, so a plan-driven material check never comes
                    // out Unmeasured.
                    return EvaluateMustHaveMaterial(snapshot);
                case "musthavestandardnotes":
                {
                    var required = (plan.AnnotationPolicy?.CustomNotes ?? new List<PlannedNote>())
                        .Where(n => !string.IsNullOrWhiteSpace(n.Text))
                        .Select(n => n.Text)
                        .ToList();
                    if (required.Count == 0)
                    {
                        return Result(checkId, true, "no standard notes planned for this archetype");
                    }
                    var missing = MissingNotes(required, snapshot);
                    return Result(checkId, missing.Count == 0,
                        missing.Count == 0
                            ? $"all {required.Count} standard note(s) present"
                            : "missing standard note(s): " + string.Join(" | ", missing.Select(DrawingText.Quote)));
                }
                case "sheetmetalmusthaveflatpattern":
                {
                    // The check applies to a sheet-metal drawing type or to any plan that requires
                    // a flat pattern. Otherwise it passes as not applicable.
                    if (!string.Equals(plan.Meta.DrawingType, "sheet_metal_part", System.StringComparison.OrdinalIgnoreCase) &&
                        !plan.Meta.RequiresFlatPattern)
                    {
                        return Result(checkId, true, "not applicable (not a sheet-metal drawing)");
                    }
                    if (!plan.Meta.ModelMakesAFlatPattern)
                    {
                        return Result(checkId, true, NoFlatPatternToDraw);
                    }
                    return EvaluateSheetMetalFlatPatternHonesty(snapshot);
                }
                case "hasfeaturecallouts":
                {
                    var plannedCallouts = plan.Sheets
                        .SelectMany(sheet => sheet.Views)
                        .SelectMany(view => view.FeatureCallouts ?? new List<PlannedViewCallout>())
                        .ToList();
                    if (plannedCallouts.Count == 0)
                    {
                        return Result(checkId, true, "no feature callouts planned");
                    }
                    var flaggedCallouts = plannedCallouts.Where(callout => callout.Flagged).ToList();
                    // Withheld callouts fail the check before the sheet is searched, even if
                    // matching text happens to be present.
                    if (flaggedCallouts.Count > 0)
                    {
                        return Result(checkId, false,
                            $"{flaggedCallouts.Count} callout(s) were withheld from the sheet because nothing in the model names " +
                            "the pattern they should caption — name the pattern feature in the model and regenerate");
                    }
                    var missing = MissingNotes(plannedCallouts.Select(c => c.Text), snapshot);
                    return Result(checkId, missing.Count == 0,
                        missing.Count == 0
                            ? $"all {plannedCallouts.Count} feature callout(s) present"
                            : "missing feature callout(s): " + string.Join(" | ", missing.Select(DrawingText.Quote)));
                }
                case "machinedinternalmusthavesection":
                {
                    // Both must hold, a machined part and a required section, or the check passes
                    // as not applicable.
                    if (!string.Equals(plan.Meta.DrawingType, "machined_part", System.StringComparison.OrdinalIgnoreCase) ||
                        !plan.Meta.RequiresSectionView)
                    {
                        return Result(checkId, true, "not applicable (no internal-feature section requirement)");
                    }
                    bool hasSection = snapshot.Views.Any(v =>
                        string.Equals(v.Type, "section", System.StringComparison.OrdinalIgnoreCase));
                    return Result(checkId, hasSection,
                        hasSection
                            ? "section view present for internal features"
                            : "internal features require a section view but none exists");
                }
                default:
                    // A check id this client cannot evaluate is indeterminate, not a pass.
                    return Unmeasured(checkId,
                        "unknown check id — this client cannot evaluate it (newer standard than this client?)");
            }
        }

        /// <summary>
        /// The required texts not found among the sheet's notes. Both sides are normalized by
        /// <see cref="SheetFormatNoteDeduper"/>; a required text counts as present when a sheet
        /// note contains it, or when a sheet note of at least 12 characters is contained in it.
        /// A trailing "..." on a read-back note is ignored.
        /// </summary>
        public static List<string> MissingNotes(IEnumerable<string> requiredTexts, DrawingLayoutSnapshot snapshot)
        {
            var onSheet = snapshot.Notes
                .Select(n => SheetFormatNoteDeduper.Normalize(WithoutSnapshotEllipsis(n.Text)))
                .Where(t => t.Length > 0)
                .ToList();
            return requiredTexts.Where(text =>
            {
                var key = SheetFormatNoteDeduper.Normalize(text);
                // Matching runs in both directions. A sheet note containing the required text
                // counts, and so does a required text containing a sheet note of at least 12
                // characters, which covers read-back notes that were cut short. The 12-character
                // floor keeps short notes such as "NOTES" from satisfying every requirement.
                return key.Length > 0 && !onSheet.Any(s =>
                    s.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (s.Length >= 12 && key.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0));
            }).ToList();
        }

        private static string WithoutSnapshotEllipsis(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            var result = text.TrimEnd();
            // Only a literal three-dot suffix is removed, after trailing whitespace is trimmed.
            return result.EndsWith("...", System.StringComparison.Ordinal)
                ? result[..^3]
                : result;
        }

        private static DrawingQaResult EvaluateHasSectionView(DrawingLayoutSnapshot snapshot)
        {
            bool hasSection = snapshot.Views.Any(v => string.Equals(v.Type, "section", System.StringComparison.OrdinalIgnoreCase));
            return Result("HasSectionView", hasSection, hasSection ? "section view present" : "no section view on the sheet");
        }

        /// <summary>
        /// Whether a flat-pattern view is taken to render the blank: a view read back as a
        /// flat pattern does, and so does a view with no referenced configuration; a view
        /// that names a configuration without being read back as a flat pattern does not.
        /// </summary>
        public static bool ShowsTheBlank(ViewLayoutInfo flatPatternView)
        {
            // A view with no referenced configuration is given the benefit of the doubt. Its pass
            // text then says the configuration was unverified.
            return flatPatternView.IsFlatPattern == true ||
                flatPatternView.ReferencedConfiguration is null;
        }

        public static ViewLayoutInfo FindFlatPatternView(DrawingLayoutSnapshot snapshot)
        {
            // A view read back as a flat pattern is preferred. Failing that, "flat" in the planned
            // id, the orientation or the name is enough, and the first such view is taken.
            return snapshot?.Views.FirstOrDefault(v => v.IsFlatPattern == true) ??
                snapshot?.Views.FirstOrDefault(v =>
                    (v.PlannedId ?? "").Contains("flat", System.StringComparison.OrdinalIgnoreCase) ||
                    (v.Orientation ?? "").Contains("flat", System.StringComparison.OrdinalIgnoreCase) ||
                    (v.Name ?? "").Contains("flat", System.StringComparison.OrdinalIgnoreCase));
        }

        private static DrawingQaResult EvaluateHasFlatPattern(DrawingLayoutSnapshot snapshot)
        {
            return EvaluateFlatPatternView(snapshot, "HasFlatPattern", "no flat-pattern view on the sheet");
        }

        private static DrawingQaResult EvaluateHasTitleBlock(DrawingLayoutSnapshot snapshot)
        {
            // Only fields explicitly resolved count. Null or false VisiblyResolved does not.
            int resolved = snapshot.TitleBlock.Count(f => f.VisiblyResolved == true);
            bool pass = resolved > 0;
            return Result("HasTitleBlock", pass,
                pass ? $"{resolved} title-block field(s) visibly resolved" : "no visibly resolved title-block fields");
        }

        /// <summary>
        /// Judges the drawing by the size of the part: when the model's envelope extents are
        /// known, each must be dimensioned; otherwise any linear dimension passes.
        /// </summary>
        private static DrawingQaResult EvaluateHasOverallDimensions(
            DrawingLayoutSnapshot snapshot,
            OverallSizesWanted wanted = null)
        {
            int total = snapshot.Dimensions.Count;
            if (total == 0)
            {
                return Result("HasOverallDimensions", false, "no dimensions on the drawing");
            }

            // Non-positive extents are discarded. If none remain, any linear dimension satisfies
            // the check.
            var extents = (wanted?.ExtentsMm ?? System.Array.Empty<double>()).Where(e => e > 0).ToList();
            if (wanted is null || extents.Count == 0)
            {
                int linear = snapshot.Dimensions.Count(d =>
                    string.Equals(d.Type, "linear", System.StringComparison.OrdinalIgnoreCase));
                return Result(
                    "HasOverallDimensions",
                    linear > 0,
                    linear > 0
                        ? $"{linear} linear dimension(s) of {total} total (no model envelope to verify against)"
                        : $"{total} dimension(s) but none linear");
            }

            var missing = wanted.MissingOn(snapshot.Dimensions);
            // Null from MissingOn means no dimension was in millimetres, which is different from
            // an empty list meaning every extent was found.
            if (missing is null)
            {
                return Unmeasured(
                    "HasOverallDimensions",
                    $"{total} dimension(s) on the sheet, none of which was captured in millimetres — " +
                    "the envelope cannot be compared without inventing a unit");
            }
            return Result(
                "HasOverallDimensions",
                missing.Count == 0,
                missing.Count == 0
                    ? $"every envelope extent ({string.Join(" x ", extents.Select(e => e.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))} mm) is dimensioned"
                    : $"no dimension gives {string.Join(", ", missing.Select(e => e.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))} mm — the part's overall size is not on the drawing");
        }

        private static DrawingQaResult EvaluateViewPresence(DrawingLayoutSnapshot snapshot)
        {
            int count = snapshot.Views.Count;
            return Result("ViewPresence", count > 0, count > 0 ? $"{count} view(s) on the sheet" : "no views on the sheet");
        }

        private static DrawingQaResult EvaluateHasBom(DrawingLayoutSnapshot snapshot)
        {
            var bom = snapshot.Tables.FirstOrDefault(t => string.Equals(t.Type, "bom", System.StringComparison.OrdinalIgnoreCase));
            if (bom is null)
            {
                return Result("HasBom", false, "no BOM table on the sheet");
            }

            int items = BomTableRows.ItemCount(bom.RowCount);
            return Result("HasBom", items > 0,
                items > 0
                    ? $"BOM present ({items} item(s))"
                    : "the BOM table is on the sheet but lists no components — the assembly resolved none, " +
                      "so nothing can be balloon-numbered");
        }

        private static DrawingQaResult EvaluateHasBalloons(DrawingLayoutSnapshot snapshot)
        {
            int tableRows = snapshot.Tables.FirstOrDefault(t => string.Equals(t.Type, "bom", System.StringComparison.OrdinalIgnoreCase))?.RowCount ?? 0;
            // ItemCount converts the table's row count to a component count. The conversion's rule
            // lives in BomTableRows.
            int bomItems = BomTableRows.ItemCount(tableRows);

            if (snapshot.BalloonCount == 0)
            {
                return Result("HasBalloons", false, "no balloons on the sheet");
            }

            // When balloon notes carry item numbers, number coverage against the BOM is the
            // reconciliation; otherwise the balloon count is compared to the item count.
            var numbers = snapshot.Notes
                .Where(n => n.IsBalloon)
                .Select(n => BomTableRows.ItemNumberIn(n.Text))
                .OfType<string>()
                .ToList();
            // Example: 3 BOM items with balloons numbered 1, 2, 2 fails as not distinct, and 1, 2,
            // 4 fails as out of range. Only 1, 2, 3 covering all three items passes.
            if (bomItems > 0 && numbers.Count > 0)
            {
                int distinct = numbers.Distinct(System.StringComparer.Ordinal).Count();
                int outOfRange = numbers.Count(n =>
                {
                    int item = BomTableRows.TopLevelItemOf(n);
                    return item < 1 || item > bomItems;
                });
                // Each number must be distinct, in range, and every top-level item called out.
                bool covered = distinct == numbers.Count && outOfRange == 0 &&
                    BomTableRows.CalledOut(numbers).Count == bomItems;
                return Result("HasBalloons", covered,
                    covered
                        ? $"{numbers.Count} balloon(s), numbers map onto {bomItems} BOM item(s)"
                        : $"balloon coverage mismatch: {numbers.Count} balloon(s) ({distinct} distinct, {outOfRange} outside 1..{bomItems}) vs {bomItems} BOM item(s)");
            }

            // With no BOM items any balloon count passes. Otherwise the count must match exactly.
            bool pass = bomItems == 0 || snapshot.BalloonCount == bomItems;
            return Result("HasBalloons", pass, $"{snapshot.BalloonCount} balloon(s) vs {bomItems} BOM item(s)");
        }

        /// <summary>
        /// The title-block field carrying the part's material — <c>null</c> when no
        /// material field is declared on the sheet. First a field whose name says material
        /// and whose value is non-empty; failing that, the first material field in declared
        /// order.
        /// </summary>
        public static TitleBlockFieldState MaterialCell(DrawingLayoutSnapshot snapshot)
        {
            if (snapshot is null)
            {
                throw new System.ArgumentNullException(nameof(snapshot));
            }
            var materialFields = snapshot.TitleBlock
                .Where(f => (f.Name ?? "").IndexOf("material", System.StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            // A filled material field wins over an earlier blank one, so a blank label cell
            // doesn't hide the real value.
            return materialFields.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Value)) ??
                materialFields.FirstOrDefault();
        }

        /// <summary>
        /// The material check is indeterminate when the title block shows no material AND the
        /// model the drawing was built from was not read; otherwise it judges as usual.
        /// </summary>
        private static DrawingQaResult EvaluateMustHaveMaterial(
            DrawingLayoutSnapshot snapshot, ModelContextSummary readModel)
        {
            // An empty material with a read model falls through and fails, since the model then
            // evidently names none. Only the unread case is Unmeasured.
            if (readModel is null && string.IsNullOrWhiteSpace(MaterialCell(snapshot)?.Value))
            {
                return Unmeasured(
                    "MustHaveMaterial",
                    "the title block shows no material and the model behind the drawing was not read, " +
                    "so whether it names one is unknown");
            }
            return EvaluateMustHaveMaterial(snapshot);
        }

        private static DrawingQaResult EvaluateMustHaveMaterial(DrawingLayoutSnapshot snapshot)
        {
            var field = MaterialCell(snapshot);
            if (field is null || string.IsNullOrWhiteSpace(field.Value))
            {
                return Result("MustHaveMaterial", false, "material missing from the title block — set the model's material (no value is ever invented)");
            }
            // Only an explicit false fails here. Null display state passes, and the detail notes
            // it as unverified.
            if (field.VisiblyResolved == false)
            {
                return Result("MustHaveMaterial", false, $"material '{field.Value}' is stored but the sheet format does not display it (property binding unresolved)");
            }
            return Result("MustHaveMaterial", true, $"material '{field.Value}' present{(field.VisiblyResolved == true ? " and visibly resolved" : " (display unverified)")}");
        }

        private static DrawingQaResult EvaluateSheetMetalFlatPatternHonesty(DrawingLayoutSnapshot snapshot)
        {
            return EvaluateFlatPatternView(snapshot, "SheetMetalMustHaveFlatPattern", "sheet-metal drawing has no flat-pattern view");
        }

        private static DrawingQaResult EvaluateFlatPatternView(
            DrawingLayoutSnapshot snapshot,
            string checkId,
            string absentDetail)
        {
            ViewLayoutInfo view = FindFlatPatternView(snapshot);
            if (view is null)
            {
                return Result(checkId, false, absentDetail);
            }
            var viewConfiguration = view.ReferencedConfiguration;
            // A view that does not show the blank fails: it shows the folded body.
            if (!ShowsTheBlank(view))
            {
                return Result(checkId, false,
                    $"flat-pattern view references the FOLDED configuration '{viewConfiguration}' " +
                    "— the view shows the bent body, not the blank");
            }
            return Result(checkId, true,
                viewConfiguration is null
                    ? "flat-pattern view present (configuration unverified on this snapshot)"
                    : $"flat-pattern view present (configuration '{viewConfiguration}')");
        }

        private static DrawingQaResult Result(string checkId, bool pass, string detail)
        {
            return DrawingQaResult.Judged(checkId, pass, detail);
        }

        /// <summary>
        /// An approval date stamped on the sheet with no signature beside it.
        /// </summary>
        /// <param name="DateField">The stamped field with no one behind it.</param>
        /// <param name="ApproverField">The blank cell that would have carried the signature;
        /// <c>null</c> when the sheet has no approver cell for the date.</param>
        public readonly record struct UnsignedApproval(string DateField, string ApproverField);
    }
}
