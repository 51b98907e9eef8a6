using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Chooses the bounded dimension set from the view plan.
/// </summary>
public static class DimensionSelector
{
    public const int MinSourcesForTypeProhibition = 3;

    /// <summary>
    /// This set ignores case, but ReasonFor compares in lower case, so kinds in any casing select
    /// the same reason.
    /// </summary>
    private static readonly HashSet<string> DimensionableKinds = new(StringComparer.OrdinalIgnoreCase)
        { "front", "top", "right", "left", "bottom", "back", "projected", "section", "flat_pattern", "auxiliary" };

    public static DimensionImportPlan Select(IReadOnlyList<DrawingViewSpec> views, DimensionPolicy policy,
        DrawingDecisions decisions, int maxDimsPerView,
        IReadOnlyList<PlannedNote>? plannedNotes = null, ModelContextSummary? model = null,
        string? docUnits = null, DrawingRequest? request = null, bool? cosmeticThreads = null,
        DrawnSheet sheet = default)
    {
        // Policy may be null. Every policy read below is null-conditional, and the habits then
        // stay undecided.
        if (views is null) throw new ArgumentNullException(nameof(views));
        if (decisions is null) throw new ArgumentNullException(nameof(decisions));

        var hasSection = views.Any(v => DrawingViewKinds.Is(v.Kind, "section"));
        var targets = new List<ViewDimensionTarget>();
        // The dimensioned views, most-important first: the bounded hint budget serves them in that order, so a
        // section is offered before the flat-pattern.
        var dimensionedViews = views
            .Where(view => !string.IsNullOrWhiteSpace(view.Id) && DimensionableKinds.Contains(view.Kind))
            .OrderBy(view => AnnotationCapacityPolicy.Priority(view.Kind)).ToList();

        // Capacity is the SHEET's, not the caller's: the views that fit this sheet get a guaranteed share of the
        // budget, and no dimension is allocated to a view the sheet cannot show.
        var capacity = AnnotationCapacityPolicy.Allocate(dimensionedViews, policy, maxDimsPerView,
            ViewAnnotationCapacity.ByViewId(dimensionedViews, sheet));

        // A BUILT TO CAD DATA note (or one saying features are left undimensioned per the CAD data) means hole
        // locations are not dimensioned.
        var hasWallThicknessNote = (plannedNotes ?? Array.Empty<PlannedNote>()).Any(n =>
            (n.Text ?? "").IndexOf("BUILT TO CAD DATA", StringComparison.OrdinalIgnoreCase) >= 0
            || ((n.Text ?? "").IndexOf("undimensioned", StringComparison.OrdinalIgnoreCase) >= 0
                && (n.Text ?? "").IndexOf("CAD data", StringComparison.OrdinalIgnoreCase) >= 0));

        // Whether parentheses surround the views' dimensions, read from the reference set. Null when undecidable.
        var flatHabit = ParenthesesHabit(policy?.FlatPatternParenthesisRatio);
        var partHabit = ParenthesesHabit(policy?.PartViewParenthesisRatio);
        foreach (var view in dimensionedViews)
        {
            var flatView = DrawingViewKinds.Is(view.Kind, "flat_pattern");
            targets.Add(new ViewDimensionTarget
            {
                ViewId = view.Id, Kind = view.Kind,
                Shown = PlannedViewFrames.AxesOf(view, views),
                MaxDims = capacity[view.Id],
                Reason = ReasonFor(view.Kind, hasSection),
                MarkAsReference = flatView ? flatHabit : partHabit,
                // the dimension types the reference set shows on views of this kind.
                ObservedTypes = ObservedTypesFor(view.Kind, policy)
            });
        }

        var includeCallouts = DrawingRequestOverlay.DrawsHoleCallouts(request, decisions);
        // Locations follow callouts by default and can only be switched off after this point,
        // never on.
        var includeLocations = includeCallouts;

        var policyNotes = new List<string>();
        // G-8: a request naming features the model doesn't have changes nothing — say so.
        var emphasised = DrawingRequestOverlay.EmphasisedFeatures(request);
        var omitted = DrawingRequestOverlay.OmittedFeatures(request);
        policyNotes.AddRange(UnmatchedFeatureNames(emphasised.Concat(omitted), model?.Geometry));

        // Only the locations are dropped. Hole size callouts stay, and the note is added only when
        // locations were going to be drawn.
        if (hasWallThicknessNote && includeLocations)
        {
            includeLocations = false;
            policyNotes.Add("Hole locations left undimensioned per the company's BUILT TO CAD DATA note (hole size callouts kept).");
        }

        // A convention the reference drawings carry but this model has nothing to import for is said plainly.
        policyNotes.AddRange(UnmetAnnotationConventions(policy, model?.DimensionCandidates));

        // An explicit cosmeticThreads argument wins over whatever the request, decisions and
        // policy would decide.
        var model_ = ModelHeldAnnotations.Of(model, cosmeticThreads ?? DrawingRequestOverlay.CosmeticThreads(request, decisions, policy));
        var toDoc = UnitFactorFromMm(docUnits);
        var drawn = model?.AsDrawnIn(model.DrawnConfiguration);
        // Rounded in document units.
        var extents = drawn?.BoundingBoxMm;
        // The envelope is rounded in document units, so it is null whenever the unit name is
        // unknown, while ModelExtentsMm below still has a value. Example: a 100 mm side in inches
        // is 100 / 25.4 = 3.93701 after rounding to five places.
        double[]? envelope = extents != null && extents.Length >= 3 && toDoc is double f
            ? new[] { Round(extents[0] * f), Round(extents[1] * f), Round(extents[2] * f) } : null;
        // Doc-unit hole diameters — the sizes the model's own holes are drilled to.
        double[]? holeDiameters = null;
        if (toDoc is double d && model?.Inventory?.HoleGroups is { Count: > 0 } holes)
            holeDiameters = holes.Where(g => g.DiameterMm is > 0)
                .Select(g => Round(g.DiameterMm!.Value * d)).Distinct().ToArray();
        // A hole list with no positive diameters becomes null, so "no known holes" reads the same
        // as "no unit factor".
        if (holeDiameters is { Length: 0 }) holeDiameters = null;

        var plan = new DimensionImportPlan
        {
            Views = targets,
            EliminateDuplicates = true,
            IncludeHoleCallouts = includeCallouts,
            IncludeCosmeticThreads = model_.CosmeticThreads,
            IncludeHoleWizardLocations = includeLocations,
            IncludeTolerancedDimensions = model_.TolerancedDimensions,
            IncludeGeometricTolerances = model_.GeometricTolerances,
            IncludeDatums = model_.Datums,
            IncludeSurfaceFinishSymbols = model_.SurfaceFinishes,
            PolicyNotes = policyNotes.Count > 0 ? policyNotes : null,
            ModelExtentsDocUnits = envelope,
            // The geometry's own extents in millimetres, independent of the document units.
            ModelExtentsMm = extents != null && extents.Length >= 3
                ? new[] { Math.Abs(extents[0]), Math.Abs(extents[1]), Math.Abs(extents[2]) } : null,
            // Whether the part's envelope is round about an axis.
            RotationalEnvelope = HasRotationalEnvelope(drawn),
            HoleDiametersDocUnits = holeDiameters,
            // The diameters of the turned features, largest first. Null for a prismatic part.
            TurnedDiametersMm = TurnedDiameters(drawn),
            // Which of the geometry's three axes is its turning axis. Null for a part with no turned feature.
            TurningAxis = TurnedDiameters(drawn) is not null ? TurningAxisOf(drawn) : null,
            // A sheet-metal part's thickness. Null for solid stock.
            SheetThicknessMm = model?.Inventory?.SheetThicknessMm,
            CompanyMarksModelDimensions = policy?.InsertMarkedModelAnnotations
                ?? (policy?.MarkedForDrawingRatio is double ratio ? ratio > 0.5 : (bool?)null),
            ExpectedDimensionCount = AnnotationCapacityPolicy.ExpectedTotal(targets.Select(t => t.Kind), policy),
            EmphasisedFeatures = emphasised.Count > 0 ? emphasised.ToList() : null,
            OmittedFeatures = omitted.Count > 0 ? omitted.ToList() : null
        };

        return plan;
    }

