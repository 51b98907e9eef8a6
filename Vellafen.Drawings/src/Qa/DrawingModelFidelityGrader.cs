using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// What is on the page, against what the part is.
///
/// This one asks the part. It reads the typed model geometry index (<see cref="ModelGeometryIndex"/>)
/// and checks that every hole on the part is called out somewhere on the sheet, that the part
/// envelope is dimensioned, that internal features are shown in a section, and that the
/// dimension values printed on the sheet correspond to measured lengths rather than
/// invented figures.
/// </summary>
public static class DrawingModelFidelityGrader
{
    /// <summary>
    /// A dimension value on the sheet must match some measured length within this
    /// tolerance, in millimetres.
    /// </summary>
    public const double DimensionMatchToleranceMm = 0.05;

    /// <summary>
    /// The part envelope must be dimensioned to within this tolerance, in millimetres.
    /// </summary>
    public const double EnvelopeMatchToleranceMm = 0.5;

    /// <summary>Two scale ratios are the same scale within this fraction.</summary>
    public const double ScaleMatchTolerance = 0.001;

    /// <summary>
    /// Grade the drawing the model produced. A model that was never indexed, or whose
    /// index measured no faces, fails rather than passes; the report counts only the
    /// checks that ran.
    /// </summary>
    public static DrawingFidelityGrade Grade(
        DrawingLayoutSnapshot? snapshot,
        ModelContextSummary? model,
        DrawingPlan? plan)
    {
        // Every check goes through the local Check, so Checked and Passed always count the same
        // calls and a failure always leaves exactly one finding.
        var findings = new List<FidelityFinding>();
        int checks = 0, passed = 0;

        void Check(bool ok, string code, string message, bool blocking = true)
        {
            checks++;
            if (ok) passed++;
            else findings.Add(new FidelityFinding(code, message, blocking));
        }

        // With no sheet there is nothing to count, so the grade is one failed blocking check:
        // score 0 and never release ready.
        if (snapshot is null)
            return new DrawingFidelityGrade(
                1, 0, [new FidelityFinding("layout_error_present", "no drawing was produced to grade", true)]);

        // Only dimensions with a numeric value are compared against the part; a dimension without
        // one still counts toward the no-dimensions check but never toward envelope coverage.
        var sheetValues = snapshot.Dimensions
            .Where(d => d.ValueMm is not null)
            .Select(d => d.ValueMm!.Value)
            .ToList();

        // The assembly branch replaces the no-dimensions check with the bill-of-materials and
        // balloon checks; the geometry, planned-view and scale checks run for both kinds.
        bool isAssembly = !DrawingTypeScope.CarriesPartDrawingContent(model);

        if (isAssembly)
        {
            // An assembly print identifies its parts through the bill of materials,
            // not by holes and section views, so that is what must be there.
            Check(snapshot.Tables.Any(t =>
                      string.Equals(t.Type, "bom", StringComparison.OrdinalIgnoreCase) && t.RowCount > 1),
                  "assembly_bom_missing",
                  snapshot.Tables.Any(t => string.Equals(t.Type, "bom", StringComparison.OrdinalIgnoreCase))
                      ? "the bill of materials is on the sheet but lists no components, so the parts on the sheet cannot be ordered or identified"
                      : "an assembly drawing carries a bill of materials and this sheet has none — without it the parts on the sheet cannot be ordered or identified");
            // Balloon count is checked apart from the bill of materials, so a sheet with a table
            // but no balloons still fails one check.
            Check(snapshot.BalloonCount > 0, "assembly_balloons_missing",
                "no balloons tie the views to the bill of materials");
        }
        else
        {
            Check(snapshot.Dimensions.Count > 0, "no_dimensions_at_all",
                "the sheet carries no dimensions at all — nothing on it can be manufactured from");
        }

        // A sheet whose own layout reading reports a release-blocking issue cannot be
        // correct. Which issues block release is decided by `DrawingLayoutScore`, not by
        // a separate list kept here.
        Check(!snapshot.Issues.Any(DrawingLayoutScore.IsReleaseBlocking),
              "layout_error_present",
              $"the layout reader reports {snapshot.Issues.Count(DrawingLayoutScore.IsReleaseBlocking)} " +
              "release-blocking issue(s) on the finished sheet");

        // An index that measured nothing proves nothing, so a sheet that could not be
        // checked against the part fails instead of passing by default.
        ModelGeometryIndex? geometry = model?.Geometry;
        // This check runs for assemblies too, so an assembly whose model was never indexed is also
        // not release ready.
        Check(geometry is { FaceCount: > 0 }, "geometry_index_unavailable",
              geometry is null
                  ? "the model was never indexed, so nothing on this sheet was checked against the part — the sheet is ungraded, not correct"
                  : "the model index measured no faces, so no hole, envelope or section check could run against the part — the sheet is ungraded, not correct");

        // A geometry index with zero faces still reaches the part checks below; each one returns
        // early or finds nothing when its data is empty.
        if (geometry is not null && !isAssembly)
        {
            bool isSheetMetal = model?.IsSheetMetal ?? false;

            // Where the sheet-metal blank defines the profile, the envelope check is
            // skipped, not passed.
            bool definesProfile = SheetMetalBlank.DefinesTheProfile(isSheetMetal, snapshot);
            // Skipping the envelope check adds nothing to Checked, so a sheet-metal blank neither
            // gains nor loses score for it.
            if (!definesProfile)
                GradeEnvelopeCoverage(geometry, sheetValues, Check);

            // The blank decision is passed on so the hole list matches what the sheet is expected
            // to show.
            GradeHoleCoverage(SheetMetalBlank.HolesTheSheetMustCallOut(geometry, definesProfile),
                              snapshot, Check);
            GradeSectionPresence(geometry, isSheetMetal, snapshot, plan, Check);
            GradeDimensionTruth(geometry, snapshot, sheetValues, Check);
        }

        GradePlannedViews(plan, snapshot, Check);
        GradeTitleBlockScale(snapshot, Check);

        return new DrawingFidelityGrade(checks, passed, findings);
    }

