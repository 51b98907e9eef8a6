using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// The concrete dimension + annotation checks: every one reads the sheet it is
/// handed and judges it. No check here touches SolidWorks — the caller supplies
/// the snapshot.
/// </summary>
public static class DrawingQualityRubric
{
    // ---- the rubric's named limits -----------------------------------------

    /// <summary>
    /// How far a dimension's measured printed height may fall below the floor
    /// the session followed, before it counts as shrunk. The height is estimated
    /// from the text box and that estimate carries a small error.
    /// </summary>
    public const double TextHeightSlackMm = 0.05;

    /// <summary>Below this the view cluster does not fill enough of the sheet.</summary>
    public const double MinSheetUtilization = 0.25;

    /// <summary>Above this the drawing is tiling edge-to-edge, with no margin left.</summary>
    public const double MaxSheetUtilization = 0.92;

    /// <summary>The tolerance for "aligned" between a projected view and the view it is projected from.</summary>
    public const double ProjectionAlignmentToleranceMm = 0.5;

    /// <summary>Revision-block layout: two header rows, then revision rows.</summary>
    public const int RevisionTableHeaderRows = 2;

    /// <summary>How far the stated scale ratio may differ from the sheet's real scale.</summary>
    public const double ScaleCellTolerance = 0.01;

    /// <summary>The smallest a plain hole may print on a rendered sheet (mm).</summary>
    public const double MinLegibleFeatureMm = 1.0;

    /// <summary>
    /// The smallest offset (mm) from the front view at which a labelled view
    /// counts as placed on one side of it.
    /// </summary>
    public const double MinProjectionSeparationMm = 1.0;

    private const string FrontRole = "front";
    private const string BackRole = "back";
    private const string TopRole = "top";
    private const string BottomRole = "bottom";
    private const string LeftRole = "left";
    private const string RightRole = "right";

    private const string UnnamedView = "unnamed";

    /// <summary>The sum of the three model axis indices (0 + 1 + 2).</summary>
    private const int AxisIndexSum = 3;

    private const string DimensionPositionsId = "dims.positions";

    private const string FlatPatternDefinesTheBlank =
        "the flat pattern on the sheet defines this sheet-metal part's blank; its formed size follows from the bends";

    private const string PlannedViewIdPrefix = "view-";

    /// <summary>The tolerance the stated scale is matched against a ladder rung with.</summary>
    private const double ScaleLadderTolerance = 1e-9;

    /// <summary>How far a value may tilt from horizontal or vertical and still read square.</summary>
    public const double MaxTextTiltDegrees = 5.0;

    private static readonly IReadOnlyList<string> ProjectionRoles = [FrontRole, BackRole, TopRole, BottomRole, LeftRole, RightRole];

    /// <summary>Runs every check of the rubric over the supplied sheet.</summary>
    public static DrawingQualityReport Evaluate(DrawingQualityInput input)
    {
        var r = new DrawingQualityReport();
        DrawingLayoutSnapshot s = input.Snapshot;
        double wmm = UnitConvert.MetersToMm(s.Sheet.WidthMetres);
        double hmm = UnitConvert.MetersToMm(s.Sheet.HeightMetres);

        // A sheet with no readable size stops the whole rubric. Every later check converts
        // normalised positions to millimetres with these two figures, so a zero or negative size
        // would make those results meaningless.
        if (wmm <= 0 || hmm <= 0)
        {
            r.Checks.Add(new QualityCheck("sheet.readable", "Sheet", "the sheet size is readable",
                QualityOutcome.Fail, "sheet width/height unreadable", QualitySeverity.Blocker));
            return r;
        }

        // Outlines are read as [minX, minY, maxX, maxY] in fractions of the sheet. A view with
        // fewer than four values has no outline to judge, so it is dropped from every layout
        // check.
        var views = s.Views.Where(v => v.Outline is { Length: >= 4 }).ToList();
        // Total keeps the count of every dimension, including those with no position. The group
        // checks can then tell "no dimensions" apart from "dimensions that could not be placed".
        var dims = new DimensionSet(
            s.Dimensions.Where(d => d.Position is { Length: >= 2 }).ToList(),
            s.Dimensions.Count);

        // The checks append to one report in this order. NoDimensionsToJudge looks at the checks
        // already added to report missing positions only once, so the order matters.
        UnitsDeclaration(r, s, input.DocumentUnit);
        DimensionsPresent(r, dims, input.ModelBoundingBoxMm);
        EnvelopeDimensioned(r, dims, input.ModelBoundingBoxMm, input.DocumentUnit,
            input.ModelHasRevolvedGeometry,
            SheetMetalBlank.DefinesTheProfile(input.PartType == "sheet_metal", s),
            input.SheetThicknessMm, RoundFaceAxes.Of(input.Geometry));
        DimensionsOnSheet(r, dims);
        ViewsDoNotOverlap(r, views, wmm, hmm);
        ViewsAreOnTheSheet(r, views, wmm, hmm);
        NoTemplatePlaceholders(r, s);
        ApprovalCellsHaveNames(r, s);
        MaterialVisible(r, s, input.ModelMaterial);
        DimensionTextDoesNotOverlap(r, dims);
        SheetUtilization(r, views, wmm, hmm);
        ProjectionAlignment(r, s, views, wmm, hmm);
        ProjectionAngleMatchesLayout(r, s, views, wmm, hmm);
        NoDuplicateValues(r, dims);
        TextHeightLegible(r, dims, hmm, DimensionTextMetrics.FloorMm(input.FollowedDimensionTextMm));
        SmallestFeatureIsLegible(r, s, input.Geometry);
        CenterGeometryPresent(r, s, input.ModelHasCircularFeatures, input.Geometry);
        SectionViewWhenRequired(r, s, input.SectionRequired);
        LeadersNotDragged(r, dims, s.Sheet.WidthMetres, s.Sheet.HeightMetres);
        ScaleIsStandard(r, s, input.DraftingStandard);
        ScaleCellMatchesSheet(r, s);
        PictorialViewPresent(r, s);
        RevisionTableUsable(r, s);
        DimensionedViewsCarryDimensions(r, views, dims);
        DimensionTextClearOfGeometry(r, views, dims);
        DimensionTextReadsSquare(r, dims);
        LeadersDoNotCross(r, dims, wmm, hmm);
        IdentityVisible(r, s, input.DrawingNumber, input.Title);
        ToleranceBlockFilled(r, s);

        // Conformance checks are appended after the rubric's own, so the scope step below sees the
        // full list.
        r.Checks.AddRange(DrawingConformance.Checks(input));
        // Scoping runs last, so it can act on every check added above.
        DrawingTypeScope.Apply(r, input.PartType);
        return r;
    }

    private static void Add(DrawingQualityReport r, string id, string category, string requirement,
        bool passed, string evidence, QualitySeverity severity)
        => r.Checks.Add(new QualityCheck(id, category, requirement,
            passed ? QualityOutcome.Pass : QualityOutcome.Fail, evidence, severity));

    private static void Unmeasured(DrawingQualityReport r, string id, string category, string requirement,
        string evidence, QualitySeverity severity)
        => r.Checks.Add(new QualityCheck(id, category, requirement,
            QualityOutcome.Unmeasured, evidence + " — UNMEASURED, not a pass", severity));

    // ---- units ---------------------------------------------------------------

    private static void UnitsDeclaration(DrawingQualityReport r,
        DrawingLayoutSnapshot s, LinearUnitKind unit)
    {
        // Only the first note that reads as a units declaration is judged. A second, conflicting
        // declaration is not looked at.
        string note = s.Notes.Select(n => n.Text).FirstOrDefault(UnitsDeclarationReconciler.IsUnitsDeclaration);

        if (note is null)
        {
            Add(r, "units.declared", "Units",
                "the sheet states the dimension units",
                false, "no 'DIMENSIONS ARE IN …' note on the sheet", QualitySeverity.Blocker);
            return;
        }

        // An unparsable unit becomes an empty string. The evidence then quotes it as '' rather
        // than failing on null.
        string stated = UnitsDeclarationReconciler.DeclaredUnit(note) ?? "";

        // With an unknown document unit there is nothing to compare against. This is reported as a
        // failure, not as unmeasured.
        if (unit == LinearUnitKind.Unknown)
        {
            Add(r, "units.match", "Units", "the stated units match the document units",
                false, "sheet states '" + stated + "' but the document unit could not be read",
                QualitySeverity.Blocker);
            return;
        }

        // The mismatch evidence quotes the inch-to-millimetre factor of 25.4. For example, a 10 mm
        // value labelled as inches reads as 254 mm.
        bool match = LinearUnitVocabulary.Canonical(stated) == unit;
        Add(r, "units.match", "Units", "the stated units match the document units",
            match,
            match ? $"sheet states '{stated}', document is {unit}"
                  : $"sheet states '{stated}' but dimensions are in {unit} — "
                  + $"every value reads {25.4}x wrong",
            QualitySeverity.Blocker);
    }