    /// <summary>
    /// The share at, or above, which a reference set's parenthesising is a ruling; a share strictly between it
    /// and its complement leaves the habit undecided.
    /// </summary>
    private const double HabitShare = 0.8;

    /// <summary>Measurements closer than this (relative to the larger) are the same span.</summary>
    private const double SpanTolerance = 0.01;
    /// <summary>
    /// Decimal places a turned diameter is read to.
    /// </summary>
    public const int TurnedDiameterRoundingDecimals = 2;

    private static bool? ParenthesesHabit(double? share) =>
        share is >= HabitShare ? true : share is <= 1 - HabitShare ? false : (bool?)null;

    /// <summary>
    /// The requested features that name nothing this model contains — case-insensitive, and only measurable
    /// against a model whose geometry was recovered (without one an index is empty by definition, and "every
    /// feature is unmatched" would be wrong). Purely declaratory: nothing is dimensioned from the answer, so
    /// the selector's only move is to say plainly that the request changed nothing for this part.
    /// </summary>
    private static IEnumerable<string> UnmatchedFeatureNames(IEnumerable<string> requested, ModelGeometryIndex? geometry)
    {
        // Without recovered geometry no name can be matched, so no note is made rather than
        // calling every request unmatched.
        if (geometry is null) yield break;
        foreach (var name in requested)
            if (!geometry.Features.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                yield return $"\"{name}\" is not a feature of this model, so the dimensioning request naming it was not applied.";
    }

    /// <summary>
    /// G-10: the conventions the reference set uses (geometric tolerances, datums, surface finishes) for which
    /// this model has nothing to import. Without this the house's practice would be silently absent and the
    /// reason would never reach a reader.
    /// </summary>
    private static IEnumerable<string> UnmetAnnotationConventions(DimensionPolicy? policy, DimensionCandidates? candidates)
    {
        // Geometric tolerance and datum conventions are reported only while that policy is
        // enabled. The surface finish check runs regardless.
        if (GeometricTolerancePolicy.IsEnabled())
        {
            // A null candidate count counts as none, so a convention with no candidates is always
            // reported.
            if (policy?.UsesGeometricTolerances == true && !(candidates?.GeometricToleranceCount > 0))
                yield return Unmet("geometric tolerances");
            if (policy?.UsesDatums == true && !(candidates?.DatumCount > 0))
                yield return Unmet("datum symbols");
        }
        if (policy?.UsesSurfaceFinishes == true && !(candidates?.SurfaceFinishSymbolCount > 0))
            yield return Unmet("surface finish symbols");
    }

    private static string Unmet(string convention) =>
        $"The reference drawings carry {convention}; this model has none to import, so the sheet ships without them.";

    /// <summary>The part's turning axis (0/1/2) from its recovered symmetry, or null for anything not revolved.</summary>
    private static int? TurningAxisOf(ModelContextSummary? model) =>
        model?.Geometry?.Symmetry?.RotationalAxis is { Length: > 0 } axis && GeometryAxis.TryParse(axis, out var a) ? a : null;

    /// <summary>
    /// The diameters of the part's external turned features on its turning axis, rounded to hundredths and
    /// largest first; only those whose faces go more than half way round count. Null when there are none.
    /// </summary>
    private static double[]? TurnedDiameters(ModelContextSummary? model)
    {
        var geometry = model?.Geometry;
        if (geometry is null) return null;

        var axis = TurningAxisOf(model);
        // A part without a parsable turning axis has no turned diameters, which also keeps
        // TurningAxis null in the plan.
        if (axis is not int a) return null;

        // Bores are excluded and only cylinders along the turning axis count. Grouping on the
        // diameter rounded to hundredths merges faces of one diameter, so 12.004 and 11.996 both
        // become 12.
        var diameters = geometry.Cylinders
            .Where(c => !c.IsBore.GetValueOrDefault() && c.RadiusMm > 0 && c.Axis?.DominantAxis == a)
            .GroupBy(c => Math.Round(c.RadiusMm * 2, 2))
            .Where(faces => GoesMoreThanHalfWayRound(faces.Key, faces.ToList(), a))
            .Select(faces => faces.Key)
            .OrderByDescending(diameter => diameter).ToArray();
        return diameters.Length == 0 ? null : diameters;
    }

    /// <summary>
    /// Whether the faces of one turned diameter, grouped by the stations they share along the turning axis,
    /// span more than half a turn of that diameter at any station.
    /// </summary>
    private static bool GoesMoreThanHalfWayRound(double diameterMm, IReadOnlyList<IndexedCylinder> faces, int turningAxis)
    {
        var station = faces.Select(face => face.Extents).OfType<ExtentsMm>().ToList();
        // If any face has no extents, the whole diameter counts as turned. Fewer measured faces
        // than faces means at least one could not be placed.
        if (station.Count < faces.Count) return true;    // a face we could not measure: conservative
        // Each measured face seeds its own station from the faces that overlap it along the axis.
        // One station that wraps far enough is enough for the diameter to count.
        return station.Any(face => MoreThanHalfATurn(diameterMm, station.Where(other => AtTheSameStation(face, other, turningAxis)).ToList(), turningAxis));
    }

    private static bool AtTheSameStation(ExtentsMm face, ExtentsMm other, int turningAxis) =>
        ReferenceEquals(face, other) ||
        face.MinAlong(turningAxis) < other.MaxAlong(turningAxis) && other.MinAlong(turningAxis) < face.MaxAlong(turningAxis);

    /// <summary>Whether the faces at one station span the full diameter across the turning axis one way and
    /// more than its radius the other.</summary>
    private static bool MoreThanHalfATurn(double diameterMm, IReadOnlyList<ExtentsMm> station, int turningAxis)
    {
        // These are the two spans across the turning axis, largest first. The first must reach the
        // diameter and the second must pass the radius.
        var orderedSpans = GeometryAxis.All.Where(across => across != turningAxis)
            .Select(across => station.Max(extent => extent.MaxAlong(across)) - station.Min(extent => extent.MinAlong(across)))
            .OrderByDescending(span => span).ToList();
        var radius = diameterMm / 2;
        // Example for a 20 mm diameter: the larger span must be at least 19.8 and the smaller more
        // than 10.1. A half-cylinder spanning 20 by 10 does not count.
        return orderedSpans[0] >= diameterMm * (1 - SpanTolerance)      // the feature is tall enough to read
            && orderedSpans[1] > radius * (1 + SpanTolerance);       // well past half a turn beside its own diameter
    }

    /// <summary>
    /// Whether the part's envelope is round: a recovered rotational axis, or revolved geometry whose bounding box
    /// has two near-equal sides.
    /// </summary>
    private static bool HasRotationalEnvelope(ModelContextSummary? model)
    {
        var axis = model?.Geometry?.Symmetry?.RotationalAxis;
        // Any recovered rotational axis is enough, even one TurningAxisOf cannot parse. Box
        // proportions are checked only after this.
        if (!string.IsNullOrWhiteSpace(axis)) return true;
        if (model is not { Inventory.HasRevolvedGeometry: true }) return false;
        var extents = model.BoundingBoxMm;
        if (extents == null || extents.Length < 3) return false;

        for (var i = 0; i < 2; i++)
        {
            for (var j = i + 1; j < 3; j++)
            {
                // Any two sides within 1% of the larger one make the box round. Example: 50 and
                // 50.4 differ by 0.4, which is within 0.504.
                var difference = Math.Abs(Math.Abs(extents[i]) - Math.Abs(extents[j]));
                var magnitude = Math.Max(Math.Abs(extents[i]), Math.Abs(extents[j]));
                // The magnitude > 0 check keeps a zero-size box, where every difference equals 0
                // <= 0, from reading as round.
                if (magnitude > 0 && difference <= magnitude * SpanTolerance) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Millimetre→document-unit factor, or null for an unknown unit name.
    /// </summary>
    private static double? UnitFactorFromMm(string? docUnits)
    {
        // Matching ignores case and surrounding spaces. A null or empty unit name falls to the
        // default, like any unknown name.
        switch ((docUnits ?? "").Trim().ToLowerInvariant())
        {
            case "in" or "inch" or "inches": return 1.0 / 25.4;
            case "mm": return 1.0;
            case "cm": return 1.0 / 10.0;
            case "m": return 1.0 / 1000.0;
            default: return null;
        }
    }

    private static double Round(double v) => Math.Round(v, 5);

    /// <summary>
    /// The dimension types the reference set shows on views of the given kind. Null when the reference shows
    /// none for it.
    /// </summary>
    private static List<string>? ObservedTypesFor(string kind, DimensionPolicy? policy)
    {
        var rule = AnnotationCapacityPolicy.TrustedRuleFor(kind, policy);
        return rule?.TypeCounts is { Count: > 0 } ? rule.TypeCounts.Keys.ToList() : null;
    }

    private static string ReasonFor(string kind, bool hasSection) => kind.ToLowerInvariant() switch
    {
        "front" => "primary view carries the governing profile dimensions",
        "section" => "depth and internal-step dimensions read unambiguously in section",
        "flat_pattern" => "flat-pattern carries the manufacturing (cut/bend) dimensions",
        _ => hasSection
            ? "orientation-specific dimensions not covered by the primary/section views"
            : "orientation-specific dimensions not covered by the primary view"
    };
}