    /// <summary>
    /// A hole the part contains with no feature callout on the sheet means the part
    /// was redesigned and the print was not.
    /// </summary>
    private static void GradeHoleCoverage(
        IEnumerable<IndexedHole> holes, DrawingLayoutSnapshot snapshot, Action<bool, string, string, bool> check)
    {
        // Count the holes the sheet actually has to call out (`SheetMetalBlank`), not all the
        // B-Rep holes.
        var groups = holes
            .GroupBy(h => Math.Round(h.DiameterMm, 2))
            .OrderByDescending(g => g.Count())
            .ToList();
        // One check per distinct diameter, not per hole: eight holes of D6 and two of D10 make two
        // checks, with the larger group reported first.
        foreach (var group in groups)
        {
            // Diameters were grouped after rounding to two places, so 5.999 and 6.004 both fall in
            // the D6 group.
            double diameter = group.Key;
            bool called = snapshot.Dimensions.Any(d => CallsOutDiameter(d, diameter))
                          || snapshot.Notes.Any(n => MentionsDiameter(n.Text, diameter));
            // A note that names the diameter counts as a callout. The same helper reads
            // the note as writes it, see `DiameterCallout`.
            check(called, "hole_group_uncalled",
                  $"{group.Count()} hole(s) of D{Format(diameter)} mm are on the part and nothing on the sheet " +
                  "calls that diameter out", true);
        }
    }

    /// <summary>An overall envelope edge of the part must be dimensioned somewhere.</summary>
    private static void GradeEnvelopeCoverage(
        ModelGeometryIndex geometry, IReadOnlyList<double> dimensionValues, Action<bool, string, string, bool> check)
    {
        // No envelope means no envelope checks at all, not a failure; the face-count check already
        // covers an unmeasured part.
        ExtentsMm? envelope = geometry.Envelope;
        if (envelope is null) return;

        foreach (int axis in GeometryAxis.All)
        {
            double span = envelope.Along(axis);
            // A flat or unmeasured axis is skipped so a zero span never demands a dimension.
            if (span <= 0.0) continue;
            // Always advisory.
            bool ok = dimensionValues.Any(v => Close(v, span, EnvelopeMatchToleranceMm));
            // One advisory check per axis: a 120 x 80 x 0 part gives two checks, and a sheet
            // reading 119.6 still covers 120 within 0.5 mm.
            check(ok, "envelope_dimension_missing",
                  $"the part measures {Format(span)} mm along {GeometryAxis.Name(axis)} and no dimension on the " +
                  "sheet carries that overall size", false);
        }
    }