    // ---- dimension presence --------------------------------------------------

    /// <summary>
    /// Does the sheet carry any dimensions — and do they report where they sit.
    /// </summary>
    private static void DimensionsPresent(DrawingQualityReport r, DimensionSet dims,
        double[] bboxMm)
    {
        // Zero dimensions on the sheet is a definite failure. When dimensions exist but none
        // reports a position, the shared skip path below handles it instead.
        if (dims.Total == 0)
        {
            Add(r, "dims.present", "Dimensions",
                "the sheet carries dimensions",
                false,
                $"0 dimension(s) on the sheet, against {ExpectedDimensioning(bboxMm)}",
                QualitySeverity.Blocker);
            return;
        }

        if (NoDimensionsToJudge(r, "dims.present", "Dimensions",
                "the sheet carries dimensions", dims, QualitySeverity.Blocker))
            return;

        Add(r, "dims.present", "Dimensions", "the sheet carries dimensions",
            true, $"{dims.Count} dimension(s) on the sheet",
            QualitySeverity.Blocker);
    }

    /// <summary>
    /// What the sheet should carry, for the finding that it carries none — the
    /// envelope's measurable extents plus the part's feature sizes.
    /// </summary>
    private static string ExpectedDimensioning(double[] bboxMm)
    {
        var extents = MeasurableExtentsMm(bboxMm);
        // When the box is missing or every extent is zero, the evidence falls back to general
        // wording instead of listing zero extents.
        if (extents is null || extents.Count <= 0)
            return "its overall envelope plus its feature sizes";

        return $"{extents.Count} envelope extent(s) "
             + $"({Spans(extents, " x ")} mm) plus its feature sizes";
    }

    /// <summary>
    /// Shared by every check that judges the dimensions as a group: when no
    /// dimension reports a position there is nothing to judge, so the check is
    /// skipped and the missing positions are reported once as UNMEASURED.
    /// </summary>
    private static bool NoDimensionsToJudge(DrawingQualityReport r, string id, string category,
        string requirement, DimensionSet dims, QualitySeverity severity)
    {
        // This returns false whenever at least one dimension has a position, so the caller goes on
        // to judge.
        if (dims.Count > 0) return false;

        // The UNMEASURED positions finding is added only once, however many group checks reach
        // this point. Its id is looked up in the report before adding.
        if (dims.Total > 0 && r.Checks.All(check => check.Id != DimensionPositionsId))
            Unmeasured(r, DimensionPositionsId, "Dimensions",
                "every dimension reports where it sits",
                dims.NothingToJudgeEvidence, QualitySeverity.Blocker);

        // The calling check itself is recorded as Skipped, not Fail, so a capture gap does not
        // show up as a drawing fault.
        r.Checks.Add(new QualityCheck(id, category, requirement,
            QualityOutcome.Skipped, dims.NothingToJudgeEvidence, severity));
        return true;
    }

    /// <summary>
    /// The dimensions that reported a position, plus the count of all the
    /// dimensions on the sheet. A dimension that reports no position is not
    /// judged; when none does, <see cref="Count"/> is zero while
    /// <see cref="Total"/> may not be.
    /// </summary>
    private readonly record struct DimensionSet(List<DimensionLayoutInfo> Positioned, int Total)
        : System.Collections.Generic.IReadOnlyList<DimensionLayoutInfo>
    {
        public int Count => Positioned.Count;
        public DimensionLayoutInfo this[int index] => Positioned[index];
        public System.Collections.Generic.IEnumerator<DimensionLayoutInfo> GetEnumerator() => Positioned.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Total at or below zero gives the plain zero wording. Otherwise the count of unplaced
        /// dimensions is quoted.
        /// </summary>
        public string NothingToJudgeEvidence => Total <= 0
            ? "0 dimension(s) on the sheet"
            : $"{Total} dimension(s) on the sheet, none of which reported a position";
    }

    // ---- containment ---------------------------------------------------------

    private static void EnvelopeDimensioned(DrawingQualityReport r, DimensionSet dims,
        double[] bboxMm, LinearUnitKind unit, bool rotationalEnvelope, bool flatPatternDefinesIt,
        double? sheetThicknessMm, RoundFaceAxes roundFaces)
    {
        // The flat pattern defines a sheet-metal blank. The formed envelope is therefore not
        // required and the check is skipped.
        if (flatPatternDefinesIt)
        {
            r.Checks.Add(new QualityCheck("dims.envelope", "Dimensions",
                "each overall envelope extent is dimensioned", QualityOutcome.Skipped,
                FlatPatternDefinesTheBlank, QualitySeverity.Blocker));
            return;
        }

        // Three values (X, Y, Z extents in mm) are needed. A shorter box cannot prove coverage, so
        // it is unmeasured rather than failed.
        if (bboxMm is null || bboxMm.Length < 3)
        {
            Unmeasured(r, "dims.envelope", "Dimensions",
                "each overall envelope extent is dimensioned",
                "model bounding box unavailable — envelope coverage cannot be proven",
                QualitySeverity.Blocker);
            return;
        }

        // Raw dimension values are in document units. Without a known unit they cannot be set
        // against the millimetre box.
        if (unit == LinearUnitKind.Unknown)
        {
            Unmeasured(r, "dims.envelope", "Dimensions",
                "each overall envelope extent is dimensioned",
                "the document unit could not be read, so dimension values cannot be compared with " +
                "the millimetre envelope",
                QualitySeverity.Blocker);
            return;
        }

        // A part with a zero extent has no envelope in that direction to dimension.
        var extents = MeasurableExtentsMm(bboxMm);

        // For example, a box of 0 x 0 x 0 has no positive extent, so nothing can be checked.
        if (extents.Count == 0)
        {
            Unmeasured(r, "dims.envelope", "Dimensions",
                "each overall envelope extent is dimensioned",
                "the model measures " + Spans(bboxMm.Take(3), " x ") +
                " mm, so it states no extent to dimension",
                QualitySeverity.Blocker);
            return;
        }

        // Dimensions with neither value are left out. ValueMm is preferred; otherwise Value is
        // converted from the document unit.
        var measured = dims
            .Where(d => d.ValueMm.HasValue || d.Value.HasValue)
            .Select(d => new PrintedSize(d.Type, d.ValueMm ?? EnvelopeDimensionWriter.ToMillimetres(d.Value!.Value, unit), d.Text));

        // This returns the extents no dimension gives. An empty result means full coverage.
        var covered = EnvelopeDimensionWriter.MissingExtents(
            bboxMm, measured, roundFaces, rotationalEnvelope, sheetThicknessMm);

        Add(r, "dims.envelope", "Dimensions",
            "each overall envelope extent is dimensioned",
            covered.Count == 0,
            covered.Count == 0
                ? $"all {extents.Count} envelope extent(s) ({Spans(extents, " x ")} mm) are dimensioned"
                : $"{extents.Count - covered.Count} of {extents.Count} envelope extent(s) are " +
                  $"dimensioned — no dimension gives {Spans(covered, ", ")} mm",
            QualitySeverity.Blocker);
    }

    /// <summary>
    /// The positive extents among the first three bounding-box values, in
    /// millimetres; a missing box yields an empty list.
    /// </summary>
    private static List<double> MeasurableExtentsMm(double[] bboxMm)
        => (bboxMm ?? Array.Empty<double>()).Take(3).Where(extent => extent > 0).ToList();

