using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Planning
{
    // What PlanDrawing does with the statements in DrawingRequest.
    //
    // PlanDrawing decides which views to draw, where, and to what scale. Where the request says something,
    // it takes precedence over those decisions. Where it says nothing, the plan's own choice stands.
    //
    // Each method answers one question posed to the request, and says nothing about what the request is not
    // asked.
    //
    // A statement that cannot be resolved is skipped, and the plan keeps its own choice:
    //   - a sheet size that is not a known sheet format,
    //   - a projection that is not a known projection,
    //   - a view kind the drawing does not know, or does not draw,
    //   - a section or detail with nothing to place it from.
    public static class DrawingRequestOverlay
    {
        // What a view or note the request named is recorded as.
        public const string RequestedReason = "named in the request";

        // The longest callout text a view carries; longer ones are left out.
        public const int MaxCalloutLength = 80;

        // The view roles the request names, each required and at full confidence.
        // null when the request names no view kind the drawing knows: PlanDrawing then keeps the roles it assigns.
        public static IReadOnlyList<ViewRoleRule> Roles(DrawingRequest request)
        {
            var requested = request?.Views;
            // An absent or empty view list defers entirely to the planner.
            if (requested == null || requested.Count == 0) return null;

            var roles = new List<ViewRoleRule>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var view in requested)
            {
                var role = Canonical(view.Kind);
                // Duplicate kinds, in any casing or spelling that resolves to one canonical kind,
                // keep only their first occurrence; unknown kinds are skipped.
                if (role == null || !seen.Add(role)) continue;
                roles.Add(new ViewRoleRule { Role = role, Required = true, Confidence = 1.0 });
            }
            return roles.Count == 0 ? null : roles;   // nothing it names is a role a drawing takes
        }

        // Whether the request asks for a section view.
        public static bool AsksForSection(DrawingRequest request) => AsksFor(request, "section");

        public static bool AsksForFlatPattern(DrawingRequest request) => AsksFor(request, "flat_pattern");

        // Whether the request asks for a view of this kind. A canonical name, so a kind the request wrote one
        // way is matched on what it means rather than how it was spelled.
        static bool AsksFor(DrawingRequest request, string kind) =>
            request != null && request.Views?.Any(v => string.Equals(Canonical(v.Kind), kind,
                StringComparison.OrdinalIgnoreCase)) == true;

        // The sheet format the request names, in upper case.
        //
        // A name SheetGeometry does not know is none at all, not "the closest one": PlanDrawing then keeps
        // the size it chose.
        public static string SheetSize(DrawingRequest request)
        {
            var size = request?.Sheet?.Size;
            // Both null and unknown tokens return null here, so Trim never runs on null.
            if (!SheetGeometry.IsKnownToken(size)) return null;

            return size.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// null when the sheet gives no usable scale, so the plan's scale stands.
        /// </summary>
        public static double? Scale(DrawingRequest request) => Supplied.Magnitude(request?.Sheet?.Scale);

        // The scale a view is asked for at, the last one given for that kind. null means the plan's own choice.
        public static double? ViewScale(DrawingRequest request, string kind) =>
            (request?.Views ?? new List<RequestedView>())
            .Where(view => DrawingViewKinds.Is(Canonical(view.Kind), kind))
            .Select(view => Supplied.Magnitude(view.Scale))
            .LastOrDefault(scale => scale.HasValue);

        public static string Projection(DrawingRequest request)
        {
            // Compared in lower case after trimming, so "First " and "first" match alike.
            var projection = Normalize(request?.Sheet?.Projection);
            return DrawingProjections.IsKnown(projection) ? projection : null;
        }

        public static string Standard(DrawingRequest request) => Supplied.Text(request?.Sheet?.Standard);
        public static string Units(DrawingRequest request) => Supplied.Text(request?.Sheet?.Units);

        // null when the request does not say.
        public static bool? CenterMarks(DrawingRequest request) => request?.Annotations?.CenterMarks;

        public static bool? CenterLines(DrawingRequest request) => request?.Annotations?.CenterLines;

        // Whether cosmetic threads are drawn: what the request says, else what the learned policy uses, else
        // what the decisions require. None are drawn when every thread is a wizard hole whose hole callout is
        // drawn, since the callout already states the thread.
        public static bool CosmeticThreads(DrawingRequest request, DrawingDecisions decisions,
            DimensionPolicy learned = null) =>
            (request?.Annotations?.CosmeticThreads ?? learned?.UsesCosmeticThreads ?? decisions.CosmeticThreadsRequired)
                && !HoleCalloutsStateEveryThread(request, decisions);

        static bool HoleCalloutsStateEveryThread(DrawingRequest request, DrawingDecisions decisions) =>
            decisions.EveryThreadIsAWizardHole && DrawsHoleCallouts(request, decisions);

        static bool? HoleCallouts(DrawingRequest request) => request?.Annotations?.HoleCallouts;

        /// <summary>
        /// The request's own answer wins; otherwise the decisions' expectation.
        /// </summary>
        public static bool DrawsHoleCallouts(DrawingRequest request, DrawingDecisions decisions) =>
            HoleCallouts(request) ?? decisions.HoleCalloutsExpected;

        // A limit that is not positive is no limit.
        public static int? MaxDimsPerView(DrawingRequest request)
        {
            var limit = request?.Dimensions?.MaxPerView;
            // Both null and non-positive limits fall through to null, so zero does not mean "no
            // dimensions".
            return limit is > 0 ? request.Dimensions.MaxPerView : null;
        }

        public static IReadOnlyList<string> EmphasisedFeatures(DrawingRequest request) => Names(request?.Dimensions?.EmphasiseFeatures);

        public static IReadOnlyList<string> OmittedFeatures(DrawingRequest request) => Names(request?.Dimensions?.OmitFeatures);

        public static List<PlannedNote> Notes(DrawingRequest request) =>
            (request?.Annotations?.Notes ?? new List<RequestedNote>())
                .Select(n => new { Text = Supplied.Text(n.Text), Zone = Supplied.Text(n.Zone) })
                .Where(n => n.Text != null)
                .Select(n => new PlannedNote
                {
                    Text = n.Text,
                    Zone = n.Zone,
                    Route = "notes_block",
                    PlacementSource = RequestedReason,
                    Asked = true,
                })
                .ToList();

        // Resolves what the request asks of the drawing's views, after PlanDrawing has chosen them.
        //
        // Each requested view is merged into the first planned view of the same kind. A section's cut and a
        // detail's circle are placed on the feature the request names, from the session's own feature index,
        // at the request's offset or centre when one is given.
        public static List<DrawingViewSpec> Views(List<DrawingViewSpec> specs, DrawingRequest request, ModelGeometryIndex geometry)
        {
            if (request == null) return specs;

            // Requested views are taken in request order, which decides which values survive when
            // several name one kind.
            foreach (var requested in request.Views ?? new List<RequestedView>())
            {
                var kind = Canonical(requested.Kind);
                if (kind == null) continue;

                // Only the first planned view of the kind takes the request; several requested
                // views of one kind all merge into that same planned view, the later values
                // overwriting the earlier.
                var index = specs.FindIndex(s => DrawingViewKinds.Is(s.Kind, kind));
                if (index < 0) continue;  // A kind the request names that this drawing draws none of.

                // The parent frame is found again on each pass from the current list, so every
                // merge places its cut and circle in the same first orthographic view.
                specs[index] = Merge(specs[index], requested, geometry, ParentKind(specs));
            }
            return specs;
        }

        // null when the list carries no orthographic view: StandardViewAxes.For then names no frame, and Merge
        // keeps the planned view's own section and detail placement.
        internal static string ParentKind(IReadOnlyList<DrawingViewSpec> specs) =>
            specs.FirstOrDefault(s => DrawingViewKinds.IsOrthographic(s.Kind))?.Kind;

        static DrawingViewSpec Merge(DrawingViewSpec spec, RequestedView requested, ModelGeometryIndex geometry, string parentKind)
        {
            var section = requested.Section;
            var detail = requested.Detail;

            // One feature name serves both the detail circle and the section cut, the detail's
            // target taking precedence; a section's ThroughFeature is not looked up when the
            // detail names a target.
            var named = FeatureExtents(geometry, detail?.TargetFeature ?? section?.ThroughFeature);
            var requestedCut = RequestedCut(section, named, geometry?.Envelope, parentKind);
            var requestedCircle = RequestedCircle(detail, named, geometry?.Envelope, parentKind);

            // Every value the request gives replaces the planned one; every value it leaves out keeps it.
            var cut = spec with { };
            // A scale the request gives only replaces the planned one when Supplied.Magnitude
            // accepts it; otherwise the plan's scale stands.
            cut.Scale = Supplied.Magnitude(requested.Scale) ?? spec.Scale;
            // A display mode the resolver rejects is dropped whole, leaving the planned mode.
            cut.DisplayMode = ViewDisplayModes.TryResolve(requested.DisplayMode, out _, out _) ? requested.DisplayMode : spec.DisplayMode;
            cut.Exploded = requested.Exploded ?? spec.Exploded;
            // The placed cut's direction comes first, then the axis the request wrote, and only
            // then the plan's.
            cut.SectionVertical = requestedCut?.Vertical ?? SectionAxes.IsVertical(section?.Axis) ?? spec.SectionVertical;
            // The planned offset is replaced only when a cut could be placed; an axis alone still
            // changes SectionVertical above but not the offset.
            cut.SectionOffset = requestedCut != null ? requestedCut.OffsetModelMetres : spec.SectionOffset;
            cut.DetailCenterOffset = requestedCircle?.CenterOffsetModelMetres ?? spec.DetailCenterOffset;
            // The circle's radius comes first; when no circle could be placed, the radius is still
            // taken from the request or the named feature, in metres, so a view can get a new
            // radius while keeping its planned centre.
            cut.DetailRadius = requestedCircle?.RadiusModelMetres ?? DetailRadius(detail, named) ?? spec.DetailRadius;
            // A view that asked for callouts but kept none of them keeps the planned callouts
            // rather than losing them.
            cut.FeatureCallouts = Callouts(requested, geometry) ?? spec.FeatureCallouts;   // null = none asked
            cut.Reason = Supplied.Text(requested.Reason) ?? spec.Reason;

            return cut;
        }

        // The callouts a view asked to carry, each placed toward the feature it names. Callouts with no text,
        // or longer than MaxCalloutLength, are left out; null when none remain.
        static List<PlannedViewCallout> Callouts(RequestedView requested, ModelGeometryIndex geometry)
        {
            if (requested.Callouts is not { Count: > 0 }) return null;

            var resolved = requested.Callouts
                .Select(c => new
                {
                    Text = Supplied.Text(c.Text),
                    Target = FeatureExtents(geometry, c.TargetFeature),
                })
                .Where(c => c.Text is { } t && t.Length <= MaxCalloutLength)
                .Select(c => new PlannedViewCallout
                {
                    Text = c.Text,
                    OffsetFromViewCenter = CalloutOffset(c.Target, geometry),
                })
                .ToList();

            return resolved.Count == 0 ? null : resolved;
        }

        // Where a callout sits relative to the view centre, as a fraction of the model's half-extents in X and
        // Y, clamped to [-1, 1]. Without a target or an envelope, a fixed lean.
        static double[] CalloutOffset(ExtentsMm target, ModelGeometryIndex geometry)
        {
            // With no target or no envelope, every callout leans to 0.6, 0.4 of the half-extents.
            if (target is not { } || geometry?.Envelope is not { } envelope) return new[] { 0.6, 0.4 };  // the historical fixed lean

            // Half-extents are held at least 1 so a flat or empty envelope cannot divide by zero.
            // For example, an envelope 100 long in X centred at 0 and a target centred at 30 gives
            // 30 / 50 = 0.6.
            var halfX = Math.Max(envelope.LengthX / 2.0, 1.0);
            var halfY = Math.Max(envelope.LengthY / 2.0, 1.0);
            return new[]
            {
                Math.Clamp((target.CenterX - envelope.CenterX) / halfX, -1.0, 1.0),
                Math.Clamp((target.CenterY - envelope.CenterY) / halfY, -1.0, 1.0),
            };
        }

        // The cut the request asks for, from the axis it names (vertical unless it says otherwise), its offset,
        // or else the named feature's centre along that axis. null with no section, no envelope, no parent
        // frame, or nothing to place the cut from.
        static SectionCutPlacement RequestedCut(RequestedSection section, ExtentsMm target, ExtentsMm envelope, string parentKind)
        {
            if (section == null || envelope == null) return null;
            if (StandardViewAxes.For(parentKind) is not { } axes) return null;

            // A vertical cut runs along the parent view's horizontal axis. An axis the request
            // leaves unstated, or that SectionAxes cannot read, counts as vertical.
            var alongViewAxis = (SectionAxes.IsVertical(section.Axis) ?? true) ? axes.HorizontalAxis : axes.VerticalAxis;
            // An offset the request gives wins over the named feature's centre, even when both are
            // present.
            var offset = section.OffsetMm
                ?? target?.CenterAlong(alongViewAxis);

            if (!offset.HasValue) return null;  // named nowhere: there is nothing to place the cut from

            // The request's own offset goes to the placer as is, with a zero score, no supporting
            // features and the request as its reason.
            var recommendation = new SectionPlaneRecommendation(alongViewAxis, offset.Value, 0.0, 0,
                Array.Empty<string>(), RequestedReason);
            return SectionCutPlacer.Place(recommendation, envelope, parentKind);
        }

        // The circle a DETAIL view draws, from its centre and radius, placed by DerivedViewPlacer in the parent
        // view's frame. The radius is the request's, or else three quarters of the named feature's largest span
        // (at least 1 mm). null with no detail, no envelope, no parent frame, no centre or no radius.
        static DetailCirclePlacement RequestedCircle(RequestedDetail detail, ExtentsMm target, ExtentsMm envelope, string parentKind)
        {
            if (detail == null || envelope == null) return null;
            if (StandardViewAxes.For(parentKind) == null) return null;

            var centre = RequestedCentre(detail, target, envelope);
            if (centre == null) return null;   // named nowhere, drawn nowhere

            // The radius is in millimetres here; a 20 mm largest span gives 15 mm, and a 0.5 mm
            // span is raised to 1 mm.
            var radius = Supplied.Magnitude(detail.RadiusMm)
                ?? (target != null
                    ? Math.Max(target.LargestSpan * 0.75, 1.0)
                    : null);
            if (radius == null) return null;

            return DerivedViewPlacer.PlaceDetail(centre, radius.Value, envelope, parentKind);
        }

        // Where the detail is centred: the request's own coordinates, with Z taken from the envelope centre when
        // the request gives only two; else the named feature's centre. null where there is neither.
        static PointMm RequestedCentre(RequestedDetail detail, ExtentsMm target, ExtentsMm envelope)
        {
            // The request's coordinates take precedence over the named feature's centre.
            var pair = Supplied.Point(detail.CenterMm);
            if (pair != null)
                return new PointMm
                {
                    X = pair[0],
                    Y = pair[1],
                    Z = detail.CenterMm is { Length: >= 3 } ? detail.CenterMm[2] : envelope.CenterZ,
                };
            return target != null ? new PointMm { X = target.CenterX, Y = target.CenterY, Z = target.CenterZ } : null;
        }

        // The radius a DETAIL circle carries, in metres: what the request gave, or else three quarters of the
        // named feature's largest span (at least 1 mm). null where there is neither.
        static double? DetailRadius(RequestedDetail detail, ExtentsMm target) =>
            Supplied.Magnitude(detail?.RadiusMm) is { } given
                ? UnitConvert.MmToMeters(given)
                : target != null
                    ? UnitConvert.MmToMeters(Math.Max(target.LargestSpan * 0.75, 1.0))
                    : null;

        // The named feature's extents from the session's own feature index, matched trimmed and ignoring case.
        // null where there is no index, no name, or no feature carries the name.
        static ExtentsMm FeatureExtents(ModelGeometryIndex geometry, string featureName)
        {
            var name = Supplied.Text(featureName);
            // The name passed in is already trimmed by Supplied.Text or trimmed again here; only
            // the first feature with that name is used.
            return geometry == null || name == null ? null : geometry.Features
                .FirstOrDefault(f => string.Equals(f.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))?.Extents;
        }

        // The drawing's datum scheme. Datums the request names replace the solved scheme: each label in upper
        // case, normal to the axis the request gives, or else to the named feature's smallest span. A datum
        // with no label or no valid axis is left out; the solved scheme stands when none remain.
        public static DatumSchemePlan Datums(DatumSchemePlan solved, DrawingRequest request, ModelGeometryIndex geometry)
        {
            var named = request?.Tolerances?.Datums;
            if (named is not { Count: > 0 }) return solved;

            var features = new List<DatumFeaturePlan>();
            foreach (var datum in named)
            {
                var label = Supplied.Text(datum.Label);
                if (label == null) continue;

                // An axis the request states takes precedence over the one judged from the named
                // feature, even when it is out of range and so drops the datum.
                var axis = datum.NormalAxis ?? AxisOfSmallestSpan(FeatureExtents(geometry, datum.TargetFeature));
                if (axis is not (>= 0 and <= 2)) continue;   // an axis index a model frame knows; anything else is no axis

                features.Add(new DatumFeaturePlan
                {
                    Label = label.Trim().ToUpperInvariant(),
                    NormalAxis = axis.Value,
                    Reason = Supplied.Text(datum.TargetFeature) ?? RequestedReason,
                });
            }

            return features.Count == 0
                ? solved
                : new DatumSchemePlan { Features = features, Reason = RequestedReason };
        }

        // The axis of a feature's smallest extent: Z when it is no longer than X and Y, then X before Y.
        // null where there are no extents to judge from.
        static int? AxisOfSmallestSpan(ExtentsMm extents)
        {
            if (extents == null) return null;
            // Ties go to Z, then to X, so a cube is taken as normal to Z.
            if (extents.LengthZ <= extents.LengthX && extents.LengthZ <= extents.LengthY) return 2;
            return extents.LengthX <= extents.LengthY ? 0 : 1;
        }

        // The requested geometric tolerances that are worth drawing - a known characteristic and a positive
        // tolerance. null when none are.
        public static List<PlannedGeometricTolerance> GeometricTolerances(DrawingRequest request)
        {
            var named = request?.Tolerances?.Geometric;
            if (named is not { Count: > 0 }) return null;

            var tolerances = named
                .Where(g => GeometricCharacteristics.IsKnown(g.Characteristic) && g.ToleranceMm > 0.0)
                .Select(g => new PlannedGeometricTolerance
                {
                    Characteristic = g.Characteristic.Trim().ToLowerInvariant(),
                    ToleranceMm = g.ToleranceMm,
                    DiameterZone = g.DiameterZone,
                    MaterialCondition = Supplied.Text(g.MaterialCondition)?.ToLowerInvariant(),
                    Datums = Names(g.Datums).ToList(),
                    TargetFeature = Supplied.Text(g.TargetFeature),
                })
                .ToList();

            return tolerances.Count == 0 ? null : tolerances;
        }

        // The requested surface-finish marks with a positive roughness. null when none are.
        public static List<PlannedSurfaceFinish> SurfaceFinishes(DrawingRequest request)
        {
            var named = request?.Annotations?.SurfaceFinishes;
            if (named is not { Count: > 0 }) return null;

            var finishes = named
                .Where(s => s.RoughnessRaMicrometres > 0.0)
                .Select(s => new PlannedSurfaceFinish
                {
                    TargetFeature = Supplied.Text(s.TargetFeature),
                    RoughnessRaMicrometres = s.RoughnessRaMicrometres,
                })
                .ToList();

            return finishes.Count == 0 ? null : finishes;
        }

        // The parts list type the request asks for: a known type other than "none", and only where the request
        // actually said one. "none" is the request NOT to draw one, which DropsBom carries.
        public static string BomType(DrawingRequest request)
        {
            var bom = Normalize(request?.Assembly?.Bom);
            // All three conditions must hold: a known kind, not "none", and the request marked as
            // having said it.
            return BomKinds.All.Contains(bom) && !BomKinds.Is(bom, "none")
                   && Supplied.Text(request?.Assembly?.BomSaid) != null
                    ? bom
                    : null;
        }

        /// <summary>
        /// Any casing or padding of "none" counts, whether or not BomSaid is set.
        /// </summary>
        public static bool DropsBom(DrawingRequest request) => BomKinds.Is(Normalize(request?.Assembly?.Bom), "none");

        // Whether the request explicitly says no balloons.
        public static bool DropsBalloons(DrawingRequest request) => request?.Assembly?.Balloons == false;

        // Whether the request asks for an exploded assembly, either for the whole assembly or on any view.
        public static bool AsksForExplodedView(DrawingRequest request) =>
            request?.Assembly?.Exploded == true || request?.Views?.Any(view => view.Exploded == true) == true;

        // The supplied names, trimmed and without duplicates; an absent list reads as an empty one.
        static IReadOnlyList<string> Names(IReadOnlyList<string> values) =>
            (values ?? Array.Empty<string>()).Select(Supplied.Text).Where(v => v != null).Select(v => v.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The canonical spelling of a kind the request named, or null when it names none this drawing knows.
        static string Canonical(string kind)
        {
            var token = Normalize(kind);
            // Only kinds listed in DrawingViewKinds.All resolve, returned in that list's own
            // spelling.
            return DrawingViewKinds.All.FirstOrDefault(k => string.Equals(k, token, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// null reads as empty, so callers can normalise without a null check.
        /// </summary>
        static string Normalize(string value) => (value ?? "").Trim().ToLowerInvariant();
    }
}