    /// <summary>
    /// A part with internal features must be shown in a section, or those features
    /// exist in the part only. A plan that leaves out the section by choice is not
    /// judged.
    /// </summary>
    private static void GradeSectionPresence(
        ModelGeometryIndex geometry, bool isSheetMetal, DrawingLayoutSnapshot snapshot,
        DrawingPlan? plan,
        Action<bool, string, string, bool> check)
    {
        // The plan's choice wins even when the geometry calls for a section, so no check is
        // counted.
        if (plan?.Meta.LeavesOutASectionByChoice == true) return;

        // The same expectation the dimension coverage reads.
        if (DimensionCoverageExpectation.InternalSection(geometry, isSheetMetal) is not { } model) return;

        // A view counts as a section by its kind, by "section" anywhere in its name in any case,
        // or by carrying section lines.
        bool sectionPresent = snapshot.Views.Any(v =>
            DrawingViewKinds.IsSection(v.Type)
            || (v.Name?.IndexOf("section", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
            || v.SectionLines is { Count: > 0 });

        check(sectionPresent, "section_missing_for_internal_features",
              $"the model carries {model.Source}, and the sheet has no section to show them", true);
    }

    /// <summary>
    /// Every dimension the sheet prints must correspond to something measured. This is
    /// the check that catches a plausible-looking number nobody computed.
    /// </summary>
    private static void GradeDimensionTruth(
        ModelGeometryIndex geometry, DrawingLayoutSnapshot snapshot,
        IReadOnlyList<double> dimensionValues, Action<bool, string, string, bool> check)
    {
        // Every dimension with a positive value is checked; a mismatch is advisory.
        var known = KnownModelLengths(geometry);
        // With nothing measured, every printed value would fail, so no check is counted instead.
        if (known.Count == 0) return;

        foreach (var dimension in snapshot.Dimensions)
        {
            // Zero, negative and missing values are skipped rather than failed.
            if (dimension.ValueMm is not { } v || v <= 0.0) continue;
            // The tolerance here is 0.05 mm against the three-place rounded set, so 25.04 matches
            // a measured 25 but 25.06 does not.
            check(known.Any(k => Close(k, v, DimensionMatchToleranceMm)), "dimension_value_not_in_model",
                  $"dimension '{dimension.DimensionId ?? dimension.FullName ?? "(unnamed)"}' reads {Format(v)} mm " +
                  "and no measured length on the model matches it", false);
        }
    }

    /// <summary>
    /// The distance of every located hole from each face of the part envelope, along
    /// every axis, so that position dimensions on the sheet are recognised as measured.
    /// </summary>
    private static void AddDatumPositions(HashSet<double> known, ModelGeometryIndex geometry)
    {
        // Positions are only measured against the envelope; without one no datum distances are
        // added.
        if (geometry.Envelope is not { } envelope) return;

        foreach (var hole in geometry.Holes)
        {
            if (hole.Position is not { } position) continue;
            foreach (int axis in GeometryAxis.All)
            {
                // Both sides are added because a position may be dimensioned from either face: a
                // hole at x 30 in an envelope from 0 to 100 adds 30 and 70.
                Add(known, Math.Abs(position.Along(axis) - envelope.MinAlong(axis)));
                Add(known, Math.Abs(envelope.MaxAlong(axis) - position.Along(axis)));
            }
        }
    }

    /// <summary>
    /// Every length the model measured, rounded to three places.
    /// </summary>
    private static HashSet<double> KnownModelLengths(ModelGeometryIndex geometry)
    {
        // A set, so the same length reached from several sources is stored once after rounding.
        var known = new HashSet<double>();
        foreach (var hole in geometry.Holes)
        {
            Add(known, hole.DiameterMm);
            Add(known, hole.DepthMm);
            Add(known, hole.CounterboreDiameterMm);
            Add(known, hole.CountersinkDiameterMm);
        }
        foreach (var cylinder in geometry.Cylinders)
        {
            // Both radius and diameter are added, since a cylinder may be dimensioned either way.
            Add(known, cylinder.RadiusMm);
            Add(known, cylinder.RadiusMm * 2.0);
        }
        AddDatumPositions(known, geometry);
        foreach (var feature in geometry.Features)
        {
            foreach (var dimension in feature.Dimensions)
                Add(known, dimension.ValueMm);
            if (feature.Extents is { } e)
            {
                Add(known, e.LengthX);
                Add(known, e.LengthY);
                Add(known, e.LengthZ);
            }
        }
        if (geometry.Envelope is { } env)
        {
            Add(known, env.LengthX);
            Add(known, env.LengthY);
            Add(known, env.LengthZ);
        }
        // Radii, the other quantity a sheet dimensions.
        foreach (var hole in geometry.Holes) Add(known, hole.DiameterMm / 2.0);
        // This radius was already added above; the set keeps it once.
        foreach (var cylinder in geometry.Cylinders) Add(known, cylinder.RadiusMm);
        return known;
    }

    private static void Add(HashSet<double> known, double? value)
    {
        // Null, zero and negative values are dropped, so an unmeasured depth never makes zero a
        // known length.
        if (value is > 0.0) known.Add(Math.Round(value.Value, 3));
    }

    /// <summary>
    /// Every view the plan required must be on the sheet. A required section that the
    /// run silently did not create leaves the print without the geometry the plan said
    /// was needed, and nothing downstream would notice.
    /// </summary>
    private static void GradePlannedViews(
        DrawingPlan? plan, DrawingLayoutSnapshot snapshot, Action<bool, string, string, bool> check)
    {
        // A plan with no sheets has nothing to require, so no check runs.
        if (plan?.Sheets is not { Count: > 0 }) return;

        PlanSheetScope scope = PlanSheetScoping.ForSnapshot(plan, snapshot);
        // When the sheet cannot be matched to a plan sheet, this counts as one blocking failure
        // rather than being skipped.
        if (!scope.Identified)
        {
            check(false, "planned_view_missing", scope.CouldNotIdentify, true);
            return;
        }

        IReadOnlyList<DrawingViewSpec> required = scope.Required;
        if (required.Count == 0) return;
        // Only the count is compared, not which views: any three views satisfy a plan requiring
        // three.
        check(snapshot.Views.Count >= required.Count,
            "planned_view_missing",
            $"sheet '{scope.ResolvedSheetName}' required {required.Count} view(s) and carries " +
            $"{snapshot.Views.Count}", true);
    }

    /// <summary>The sheet's stated scale must be the scale its main view is drawn at.</summary>
    private static void GradeTitleBlockScale(
        DrawingLayoutSnapshot snapshot, Action<bool, string, string, bool> check)
    {
        // A missing or non-positive sheet scale skips the check; it is not a failure.
        if (snapshot.Sheet.ScaleDecimal is not { } sheetScale || sheetScale <= 0.0) return;

        // A detail view magnifies its own region, so its scale disagrees
        // with the sheet's by design.
        double sheetViewScale = snapshot.Views
            .Where(v => v.ScaleDecimal is { } s && s > 0.0 && !DrawingViewKinds.IsDetail(v.Type))
            .Select(v => v.ScaleDecimal!.Value)
            .FirstOrDefault();

        // FirstOrDefault gives 0 when no view qualifies, so this also covers a sheet that has only
        // detail views.
        if (sheetViewScale <= 0.0) return;
        // The first non-detail view in sheet order is taken as the main view; 0.5 against 0.5004
        // passes within 0.001.
        check(Close(sheetViewScale, sheetScale, ScaleMatchTolerance), "title_block_scale_disagrees",
              $"the sheet scale reads {Format(sheetScale)} and the main view is drawn at {Format(sheetViewScale)}",
              false);
    }

    private static bool CallsOutDiameter(DimensionLayoutInfo dimension, double diameter) =>
        // Whether a dimension states the diameter is decided by `DiameterCallout`, the
        // one helper every reader of a diameter callout shares.
        DiameterCallout.StatedBy(dimension, diameter);

    /// <summary>
    /// Whether a note's text names the diameter, read by `DiameterCallout` so that the
    /// comparison follows the same number formatting as the writer.
    /// </summary>
    private static bool MentionsDiameter(string text, double diameter) =>
        DiameterCallout.MentionedIn(text, diameter);

    /// <summary>
    /// The tolerance is absolute in the units of its arguments: millimetres for lengths, a plain
    /// ratio for scales.
    /// </summary>
    private static bool Close(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in messages; 12.5 prints as 12.5 and
    /// 12.0 as 12.
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
