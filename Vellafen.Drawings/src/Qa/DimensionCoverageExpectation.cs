using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// What a drawing of a part must carry, derived from the model and the standard — never a constant.
/// "A count of one" (one view, one dimension) cannot tell a consistently overdimensioned drawing
/// from a well dimensioned one, so each class is derived from what the part actually carries.
/// </summary>
public static class DimensionCoverageExpectation
{
    public const double MinimumShareOfExpected = 0.5;
    public const int SmallestExpectationWorthJudging = 4;
    public const double MeasurableSpanMm = 0.05;
    public const int DiameterGroupingDigits = 2;
    public const int SectionViewsForInternalFeatures = 1;

    private const double RadiusToDiameter = 2.0;
    private const string SpanFormat = "0.#";

    public readonly record struct Expectation(int Count, string Source);

    public static readonly IReadOnlyList<string> DimensionableViewTypes = new[]
    {
        "front", "top", "right", "left",
        "bottom", "back", "projected", "section",
        "flat_pattern", "auxiliary"
    };

    public static readonly IReadOnlyList<string> ExtentDimensionTypes = new[] { "linear", "ordinate" };
    public static readonly IReadOnlyList<string> DiameterDimensionTypes = new[] { "diameter", "radial" };

    /// <summary>
    /// The dimension count a drawing of this part must carry. The learned per-view policy is preferred,
    /// then the average derived from the corpus, then the plan's own expectation — and all three are
    /// stated as learned policy rather than as the QA pass's opinion. Alongside it runs the derivation
    /// from the model itself, and whichever expects more wins: a drawing must be judged against the
    /// part's own stated size, not against a guideline view count.
    /// </summary>
    public static Expectation? Of(
        DrawingLayoutSnapshot snapshot,
        DrawingPlan plan,
        CompanyDrawingStandard standard,
        ModelContextSummary? model = null)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        var fromStandard = FromReferences(snapshot, plan, standard);
        // On a sheet metal part whose flat pattern defines the profile, the envelope and external
        // diameters are dropped from the model expectation below.
        var profileFromFlatPattern = SheetMetalBlank.DefinesTheProfile(model?.IsSheetMetal == true, snapshot);
        var fromModel = FromModel(model, profileFromFlatPattern);
        if (!fromModel.HasValue) return fromStandard;
        if (!fromStandard.HasValue) return fromModel;
        // On a tie the standard's expectation is kept, so its source text is the one reported.
        return fromModel.Value.Count > fromStandard.Value.Count ? fromModel : fromStandard;
    }

    /// <summary>
    /// The model-derived expectation as a whole: every per-class expectation the part carries,
    /// summed, with its sources named. Null when the model carries none of them.
    /// </summary>
    public static Expectation? FromModel(ModelContextSummary? model, bool profileFromFlatPattern)
    {
        // The section requirement is a view, not a dimension, so it is left out of the dimension
        // total; adding it would inflate the count the drawing's dimensions are judged against.
        var classes = PerModelClass(model, profileFromFlatPattern).Where(item => item.Id != "internal_section").ToList();
        var total = classes.Sum(item => item.Count);
        if (total <= 0)
        {
            return null;
        }

        // When the geometry scan was truncated the total may undercount the part, and the source
        // says so rather than presenting it as exact.
        var bound = model?.Geometry?.Truncated == true ? ", a lower bound because the geometry scan hit its cap" : "";
        return new Expectation(
            total,
            $"the model's measured envelope, hole and diameter counts " +
            $"({string.Join(", ", classes.Select(item => item.Source))}{bound})");
    }

    /// <summary>
    /// The expectation for each coverage class the model carries, keyed by class so each one's share can
    /// be judged separately. A flat pattern's envelope is not the part's size, and its carried diameters
    /// are already counted as holes, so neither is expected on a sheet metal drawing.
    /// </summary>
    public static IReadOnlyList<ModelExpectation> PerModelClass(ModelContextSummary? model, bool profileFromFlatPattern)
    {
        var index = model?.Geometry;
        if (index is null || index.IsEmpty || !DrawingTypeScope.CarriesPartDrawingContent(model))
        {
            return Array.Empty<ModelExpectation>();
        }

        var result = new List<ModelExpectation>();
        if (!profileFromFlatPattern)
        {
            var envelope = EnvelopeExtents(index);
            if (envelope.HasValue)
            {
                result.Add(envelope.Value);
            }
        }

        var diameters = DiameterCallouts(index, profileFromFlatPattern);
        if (diameters.HasValue)
        {
            result.Add(diameters.Value);
        }

        // The null-forgiving operator is sound here: a null model gives a null index, which
        // returned above.
        var section = InternalSection(index, model!.IsSheetMetal);
        if (section.HasValue)
        {
            result.Add(section.Value);
        }

        return result;
    }

    /// <summary>
    /// How many of a model coverage class's drawing entities the drawing carries. The role is the
    /// class's measure, not merely its source: an extent dimension and a diameter are equally linear.
    /// </summary>
    public static int Observed(
        DrawingLayoutSnapshot snapshot,
        string coverageClass,
        ModelGeometryIndex? index = null,
        IReadOnlyCollection<double>? listedByATableMm = null)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        return coverageClass switch
        {
            "envelope_extents" => CountByType(snapshot, ExtentDimensionTypes),
            "diameter_callouts" => index is null
                ? CountByType(snapshot, DiameterDimensionTypes)
                : DiameterCallout.DistinctDiametersStated(
                    snapshot,
                    index.Holes.Select(hole => hole.DiameterMm).Concat(ExternalDiameters(index)),
                    listedByATableMm ?? Array.Empty<double>()),
            "internal_section" => snapshot.Views.Count(view => DrawingViewKinds.IsSection(view.Type)),
            _ => throw new ArgumentOutOfRangeException(nameof(coverageClass), coverageClass,
                "no measurement is defined for this model coverage class")
        };
    }

    /// <summary>
    /// The model's holes grouped the way a drawing treats them: one callout per group, a second
    /// callout being unloadable (<see cref="HoleGrouping.OnePerHole"/>). The counterbore and the
    /// threaded section measured in the same state are different features, not one.
    /// </summary>
    public static IReadOnlyList<IGrouping<HoleGroupKey, IndexedHole>> HoleGroups(ModelGeometryIndex index)
    {
        if (index is null)
        {
            throw new ArgumentNullException(nameof(index));
        }

        return HoleGroups(index.Holes);
    }

    private static IReadOnlyList<IGrouping<HoleGroupKey, IndexedHole>> HoleGroups(
        IReadOnlyList<IndexedHole> holes)
    {
        return HoleGrouping.OnePerHole(holes)
            .GroupBy(hole => new HoleGroupKey(
                Math.Round(hole.DiameterMm, DiameterGroupingDigits),
                hole.Kind,
                hole.IsThrough,
                hole.Threaded,
                hole.Axis?.DominantAxis ?? 2))
            .ToList();
    }

    /// <summary>Distinct circular ends bounding material, as diameters.</summary>
    public static IReadOnlyList<double> ExternalDiameters(ModelGeometryIndex index)
    {
        if (index is null)
        {
            throw new ArgumentNullException(nameof(index));
        }

        // Only non-bore cylinders count; after doubling and rounding, two ends of radius 10 both
        // give 20.0 and count once.
        return index.Cylinders
            .Where(cylinder => cylinder.IsBore == false && cylinder.RadiusMm > 0)
            .Select(cylinder => Math.Round(cylinder.RadiusMm * RadiusToDiameter, DiameterGroupingDigits))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The coverage threshold for an expectation: at least half, and never below one, so a part
    /// carrying a single diameter still requires a drawing that carries one.
    /// </summary>
    public static int Floor(int expected) => Math.Max(1, (int)Math.Ceiling(expected * MinimumShareOfExpected));

    public static IEnumerable<ViewLayoutInfo> DimensionableViews(DrawingLayoutSnapshot snapshot) =>
        snapshot.Views.Where(view => DimensionableViewTypes.Contains((view.Type ?? "").Trim().ToLowerInvariant()));

    private static Expectation? FromReferences(
        DrawingLayoutSnapshot snapshot,
        DrawingPlan plan,
        CompanyDrawingStandard standard)
    {
        var viewKinds = DimensionableViews(snapshot).Select(view => view.Type).ToList();
        var policy = standard?.Common?.DimensionPolicy;

        // The learned per-view counts win only when they yield a positive total; zero or null
        // falls through to the average.
        if (viewKinds.Count > 0 &&
            Planning.AnnotationCapacityPolicy.ExpectedTotal(viewKinds, policy) is { } learned && learned > 0)
        {
            return new Expectation(learned, "the learned per-view dimension counts");
        }

        if (viewKinds.Count > 0 &&
            standard?.Common?.LayoutPolicy?.AvgDimensionsPerView is { } average && average > 0)
        {
            // Rounded to the nearest whole dimension: an average of 2.4 over 3 views gives 7.2, so
            // 7 are expected.
            return new Expectation(
                (int)Math.Round(average * viewKinds.Count),
                $"the learned average of {average:0.#} dimension(s) per view");
        }

        // A planned count is reported with the same learned-policy wording as the per-view counts,
        // so the source never names the plan itself.
        return plan?.AnnotationPolicy?.DimensionPlan?.ExpectedDimensionCount is { } planned && planned > 0
            ? new Expectation(planned, "the learned per-view dimension counts")
            : null;
    }

    private static ModelExpectation? EnvelopeExtents(ModelGeometryIndex index)
    {
        var envelope = index.Envelope;
        if (envelope is null)
        {
            return null;
        }

        // Axes at or below 0.05 mm are treated as having no measurable span, so a flat or
        // degenerate envelope asks for fewer extents, or for none.
        var axes = GeometryAxis.All.Where(axis => envelope.Along(axis) > MeasurableSpanMm).ToList();
        if (axes.Count == 0)
        {
            return null;
        }

        // Spans print with at most one decimal in invariant culture, so 120.25 shows as "120.3"
        // whatever the machine's locale.
        var spans = string.Join(" x ", axes.Select(axis => Span(envelope.Along(axis))));
        return new ModelExpectation(
            "envelope_extents",
            axes.Count,
            $"An extent dimension on each of the {axes.Count} measurable envelope axes ({spans} mm)",
            $"{axes.Count} envelope extent(s)");
    }

    private static ModelExpectation? DiameterCallouts(ModelGeometryIndex index, bool profileFromFlatPattern)
    {
        // Holes are counted by group, not one by one: four 6 mm through holes on the same axis ask
        // for one callout.
        var holeGroups = HoleGroups(SheetMetalBlank.HolesTheSheetMustCallOut(index, profileFromFlatPattern).ToList()).Count;
        // External diameters are skipped on a flat-pattern profile, because there the profile is
        // already carried by the blank.
        var externalDiameters = profileFromFlatPattern ? 0 : ExternalDiameters(index).Count;
        var count = holeGroups + externalDiameters;
        if (count == 0)
        {
            return null;
        }

        var source = $"{holeGroups} hole group(s) and {externalDiameters} external diameter(s)";
        return new ModelExpectation(
            "diameter_callouts",
            count,
            "A diameter callout or dimension for each of the " + source + " the model carries",
            source);
    }

    /// <summary>
    /// Blind features inside the outer envelope are credited once, as a sectioning requirement: the
    /// several bores that share an open end are revealed by the section that shows their bottoms.
    /// </summary>
    internal static ModelExpectation? InternalSection(ModelGeometryIndex index, bool isSheetMetal)
    {
        // A sectioned flat pattern reveals nothing the flat pattern does not.
        var internalFeatures = isSheetMetal
            ? 0
            : index.Features.Count(feature => feature.InsideEnvelope && !feature.Suppressed);
        // On sheet metal a hole counts as blind only by its specification; otherwise any hole that
        // is not through counts.
        var blindHoles = index.Holes.Count(hole => isSheetMetal ? SheetMetalBlank.BlindBySpec(hole) : !hole.IsThrough);
        var voids = internalFeatures + blindHoles;
        if (voids == 0)
        {
            return null;
        }

        var source = $"{internalFeatures} feature(s) inside the envelope and {blindHoles} blind hole(s)";
        // However many voids there are, one section view is expected, since a single section can
        // show several bottoms.
        return new ModelExpectation(
            "internal_section",
            SectionViewsForInternalFeatures,
            "A section view for the " + source + " the model carries",
            source);
    }

    private static int CountByType(DrawingLayoutSnapshot snapshot, IReadOnlyList<string> types) =>
        snapshot.Dimensions.Count(dimension => types.Contains((dimension.Type ?? "").Trim().ToLowerInvariant()));

    private static string Span(double value) => value.ToString(SpanFormat, CultureInfo.InvariantCulture);

    /// <param name="Id">Which coverage class this is, whatever the label it is shown under.</param>
    public readonly record struct ModelExpectation(string Id, int Count, string Requirement, string Source);

    public readonly record struct HoleGroupKey(double DiameterMm, string Kind, bool IsThrough, bool Threaded, int Axis);
}