    /// <summary>
    /// Values are formatted with the invariant culture and at most two decimals, so 12.345 prints
    /// as "12.35" whatever the machine locale.
    /// </summary>
    private static string Spans(IEnumerable<double> valuesMm, string separator)
        => string.Join(separator, valuesMm.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)));

    // ---- layout --------------------------------------------------------------

    private static void DimensionsOnSheet(DrawingQualityReport r, DimensionSet dims)
    {
        if (NoDimensionsToJudge(r, "dims.on_sheet", "Dimensions",
                "no dimension is anchored off the sheet", dims, QualitySeverity.Blocker))
            return;

        // Positions are fractions of the sheet. Anything outside 0..1 on either axis lies beyond
        // the sheet edge.
        var off = dims.Where(d =>
            d.Position[0] < 0 || d.Position[0] > 1 ||
            d.Position[1] < 0 || d.Position[1] > 1).ToList();

        Add(r, "dims.on_sheet", "Dimensions",
            "no dimension is anchored off the sheet",
            off.Count == 0,
            off.Count == 0 ? $"{dims.Count} dimension(s) all on-sheet" : $"{off.Count} dimension(s) off-sheet",
            QualitySeverity.Blocker);
    }

    /// <summary>
    /// Each unordered pair is tested once, so three views that all overlap count as three pairs.
    /// </summary>
    private static void ViewsDoNotOverlap(DrawingQualityReport r,
        List<ViewLayoutInfo> views, double wmm, double hmm)
    {
        int overlaps = 0;
        for (int i = 0; i < views.Count; i++)
            for (int j = i + 1; j < views.Count; j++)
                if (RectGeometry.Intersect(views[i].Outline, views[j].Outline)) overlaps++;

        Add(r, "layout.view_overlap", "Layout",
            "no view overlaps another view",
            overlaps == 0,
            overlaps == 0 ? $"{views.Count} view(s), no overlap" : $"{overlaps} overlapping view pair(s)",
            QualitySeverity.Blocker);
    }

    private static void ViewsAreOnTheSheet(DrawingQualityReport r,
        List<ViewLayoutInfo> views, double wmm, double hmm)
    {
        // The view passes only if its outline lies within the 0..1 range on both axes. A view
        // touching the edge exactly still passes.
        var off = views.Where(v =>
            v.Outline[0] < 0 || v.Outline[1] < 0 || v.Outline[2] > 1 || v.Outline[3] > 1)
            .Select(v => v.Name ?? UnnamedView).ToList();

        Add(r, "layout.views_on_sheet", "Layout",
            "every view is inside the sheet",
            off.Count == 0,
            off.Count == 0
                ? $"{views.Count} view(s) all inside the {wmm:0.#} x {hmm:0.#} mm sheet"
                : $"{off.Count} view(s) hang off the sheet and print clipped: " + string.Join(", ", off),
            QualitySeverity.Blocker);
    }

    // ---- title block ---------------------------------------------------------

    private static void NoTemplatePlaceholders(DrawingQualityReport r, DrawingLayoutSnapshot s)
    {
        // Cells a template inserted and nobody filled in.
        var placeholders = s.Notes
            .Where(n => !string.IsNullOrEmpty(n.Text)
                     && n.Text.IndexOf("<INSERT", StringComparison.OrdinalIgnoreCase) >= 0)
            .ToList();

        // Any placeholder fails at once. The unreadable-note diagnostic only matters when none was
        // found.
        if (placeholders.Count > 0)
        {
            Add(r, "titleblock.no_placeholder", "Title block",
                "no unfilled template placeholder ships",
                false, $"{placeholders.Count} note(s) still say '<INSERT …>'", QualitySeverity.Blocker);
            return;
        }

        // A note whose text could not be read may still hold a placeholder, so
        // the check does not pass by default when the capture reported one.
        if (s.Diagnostics.Contains("note text unreadable — a note that cannot be read is not evidence of a note without a template placeholder"))
            Unmeasured(r, "titleblock.no_placeholder", "Title block",
                "no unfilled template placeholder ships",
                "at least one note's text could not be read",
                QualitySeverity.Blocker);
        else
            Add(r, "titleblock.no_placeholder", "Title block",
                "no unfilled template placeholder ships",
                true, "no '<INSERT …>' text on the sheet", QualitySeverity.Blocker);
    }

    /// <summary>
    /// Every approval cell must carry a name — a date with no approver is a stamp,
    /// not an approval.
    ///
    /// <para>
    /// A drawing with no parsed title block at all reports UNMEASURED rather than
    /// passing on zero unsigned approvals.
    /// </para>
    /// </summary>
    private static void ApprovalCellsHaveNames(DrawingQualityReport r, DrawingLayoutSnapshot s)
    {
        // With no title-block fields there is nothing to judge, so zero unsigned approvals would
        // be an empty pass.
        if (s.TitleBlock.Count == 0)
        {
            Unmeasured(r, "titleblock.no_false_signoff", "Title block",
                "no approval date is stamped that no person signed",
                "no title-block state could be read from this sheet",
                QualitySeverity.Blocker);
            return;
        }

        IReadOnlyList<DrawingQaChecker.UnsignedApproval> unsigned =
            DrawingQaChecker.UnsignedApprovals(s);

        Add(r, "titleblock.no_false_signoff", "Title block",
            "no approval date is stamped that no person signed",
            unsigned.Count == 0,
            unsigned.Count == 0
                ? "no unsigned approval dates"
                : $"{unsigned.Count} approval date(s) stamped with no approver: "
                  + string.Join(", ", unsigned.Select(DrawingQaChecker.DescribeUnsignedApproval)),
            QualitySeverity.Blocker);
    }

    private static void MaterialVisible(DrawingQualityReport r,
        DrawingLayoutSnapshot s, string material)
    {
        // Without a model material, there is no text to look for on the sheet.
        if (string.IsNullOrWhiteSpace(material))
        {
            Unmeasured(r, "titleblock.material", "Title block",
                "the material is shown on the sheet",
                "the model carries no material, so the cell cannot be filled honestly — assign " +
                "one on the part",
                QualitySeverity.Major);
            return;
        }

        // This is a case-insensitive substring match in any note. A note that merely contains the
        // material name counts as showing it.
        bool shown = s.Notes.Any(n =>
            !string.IsNullOrEmpty(n.Text)
            && n.Text.IndexOf(material, StringComparison.OrdinalIgnoreCase) >= 0);

        // A material missing from the sheet is a Blocker, while a model with no material is only
        // reported as a Major unmeasured finding.
        Add(r, "titleblock.material", "Title block",
            "the material is shown on the sheet",
            shown,
            shown ? $"'{material}' renders on the sheet"
                  : $"'{material}' is stored but no note displays it",
            QualitySeverity.Blocker);
    }

    private static void DimensionTextDoesNotOverlap(DrawingQualityReport r, DimensionSet dims)
    {
        // The glyph boxes measure what actually prints, not a guessed string.
        if (NoDimensionsToJudge(r, "dims.no_text_overlap", "Dimensions",
                "no two dimension texts overlap", dims, QualitySeverity.Blocker))
            return;

        // Dimensions with no text box are left out silently. If fewer than two have boxes, the
        // check passes with no pairs tested.
        var measured = dims.Where(d => d.TextBox is { Length: >= 4 }).ToList();

        int overlaps = 0;
        for (int i = 0; i < measured.Count; i++)
            for (int j = i + 1; j < measured.Count; j++)
                if (RectGeometry.Intersect(measured[i].TextBox!, measured[j].TextBox!)) overlaps++;

        Add(r, "dims.no_text_overlap", "Dimensions",
            "no two dimension texts overlap",
            overlaps == 0,
            overlaps == 0
                ? $"{measured.Count} measured text box(es), none intersecting"
                : $"{overlaps} overlapping text pair(s) — unreadable",
            QualitySeverity.Blocker);
    }

    // ---- legibility ----------------------------------------------------------

    private static void SheetUtilization(DrawingQualityReport r,
        List<ViewLayoutInfo> views, double wmm, double hmm)
    {
        // With no views on the sheet, the check fails rather than being marked unmeasured.
        if (views.Count == 0)
        {
            Add(r, "layout.utilization", "Layout",
                "the views fill a sensible share of the sheet", false,
                "no views on the sheet", QualitySeverity.Blocker);
            return;
        }

        // Cluster geometry, measured over each view's annotated outline when it has one.
        double minX = 1, minY = 1, maxX = 0, maxY = 0;
        foreach (var v in views)
        {
            // The annotated outline includes the dimensions around a view, so the cluster is
            // measured as printed.
            var o = v.AnnotatedOutline is { Length: >= 4 } annotated ? annotated : v.Outline;
            minX = Math.Min(minX, o[0]); minY = Math.Min(minY, o[1]);
            maxX = Math.Max(maxX, o[2]); maxY = Math.Max(maxY, o[3]);
        }
        // Spans are clamped at zero so that an inverted outline cannot give a negative size.
        double cw = Math.Max(0, maxX - minX), ch = Math.Max(0, maxY - minY);

        // The share of the sheet the views' geometry covers, graded separately
        // from the cluster's extent.
        double coverage = ViewCoverage.ShareOfSheet(views);

        // Only the larger span is graded. For example, a cluster of 0.5 x 0.1 gives a fit of 0.5
        // and passes, even though it is thin.
        double fitMax = Math.Max(cw, ch);
        // The range is inclusive: 0.25 passes and 0.92 passes.
        bool fitOk = fitMax >= MinSheetUtilization && fitMax <= MaxSheetUtilization;

        Add(r, "layout.utilization", "Layout",
            $"the view cluster spans {MinSheetUtilization:P0}-{MaxSheetUtilization:P0} of the sheet",
            fitOk,
            $"cluster spans {cw * wmm:0.#} x {ch * hmm:0.#} mm ({fitMax:P0} of the sheet)",
            QualitySeverity.Major);

        // Coverage is graded on its own, so a wide cluster of tiny views can pass the fit check
        // and still fail here.
        Add(r, "layout.ink_coverage", "Layout",
            $"view geometry covers at least {0.06:P0} of the sheet (views drawn large enough to read)",
            ViewCoverage.IsLegible(coverage),
            $"view geometry covers {coverage:P1} of the sheet area"
            + (ViewCoverage.IsLegible(coverage) ? "" : " — the views are far too small for the paper"),
            QualitySeverity.Major);
    }

    // ---- projection alignment -----------------------------------------------

    private static void ProjectionAlignment(DrawingQualityReport r,
        DrawingLayoutSnapshot s, List<ViewLayoutInfo> views, double wmm, double hmm)
    {
        // A projected view counts as aligned when it stays on the axis of the
        // view it is projected from. Views the sheet does not pair are judged
        // against the labelled front view instead.
        var projectionPairs = ProjectedViewOrientation.Pairs(s, views).ToList();
        // The off-axis distance arrives in metres and is compared in millimetres. For example,
        // 0.0006 m is 0.6 mm, which fails against 0.5 mm.
        var projectionMisalignments = projectionPairs.Where(
            pair => UnitConvert.MetersToMm(pair.OffAxisMetres) > ProjectionAlignmentToleranceMm).ToList();
        int pairs = projectionPairs.Count;
        var bad = projectionMisalignments
            .Select(pair => $"{ViewLabel(pair.View)} off-axis from {ViewLabel(pair.Parent)} by " +
                $"{UnitConvert.MetersToMm(pair.OffAxisMetres):0.##} mm " +
                $"{(ProjectedViewOrientation.FoldsSideways(pair.SeenFrom) ? "in Y" : "in X")}")
            .ToList();
        // Views already judged against their own parent are left out of the front-view fallback
        // below, so none is counted twice.
        var paired = projectionPairs.Select(pair => pair.View).ToHashSet();

        // The front view is the one the sheet labels, not the first one in
        // name order.
        var front = views.FirstOrDefault(v => Is(v, FrontRole));
        // The fallback needs a front view with a centre. Without one, only the paired views are
        // judged.
        if (front?.Center is { Length: >= 2 })
            foreach (var lateral in views)
            {
                // Views placed by an arrow are free to sit anywhere, so they are not held to the
                // front view's axis.
                if (ReferenceEquals(lateral, front) || paired.Contains(lateral)
                    || ProjectedViewOrientation.PlacedByArrow(lateral)
                    || lateral.Center is not { Length: >= 2 })
                    continue;

                // Top and bottom views must share the front view's X position; left and right
                // views must share its Y.
                if (Is(lateral, TopRole) || Is(lateral, BottomRole))
                {
                    pairs++;
                    // Centres are sheet fractions. For example, a difference of 0.001 on a 420 mm
                    // wide sheet is 0.42 mm, which is within tolerance.
                    double dx = Math.Abs(lateral.Center[0] - front.Center[0]) * wmm;
                    if (dx > ProjectionAlignmentToleranceMm)
                        bad.Add($"{lateral.Name} off-axis by {dx:0.##} mm in X");
                }
                else if (Is(lateral, LeftRole) || Is(lateral, RightRole))
                {
                    pairs++;
                    double dy = Math.Abs(lateral.Center[1] - front.Center[1]) * hmm;
                    if (dy > ProjectionAlignmentToleranceMm)
                        bad.Add($"{lateral.Name} off-axis by {dy:0.##} mm in Y");
                }
            }

        // The check is unmeasured only when nothing was paired and there is no usable front view.
        // A front view with no neighbours passes with its own evidence.
        if (pairs == 0 && front?.Center is not { Length: >= 2 })
            Unmeasured(r, "layout.projection_alignment", "Layout",
                "projected views stay aligned with the view they are projected from",
                "no view is projected from another or labelled against a front view, so there is no alignment to check",
                QualitySeverity.Major);
        else
            Add(r, "layout.projection_alignment", "Layout",
                "projected views stay aligned with the view they are projected from",
                bad.Count == 0,
                bad.Count > 0 ? string.Join("; ", bad)
                    : pairs == 0 ? "no view beside the front view is labelled or projected from it, so none is off its axis"
                    : projectionPairs.Count == 0 ? "every projected view is axis-aligned with the front view"
                    : $"all {pairs} projected view(s) are axis-aligned with the view they project from",
                QualitySeverity.Major);
    }

    /// <summary>
    /// First- versus third-angle projection: a top, bottom, left or right view
    /// sits on the side of the front view the declared projection puts it.
    /// First angle places it on the far side; third angle on the near side.
    /// </summary>
    private static void ProjectionAngleMatchesLayout(DrawingQualityReport r,
        DrawingLayoutSnapshot s, List<ViewLayoutInfo> views, double wmm, double hmm)
    {
        string angle = (s.Sheet.Projection ?? "").Trim().ToLowerInvariant();
        // Only these two exact tokens are read, after trimming and lower-casing. Any other value
        // leaves the check unmeasured.
        if (angle is not "first_angle" and not "third_angle")
        {
            Unmeasured(r, "layout.projection_angle", "Layout",
                "the views are laid out in the projection angle the sheet declares",
                "the sheet declares no projection angle to check the layout against",
                QualitySeverity.Major);
            return;
        }

        string declared = angle.Replace('_', ' ');
        bool firstAngle = angle == "first_angle";
        // Pairs whose placement cannot be read as a side are dropped before counting, so they add
        // to neither the checked nor the wrong counts.
        var projectionPairs = ProjectedViewOrientation.Pairs(s, views)
            .Where(pair => ProjectedViewOrientation.Placed(pair.SeenFrom, pair.ParentCentre, pair.ViewCentre) is not null)
            .ToList();
        int checkedPairs = projectionPairs.Count;
        var wrong = projectionPairs.Select(pair => pair.Misplaced(firstAngle)).OfType<ProjectionMisplacement>().Select(misplacement => misplacement.Describe()).ToList();
        var paired = projectionPairs.Select(pair => pair.View).ToHashSet();

        // The front view here is found by whole-token role, unlike ProjectionAlignment, which
        // matches on the looser Is test.
        var front = views.FirstOrDefault(view => ProjectionRole(view) == FrontRole);
        if (front?.Center is { Length: >= 2 })
        {
            foreach (var view in views)
            {
                if (ReferenceEquals(view, front) || paired.Contains(view) || ProjectedViewOrientation.PlacedByArrow(view) ||
                    view.Center is not { Length: >= 2 })
                    continue;

                string? role = ProjectionRole(view);
                // Back views and views with no role have no required side relative to the front
                // view.
                if (role is null || role is FrontRole or BackRole)
                    continue;

                bool vertical = role is TopRole or BottomRole;

                // A positive offset means above for top/bottom views and right for left/right
                // views, given sheet fractions that grow upward and rightward.
                double offset = vertical
                    ? (view.Center[1] - front.Center[1]) * hmm
                    : (view.Center[0] - front.Center[0]) * wmm;
                // Views within 1 mm of the front view's line are not treated as placed on either
                // side, so they are not counted.
                if (Math.Abs(offset) < MinProjectionSeparationMm)
                    continue;

                checkedPairs++;
                bool positive = offset > 0;
                // Under third angle, top views sit above and right views sit to the right
                // (positive). First angle reverses this. Bottom and left take the opposite sign.
                bool expectedPositive = role is TopRole or RightRole ? !firstAngle : firstAngle;
                if (positive != expectedPositive)
                {
                    string actual = vertical ? (positive ? "above" : "below")
                        : positive ? "right of" : "left of";
                    wrong.Add($"the {role} view {ViewLabel(view)} sits {actual} the front view");
                }
            }
        }

        // Nothing was placed on a side that could be checked. This is unmeasured rather than a
        // pass.
        if (checkedPairs == 0)
        {
            Unmeasured(r, "layout.projection_angle", "Layout",
                "the views are laid out in the projection angle the sheet declares",
                "no view is projected from another or labelled top, bottom, left or right against a front view, " +
                $"so the {declared} layout could not be checked",
                QualitySeverity.Major);
            return;
        }

        Add(r, "layout.projection_angle", "Layout",
            "the views are laid out in the projection angle the sheet declares",
            wrong.Count == 0,
            wrong.Count == 0
                ? $"all {checkedPairs} projected view(s) sit where {declared} projection puts them"
                : $"the sheet declares {declared} projection but " + string.Join("; ", wrong),
            QualitySeverity.Major);
    }

    /// <summary>
    /// ASME Y14.5 / ISO 128 both hold that one feature is dimensioned once. Two
    /// model-owned dimensions in the same view that measure the same thing with
    /// the same type and value state one fact twice.
    /// </summary>
    private static void NoDuplicateValues(DrawingQualityReport r, DimensionSet dims)
    {
        if (NoDimensionsToJudge(r, "dims.no_double_dimensioning", "Dimensions",
                "no feature is dimensioned twice", dims, QualitySeverity.Major))
            return;

        // Only dimensions the drawing does not own can fall out of step with
        // the model, so drawing-owned dimensions are left out of the grouping.
        var doubled = dims.Where(d => d.Value is not null
                && !string.IsNullOrWhiteSpace(d.OwnerView)
                && !string.IsNullOrWhiteSpace(d.Type)
                && !string.IsNullOrWhiteSpace(d.FullName)
                && !string.IsNullOrWhiteSpace(d.OwningFeature)
                && !IsDrawingOwned(d.OwningFeature))
            .GroupBy(d => $"{d.OwnerView}|{LayoutIssueDetector.WhatItDimensions(d)}|{d.Type}|{d.Value!.Value:0.#####}")
            .Where(g => g.Count() > 1)
            .ToList();

        Add(r, "dims.no_double_dimensioning", "Dimensions",
            "a feature's size is dimensioned once (ASME Y14.5 double-dimensioning)",
            doubled.Count == 0,
            doubled.Count == 0
                ? "no feature is dimensioned twice"
                : $"{doubled.Count} feature(s) dimensioned twice in the same view",
            QualitySeverity.Major);
    }

    /// <summary>
    /// True when the dimension's owning feature marks it as owned by the drawing.
    /// </summary>
    public static bool IsDrawingOwned(string? owningFeature)
        => LayoutIssueDetector.IsDrawingOwnedDimension(owningFeature);

    // ---- clarity -------------------------------------------------------------

    /// <summary>
    /// Each dimension text's printed character height, in millimetres — the
    /// figure <see cref="TextHeightLegible"/> grades against the floor. A
    /// measured height is used when the dimension reports one; otherwise the
    /// height is derived from the text box.
    ///
    /// This yields no heights when no dimension reports a readable box AND none
    /// reports a measured height.
    /// </summary>
    public static List<double> MeasuredCharHeightsMm(
        IEnumerable<DimensionLayoutInfo> dims, double sheetHeightMm)
        => dims
            .Where(d => d.TextHeightMm.HasValue || d.TextBox is { Length: >= 4 })
            .Select(d => d.TextHeightMm
                ?? DimensionTextMetrics.CharHeightFromBox(
                    (d.TextBox![3] - d.TextBox[1]) * sheetHeightMm, d.TextBoxSource))
            .Where(h => h > 0)
            .ToList();

    /// <summary>Text heights are measured from what printed, never from the
    /// view's scale.
    /// </summary>
    private static void TextHeightLegible(DrawingQualityReport r, DimensionSet dims,
        double sheetHmm, double floorMm)
    {
        string requirement = $"dimension text is at least {floorMm:0.##} mm";
        if (NoDimensionsToJudge(r, "dims.text_height", "Dimensions",
                requirement, dims, QualitySeverity.Major))
            return;

        var heights = MeasuredCharHeightsMm(dims, sheetHmm);

        // Dimensions exist but none yields a height. This is treated as a failure here, not as
        // unmeasured.
        if (heights.Count == 0)
        {
            Add(r, "dims.text_height", "Dimensions", requirement, false,
                "no measurable dimension text box", QualitySeverity.Major);
            return;
        }

        // Only the smallest height decides the result. The slack means a floor of 2.5 mm passes a
        // minimum as low as 2.45 mm.
        double min = heights.Min();
        Add(r, "dims.text_height", "Dimensions", requirement,
            min >= floorMm - TextHeightSlackMm,
            $"smallest dimension character height {min:0.##} mm", QualitySeverity.Major);
    }

    /// <summary>
    /// The smallest hole still prints large enough to read as a circle at the
    /// largest view scale on the sheet.
    /// </summary>
    private static void SmallestFeatureIsLegible(DrawingQualityReport r,
        DrawingLayoutSnapshot s, ModelGeometryIndex? geometry)
    {
        string requirement = $"the smallest hole still prints at least {MinLegibleFeatureMm} mm across at the view scale";

        if (geometry is null)
        {
            Unmeasured(r, "views.feature_legibility", "Views", requirement,
                "the model's geometry was not indexed, so no feature size could be compared with the view scale",
                QualitySeverity.Major);
            return;
        }

        // Holes of zero or negative diameter are ignored. Cylinders are not considered here.
        var smallest = geometry.Holes
            .Where(hole => hole.DiameterMm > 0)
            .OrderBy(hole => hole.DiameterMm)
            .FirstOrDefault();

        if (smallest is null)
        {
            Add(r, "views.feature_legibility", "Views", requirement,
                true, "the model carries no hole whose printed size could be too small",
                QualitySeverity.Major);
            return;
        }

        // Each view falls back to the sheet scale, and views with no scale at all are dropped.
        var scales = s.Views.Select(view => ViewScale(view, s.Sheet))
            .Where(scale => scale > 0)
            .ToList();

        if (scales.Count == 0)
        {
            Unmeasured(r, "views.feature_legibility", "Views", requirement,
                "no view and no sheet reported a scale to print the feature at",
                QualitySeverity.Major);
            return;
        }

        // The largest scale is used, so the hole passes if any view could print it big enough. For
        // example, Ø0.6 mm at scale 2 prints 1.2 mm and passes.
        double largestScale = scales.Max();
        double printedMm = smallest.DiameterMm * largestScale;

        Add(r, "views.feature_legibility", "Views", requirement,
            printedMm >= MinLegibleFeatureMm,
            $"{smallest.FeatureName ?? smallest.Kind} "
            + $"Ø{smallest.DiameterMm.ToString("0.##", CultureInfo.InvariantCulture)} mm prints "
            + $"Ø{printedMm.ToString("0.###", CultureInfo.InvariantCulture)} mm at the sheet's largest view "
            + $"scale {largestScale.ToString("0.####", CultureInfo.InvariantCulture)}",
            QualitySeverity.Major);
    }

    /// <summary>The view's own scale, else the sheet's, else zero.</summary>
    private static double ViewScale(ViewLayoutInfo view, SheetLayoutInfo sheet)
        => view.ScaleDecimal is double viewScale && viewScale > 0
            ? viewScale
            : sheet.ScaleDecimal is double sheetScale && sheetScale > 0
                ? sheetScale
                : 0.0;

    /// <summary>
    /// A part with circular features needs centre marks or centrelines in the
    /// views those features show in. The geometry index is used when present;
    /// otherwise the model-level flag is the fallback.
    /// </summary>
    private static void CenterGeometryPresent(DrawingQualityReport r,
        DrawingLayoutSnapshot s, bool? modelHasCircularFeatures,
        ModelGeometryIndex? geometry)
    {
        // The indexed geometry takes precedence over the model-level flag, even when the flag says
        // otherwise.
        bool? circles = geometry is null
            ? modelHasCircularFeatures
            : geometry.Holes.Count > 0 || geometry.Cylinders.Count > 0;

        // With no circular features this check passes outright, recorded as Minor.
        if (circles is false)
        {
            Add(r, "annot.center_geometry", "Annotation",
                "cylindrical features carry centre marks or centrelines (ASME Y14.5 / ISO 128)",
                true, "the model has no cylindrical features",
                QualitySeverity.Minor);
            return;
        }

        if (circles is null)
        {
            Unmeasured(r, "annot.center_geometry", "Annotation",
                "cylindrical features carry centre marks or centrelines (ASME Y14.5 / ISO 128)",
                "the model's cylindrical-feature count was not read",
                QualitySeverity.Major);
            return;
        }

        // The same view-type filter is reused as the test for an orthographic view in
        // DimensionedViewsCarryDimensions.
        var viewsWithGeometry = s.Views.Where(
                v => ViewDisplayModes.CarriesCenterGeometry(v.Type))
            .ToList();

        if (viewsWithGeometry.Count == 0)
        {
            Add(r, "annot.center_geometry", "Annotation",
                "cylindrical features carry centre marks or centrelines (ASME Y14.5 / ISO 128)",
                false, "the model has cylindrical features but the sheet carries no view that could show them",
                QualitySeverity.Major);
            return;
        }

        // A view is kept if it shows circles or carries marks. Views with neither are counted
        // below as showing no identifiable geometry.
        var cleared = viewsWithGeometry.Select(v =>
                (View: v,
                 Shown: CirclesShownIn(v, s, geometry),
                 Marks: v.CenterMarkCount + v.CenterLineCount))
            .Where(v => v.Shown > 0 || v.Marks > 0)
            .ToList();

        if (cleared.Count == 0)
        {
            Add(r, "annot.center_geometry", "Annotation",
                "cylindrical features carry centre marks or centrelines (ASME Y14.5 / ISO 128)",
                false,
                $"the model has cylindrical features but none of the {viewsWithGeometry.Count} " +
                "orthographic view(s) carries centre geometry",
                QualitySeverity.Major);
            return;
        }

        // A view that shows circular features but carries no centre mark or
        // centreline fails on its own.
        var uncleared = cleared.Where(v => v.Marks == 0)
            .Select(v => $"{ViewLabel(v.View)} shows {v.Shown} circular feature(s) with no centre mark or centreline")
            .ToList();
        // These are views the capture could not tie to any circle. They are reported in the
        // evidence but do not fail the check.
        int withoutGeometry = viewsWithGeometry.Count - cleared.Count;

        Add(r, "annot.center_geometry", "Annotation",
            "cylindrical features carry centre marks or centrelines (ASME Y14.5 / ISO 128)",
            uncleared.Count == 0,
            uncleared.Count == 0
                ? $"{cleared.Count} of {viewsWithGeometry.Count} orthographic view(s) carry centre geometry"
                  + (withoutGeometry > 0
                      ? $"; {withoutGeometry} showed no circular geometry this capture could identify"
                      : "")
                : string.Join("; ", uncleared),
            QualitySeverity.Major);
    }

    /// <summary>
    /// How many circular features a view displays — circular holes and
    /// cylindrical bosses alike, both of which need a centre mark or centreline.
    /// </summary>
    private static int CirclesShownIn(ViewLayoutInfo view, DrawingLayoutSnapshot s,
        ModelGeometryIndex? geometry)
    {
        // Type names are compared after trimming and lower-casing, so the listed types are
        // expected to be in lower case.
        IReadOnlyList<string> diameterTypes = DimensionCoverageExpectation.DiameterDimensionTypes;

        // Diameter dimensions the sheet places in this view each mark a circle.
        int viaDimensions = s.Dimensions.Count(d =>
            string.Equals(d.OwnerView, view.Name, StringComparison.OrdinalIgnoreCase) &&
            diameterTypes.Contains((d.Type ?? "").Trim().ToLowerInvariant()));

        if (geometry is null)
            return viaDimensions;

        // A view with no known projection is counted on the sheet's dimension
        // evidence alone.
        int? depthAxis = ViewDepthAxis(view);
        if (depthAxis is null)
            return viaDimensions;

        int viaGeometry =
            geometry.Holes.Count(hole => ShowsAsCircle(hole.Axis, depthAxis.Value)) +
            geometry.Cylinders.Count(cylinder => ShowsAsCircle(cylinder.Axis, depthAxis.Value));
        // The dimension count and the geometry count are added together, so one hole can be
        // counted both ways. Only a count above zero matters to the caller.
        return viaDimensions + viaGeometry;
    }

    /// <summary>
    /// True when an axis-aligned feature axis is the view's depth axis — the
    /// circle it defines is seen there in its true shape.
    /// </summary>
    private static bool ShowsAsCircle(DirectionXyz featureAxis, int viewDepthAxis)
        => featureAxis is not null && featureAxis.IsAxisAligned && featureAxis.DominantAxis == viewDepthAxis;

    /// <summary>
    /// The model axis the view looks along (0/1/2 for X/Y/Z), from its
    /// projection role. Null for a view that reports no projection.
    /// </summary>
    private static int? ViewDepthAxis(ViewLayoutInfo view)
    {
        string? projection = ProjectionRole(view);
        if (projection is null)
            return null;

        if (EnvelopeDimensionWriter.ViewAxes(projection) is not { } axes)
            return null;

        // The depth axis is the one axis the two plane axes do not account for.
        return AxisIndexSum - (int)axes.Item1 - (int)axes.Item2;
    }

    /// <summary>The projection a view is laid out as, read from its delivered
    /// orientations first and then its planned identity. Tokens must match a
    /// whole normalised id, never a substring.</summary>
    private static string? ProjectionRole(ViewLayoutInfo view)
    {
        // Delivered orientations are tried before the planned id, and the first candidate that
        // normalises to a role wins.
        foreach (string candidate in SheetViewKinds.Delivered(view).Append(view.PlannedId))
        {
            string? normalized = NormalizeViewToken(candidate);
            if (normalized is not null)
                if (ProjectionRoles.FirstOrDefault(
                        token => string.Equals(normalized, token, StringComparison.Ordinal)) is { } role)
                    return role;
        }
        return null;
    }

    private static string? NormalizeViewToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        // For example, "*View_Top_2" becomes "view-top-2", then "top-2", then "top" below.
        string normalized = token.Trim().TrimStart('*').ToLowerInvariant()
            .Replace('_', '-');
        if (normalized.StartsWith(PlannedViewIdPrefix, StringComparison.Ordinal))
            normalized = normalized[PlannedViewIdPrefix.Length..];

        int separator = normalized.LastIndexOf('-');
        // A trailing number is stripped only when a name precedes the dash and digits follow it.
        // "-2" and "top-" are kept as they are.
        if (separator > 0 && separator < normalized.Length - 1 &&
            normalized[(separator + 1)..].All(char.IsDigit))
            normalized = normalized[..separator];

        return normalized.Length == 0 ? null : normalized;
    }

    private static string ViewLabel(ViewLayoutInfo view)
        => !string.IsNullOrWhiteSpace(view.Name) ? view.Name : UnnamedView;

    private static void SectionViewWhenRequired(DrawingQualityReport r,
        DrawingLayoutSnapshot s, bool sectionRequired)
    {
        // Is matches a substring of the planned id, so any planned id containing "section" counts.
        bool present = s.Views.Any(v => Is(v, "section"));
        Add(r, "views.section_when_internal", "Views",
            "a section view exists when the part has internal features",
            !sectionRequired || present,
            sectionRequired
                ? present ? "internal features are shown in section" : "internal features exist but no section view is on the sheet"
                : "no section required",
            QualitySeverity.Major);
    }

    private static void LeadersNotDragged(DrawingQualityReport r, DimensionSet dims,
        double sheetWidthMetres, double sheetHeightMetres)
    {
        string requirement = $"dimension text sits within {LeaderMetrics.MaxLeaderMillimetres} mm of the feature it measures";
        if (NoDimensionsToJudge(r, "dims.leader_length", "Dimensions",
                requirement, dims, QualitySeverity.Major))
            return;

        // Without any arrowhead geometry, leader length cannot be measured. A single dimension
        // with arrowheads is enough to proceed.
        if (!dims.Any(d => d.Arrowheads is { Count: > 0 }))
        {
            Unmeasured(r, "dims.leader_length", "Dimensions", requirement,
                "no dimension exposed arrowhead geometry", QualitySeverity.Major);
            return;
        }

        var dragged = dims
            .Where(d => LeaderMetrics.IsDragging(d, sheetWidthMetres, sheetHeightMetres, out _))
            .ToList();

        Add(r, "dims.leader_length", "Dimensions", requirement,
            dragged.Count == 0,
            dragged.Count == 0
                ? "no dragged dimension text"
                : $"{dragged.Count} dimension(s) dragged far from their feature",
            QualitySeverity.Major);
    }

    /// <summary>
    /// No orthographic view goes without dimensions: the rule is per view, not
    /// per sheet.
    /// </summary>
    private static void DimensionedViewsCarryDimensions(DrawingQualityReport r,
        List<ViewLayoutInfo> views, DimensionSet dims)
    {
        if (NoDimensionsToJudge(r, "dims.every_view", "Dimensions",
                "every orthographic view carries dimensions", dims, QualitySeverity.Major))
            return;

        var ortho = views.Where(v => ViewDisplayModes.CarriesCenterGeometry(v.Type)).ToList();
        if (ortho.Count == 0)
        {
            Add(r, "dims.every_view", "Dimensions",
                "every orthographic view carries dimensions",
                false, $"0 of the {views.Count} view(s) on the sheet are orthographic",
                QualitySeverity.Major);
            return;
        }

        // Ownership is matched by view name, case-insensitively. Views with no name therefore
        // collect no dimensions and are listed as bare.
        var bare = ortho.Where(v => !dims.Any(
                d => string.Equals(d.OwnerView, v.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(ViewLabel)
            .ToList();
        int carrying = ortho.Count - bare.Count;

        Add(r, "dims.every_view", "Dimensions",
            "every orthographic view carries dimensions",
            bare.Count == 0,
            bare.Count == 0
                ? $"all {ortho.Count} orthographic view(s) carry dimensions"
                : $"{carrying} of {ortho.Count} orthographic view(s) carry dimensions — " +
                  $"none on: {string.Join(", ", bare)}",
            QualitySeverity.Major);
    }

    /// <summary>
    /// Dimension text is not printed over a view it does not measure.
    /// </summary>
    private static void DimensionTextClearOfGeometry(DrawingQualityReport r,
        List<ViewLayoutInfo> views, DimensionSet dims)
    {
        if (NoDimensionsToJudge(r, "dims.clear_of_geometry", "Dimensions",
                "no dimension text is printed over view geometry", dims, QualitySeverity.Major))
            return;

        var measured = dims.Where(d => d.TextBox is { Length: >= 4 }).ToList();
        if (measured.Count == 0)
        {
            Unmeasured(r, "dims.clear_of_geometry", "Dimensions",
                "no dimension text is printed over view geometry",
                "no dimension exposed a text box",
                QualitySeverity.Major);
            return;
        }

        // The text box is tested against every other view's outline. A text box over its own view
        // is allowed.
        int crowded = measured.Count(d => views.Any(v =>
            !string.Equals(d.OwnerView, v.Name, StringComparison.OrdinalIgnoreCase) &&
            RectGeometry.Intersect(d.TextBox!, v.Outline)));

        Add(r, "dims.clear_of_geometry", "Dimensions",
            "no dimension text is printed over a view it does not measure",
            crowded == 0,
            crowded == 0
                ? $"{measured.Count} text box(es) all clear of the other views"
                : $"{crowded} dimension text(s) printed over another view",
            QualitySeverity.Major);
    }

    /// <summary>
    /// A dimension value reads horizontally or vertically, never slewed.
    /// </summary>
    private static void DimensionTextReadsSquare(DrawingQualityReport r, DimensionSet dims)
    {
        if (NoDimensionsToJudge(r, "dims.text_upright", "Dimensions",
                "every value reads horizontally or vertically", dims, QualitySeverity.Major))
            return;

        // Dimensions with no reported angle are left out. The check judges only those that
        // reported one.
        var measured = dims.Where(d => d.TextAngleDegrees is not null).ToList();
        if (measured.Count == 0)
        {
            Unmeasured(r, "dims.text_upright", "Dimensions",
                "every value reads horizontally or vertically",
                "no dimension reported a text angle",
                QualitySeverity.Major);
            return;
        }

        var tilted = measured.Where(d => !ReadsSquare(d.TextAngleDegrees!.Value)).ToList();

        Add(r, "dims.text_upright", "Dimensions",
            "every value reads horizontally or vertically",
            tilted.Count == 0,
            tilted.Count == 0
                ? $"all {measured.Count} value(s) read square"
                : $"{tilted.Count} value(s) print at an angle: " + string.Join(", ",
                    tilted.Select(d => $"{(d.FullName ?? d.DimensionId)} at {Normalise(d.TextAngleDegrees!.Value):0.#}°")),
            QualitySeverity.Major);
    }

    /// <summary>True when the value reads along a horizontal or vertical line,
    /// within <see cref="MaxTextTiltDegrees"/>, whichever way up it sits.</summary>
    public static bool ReadsSquare(double angleDegrees)
    {
        double a = Normalise(angleDegrees);
        // Within 5° of 0° or 90° passes. For example, 4° and 86° pass, and 45° fails.
        return a <= MaxTextTiltDegrees || Math.Abs(a - 90.0) <= MaxTextTiltDegrees;
    }

    private static double Normalise(double angleDegrees)
    {
        // This folds any angle onto 0–90°. For example, 175° becomes 5°, and -93° becomes 87°.
        double a = Math.Abs(angleDegrees) % 180.0;
        return a > 90.0 ? 180.0 - a : a;
    }

    /// <summary>
    /// No two leaders cross — a leader that runs through another makes the
    /// reader trace both lines to tell which value belongs to which feature.
    /// </summary>
    private static void LeadersDoNotCross(DrawingQualityReport r, DimensionSet dims,
        double wmm, double hmm)
    {
        if (NoDimensionsToJudge(r, "annot.no_crossing_leaders", "Annotation",
                "no two dimension leaders cross", dims, QualitySeverity.Major))
            return;

        var legs = new List<(double[] mm0, double[] mm1)>();
        foreach (var d in dims)
        {
            // The leg runs from the first arrowhead with two coordinates to the text centre, both
            // in millimetres. Dimensions lacking either end are skipped.
            if (d.Arrowheads is not { Count: > 0 } heads) continue;
            if (d.TextBox is not { Length: >= 4 } tb) continue;

            // Leader runs from the text centre to the first readable arrow head.
            var textCentre = new double[] { (tb[0] + tb[2]) / 2 * wmm, (tb[1] + tb[3]) / 2 * hmm };
            var head = heads.FirstOrDefault(t => t is { Length: >= 2 });
            if (head is null) continue;
            legs.Add((new[] { head[0] * wmm, head[1] * hmm }, textCentre));
        }

        // Too few measured legs is UNMEASURED, not PASS.
        int needed = Math.Min(2, dims.Count);
        if (legs.Count < needed)
        {
            Unmeasured(r, "annot.no_crossing_leaders", "Annotation",
                "no two dimension leaders cross",
                $"only {legs.Count} of {dims.Count} dimension(s) exposed leader geometry",
                QualitySeverity.Major);
            return;
        }
        // Only reached when there is a single dimension with a leg. One leader cannot cross
        // another, so the check passes.
        if (legs.Count < 2)
        {
            Add(r, "annot.no_crossing_leaders", "Annotation",
                "no two dimension leaders cross",
                true, $"{legs.Count} measurable leader(s)",
                QualitySeverity.Major);
            return;
        }

        int crossings = AnnotationLaneSolver.CrossingPairs(legs);

        Add(r, "annot.no_crossing_leaders", "Annotation",
            "no two dimension leaders cross",
            crossings == 0,
            crossings == 0
                ? $"{legs.Count} leader(s), none crossing"
                : $"{crossings} leader pair(s) cross — the reader has to trace which value belongs to which feature",
            QualitySeverity.Major);
    }

    /// <summary>
    /// The sheet scale is one of the preferred ratios of the drafting standard.
    /// </summary>
    private static void ScaleIsStandard(DrawingQualityReport r,
        DrawingLayoutSnapshot s, string? draftingStandard)
    {
        string standard = FamilyNames.Canonical(draftingStandard);
        // A missing sheet scale becomes 0, which never matches a ladder rung, so the check fails
        // with "unreadable".
        double scale = s.Sheet.ScaleDecimal ?? 0.0;
        double[] ladder = StandardScaleLadder.ForStandard(draftingStandard);
        // The scale must equal a ladder rung to within 1e-9, so a near-standard scale such as
        // 0.499 fails.
        bool ok = scale > 0 && ladder.Any(v => Math.Abs(v - scale) < ScaleLadderTolerance);

        Add(r, "sheet.standard_scale", "Sheet",
            $"the sheet scale is a {standard} preferred ratio",
            ok,
            scale > 0 ? $"sheet scale {s.Sheet.ScaleDisplay ?? scale.ToString(CultureInfo.InvariantCulture)}"
                      : "sheet scale unreadable",
            QualitySeverity.Minor);
    }

    /// <summary>
    /// The title block's SCALE cell states the scale the sheet is actually at.
    /// Only notes that belong to no view are read as title-block cells.
    /// </summary>
    private static void ScaleCellMatchesSheet(DrawingQualityReport r, DrawingLayoutSnapshot s)
    {
        string? display = s.Sheet.ScaleDisplay;
        // Notes owned by a named view are excluded. Notes with no owner, or an owner matching no
        // view, are treated as title-block cells.
        var sheetNotes = s.Notes
            .Where(note => !s.Views.Any(view => string.Equals(view.Name, note.OwnerView, StringComparison.Ordinal)))
            .ToList();
        string? cell = sheetNotes.Select(n => n.Text)
            .FirstOrDefault(t => !string.IsNullOrEmpty(t) && t.StartsWith("SCALE", StringComparison.OrdinalIgnoreCase));

        // The sheet's decimal scale is preferred. The displayed scale string is parsed only when
        // it is missing.
        double? sheetScale = s.Sheet.ScaleDecimal ?? WrittenScales.Of(display);
        double? stated = WrittenScales.StatedIn(cell);

        if (cell is null || sheetScale is not > 0)
        {
            Unmeasured(r, "titleblock.scale_truthful", "Title block",
                "the SCALE cell states the sheet's actual scale",
                "no readable SCALE cell or sheet scale", QualitySeverity.Major);
            return;
        }

        string shown = display ?? PlanScaleResolver.ScaleDisplay(sheetScale.Value);

        // The SCALE label was found but its value could not be read. A separate note that shows
        // the value itself is accepted as the cell.
        if (stated is not > 0)
        {
            if (!sheetNotes.Any(n => ScaleValueNote(n.Text, shown)))
            {
                Unmeasured(r, "titleblock.scale_truthful", "Title block",
                    "the SCALE cell states the sheet's actual scale",
                    "no readable SCALE cell or sheet scale", QualitySeverity.Major);
                return;
            }

            Add(r, "titleblock.scale_truthful", "Title block",
                "the SCALE cell states the sheet's actual scale",
                true, "the sheet's " + shown + " scale renders in the title block",
                QualitySeverity.Blocker);
            return;
        }

        // The tolerance is relative. For example, with a sheet scale of 0.5, stated values from
        // 0.495 to 0.505 pass.
        bool matches = Math.Abs(stated.Value - sheetScale.Value) <= sheetScale.Value * ScaleCellTolerance;
        Add(r, "titleblock.scale_truthful", "Title block",
            "the SCALE cell states the sheet's actual scale",
            matches,
            matches
                ? "cell reads '" + cell.Trim() + "', sheet is " + shown
                : "cell reads '" + cell.Trim() + "' but the sheet is " + shown,
            QualitySeverity.Blocker);
    }

    /// <summary>True when a note's text is the scale value itself, with or without a SCALE label.</summary>
    private static bool ScaleValueNote(string? text, string display)
    {
        // Only three exact forms are accepted: the bare value, "SCALE value", and "SCALE: value",
        // all compared case-insensitively.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string trimmed = text.Trim();
        return string.Equals(trimmed, display, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "SCALE " + display, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "SCALE: " + display, StringComparison.OrdinalIgnoreCase);
    }

    private static void PictorialViewPresent(DrawingQualityReport r, DrawingLayoutSnapshot s)
    {
        // Is matches a substring of the planned id, so "iso" matches any planned id containing
        // those letters.
        bool ok = s.Views.Any(v => Is(v, "isometric") || Is(v, "iso"));
        Add(r, "views.pictorial", "Views",
            "a pictorial (isometric) view aids interpretation", ok,
            ok ? "isometric view present" : "no isometric view",
            QualitySeverity.Minor);
    }

    private static void RevisionTableUsable(DrawingQualityReport r, DrawingLayoutSnapshot s)
    {
        // A table with header rows but no data is present but records nothing.
        var t = s.Tables.FirstOrDefault(t => (t.Type ?? "").IndexOf("Revision", StringComparison.OrdinalIgnoreCase) >= 0);
        if (t is null)
        {
            Add(r, "tables.revision", "Tables",
                "a revision table, if present, carries at least one revision",
                true, "no revision table on the sheet", QualitySeverity.Minor);
            return;
        }

        // Two header rows are assumed. For example, three rows give one data row and pass, while
        // two rows give zero and fail.
        int dataRows = t.RowCount - RevisionTableHeaderRows;
        Add(r, "tables.revision", "Tables",
            "a revision table carries at least one revision row",
            dataRows >= 1,
            dataRows >= 1
                ? $"{dataRows} revision row(s)"
                : $"revision table has {t.RowCount} row(s), all headers — decoration, not a record",
            QualitySeverity.Minor);
    }

    // ---- identity visibility -------------------------------------------------

    /// <summary>
    /// The supplied value, or — when none was supplied — the first filled
    /// title-block field that maps to the slot.
    /// </summary>
    private static string? Coalesce(string? supplied, DrawingLayoutSnapshot s, TitleBlockSlot slot)
        => string.IsNullOrWhiteSpace(supplied)
            ? s.TitleBlock
                .Where(f => !string.IsNullOrWhiteSpace(f.Value) && TitleBlockFieldMapper.Map(f.Name) == slot)
                .Select(f => f.Value)
                .FirstOrDefault()
            : supplied;

    private static void IdentityVisible(DrawingQualityReport r, DrawingLayoutSnapshot s,
        string? drawingNumber, string? title)
    {
        // Supplied values win. The title block is used only when the caller passed none.
        drawingNumber = Coalesce(drawingNumber, s, TitleBlockSlot.DrawingNumber);
        title = Coalesce(title, s, TitleBlockSlot.Description);

        if (string.IsNullOrWhiteSpace(drawingNumber))
        {
            Add(r, "titleblock.identity", "Title block",
                "the sheet carries a drawing number",
                false, "neither the plan nor the sheet's own title block carries a drawing number",
                QualitySeverity.Blocker);
            return;
        }

        bool numberShown = Displayed(drawingNumber);
        // A missing title does not fail the check; only a known but undisplayed title does.
        bool titleShown = string.IsNullOrWhiteSpace(title) || Displayed(title);

        Add(r, "titleblock.identity", "Title block",
            "the drawing number (and title, when known) are visible",
            numberShown && titleShown,
            numberShown
                ? titleShown
                    ? "'" + drawingNumber + "' renders on the sheet"
                    : "'" + title + "' is stored but no note displays it"
                : "'" + drawingNumber + "' is stored but no note displays it — the sheet is unidentifiable",
            QualitySeverity.Blocker);

        // This is a case-insensitive substring match in any note, so a number that is contained in
        // a longer note still counts as shown.
        bool Displayed(string value)
            => !string.IsNullOrWhiteSpace(value) && s.Notes.Any(n =>
                !string.IsNullOrEmpty(n.Text)
                && n.Text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static void ToleranceBlockFilled(DrawingQualityReport r, DrawingLayoutSnapshot s)
    {
        string? block = s.Notes.Select(n => n.Text)
            .FirstOrDefault(t => !string.IsNullOrEmpty(t) && t.IndexOf("TOLERANCES", StringComparison.OrdinalIgnoreCase) >= 0);
        // Limits read from the tolerance cells count even when no note mentions TOLERANCES.
        var limits = GeneralToleranceReader.LimitsOn(ToleranceCells.On(s));

        if (block is null && limits is null)
        {
            Add(r, "titleblock.general_tolerances", "Title block",
                "a general tolerance block states what undimensioned features must hold",
                false, "no general tolerance block on the sheet", QualitySeverity.Blocker);
            return;
        }

        // Without parsed limits, a block with any digit at all counts as filled, including a digit
        // in its label text.
        bool filled = limits is not null || (block is not null && block.Any(char.IsDigit));
        Add(r, "titleblock.general_tolerances", "Title block",
            "the general tolerance block carries values, not just labels",
            filled,
            filled
                ? "tolerance block carries numeric limits"
                : "tolerance block is present but every limit is blank — nothing is manufacturable to it",
            QualitySeverity.Blocker);
    }

    /// <summary>True when the view's type is the token, or its planned id contains it.</summary>
    private static bool Is(ViewLayoutInfo v, string token)
        => string.Equals(v.Type, token, StringComparison.OrdinalIgnoreCase)
           || (v.PlannedId ?? "").IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
}
