using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Drafting;

// The dimension logic, for every family.
//
// Finished model geometry holds every number a drawing needs: an overall size per axis, each
// hole's position and size, each boss and bore, every radius and edge width. This class
// decides only how those numbers WRITE DOWN - which views carry them, where datums sit, how
// they read:
//
//   * one overall size per axis, where that extent is drawn true length;
//   * each hole's size once, as the callout every convention expects;
//   * each hole's position from the datums, or, for an equally spaced row, the first hole's
//     position and the pitch;
//   * a blind depth in a section, unless the callout or a tap note already carries it;
//   * every cylinder's diameter, plus, on a turned part, each cylinder's length along its axis;
//   * an angle for every inclined face;
//   * a shared note or an itemised size for fillets and chamfers.
//
// Nothing here may pattern-match a model's name or a known assembly's colours.
public static class DimensionSchemeCompiler
{
    private const string OverallPrefix = "overall";

    /// <summary>
    /// Up to two decimals, with trailing zeros dropped. For example, 12 gives "12" and 12.3456
    /// gives "12.35".
    /// </summary>
    private const string SizeFormat = "0.##";
    public static DimensionSchemeResult Compile(DimensionSchemeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var geometry = input.Geometry;
        var envelope = geometry.Envelope;
        var intents = new List<DimensionIntent>();
        var markers = new List<ProgramMarker>();
        var review = new List<string>();

        var coverage = new CoverageReport();
        if (envelope is null)
        {
            markers.Add(new ProgramMarker
            {
                Code = "dimensions.no_envelope",
                Message = "The model envelope could not be read, so no dimension scheme was compiled.",
            });
            // With no envelope there are no datums or spans, so the result carries only the marker
            // and an empty coverage report.
            return new DimensionSchemeResult(new List<DatumPlan>(), intents, coverage, markers, review);
        }

        // At least one view must have the front role, or First throws. Fillets and chamfers are
        // always placed in this view.
        var front = input.Views.First(v => v.Role == "front");
        var datums = Datums(envelope, input.Family);
        var views = input.Views.Where(v => v.Role != "isometric").ToList();
        var required = 0;

        // Overall sizes: one per axis, in the view where the axis is true length.
        foreach (var axis in GeometryAxis.All)
        {
            var view = ViewShowingAxis(views, axis, preferFront: true);
            required++;
            intents.Add(new DimensionIntent
            {
                Id = $"overall-{GeometryAxis.Name(axis)}",
                Kind = OverallPrefix,
                Feature = OverallPrefix,
                FeatureKind = "envelope",
                View = view.Id,
                Axis = axis,
                ValueMm = ProgramPrecision.Of(DraftingGeometry.Span(envelope, axis)),
                Datum = datums.FirstOrDefault(d => d.Axis == axis)?.Label,
                Scheme = input.Scheme,
                FromMm = Corner(envelope, min: true),
                ToMm = Corner(envelope, min: false),
                Step = new ProgramStep
                {
                    Rationale =
                        $"overall {GeometryAxis.Name(axis)} extent, once, in the {view.Role} view where it is true length",
                },
            });
        }

        // Holes: grouped into one callout per hole geometry; positions from the datums.
        var groups = geometry.Holes.Where(h => h.Axis is not null)
            .GroupBy(h => (h.Kind, Diameter: System.Math.Round(h.DiameterMm, 2),
                Depth: h.IsThrough ? -1d : System.Math.Round(h.DepthMm ?? 0, 2),
                Axis: DraftingGeometry.DominantAxis(h.Axis), h.Threaded, Size: h.FastenerSize,
                Cbore: System.Math.Round(h.CounterboreDiameterMm ?? 0, 2), Csink: System.Math.Round(h.CountersinkDiameterMm ?? 0, 2)))
            .ToList();
        var groupNumber = 0;
        foreach (var group in groups)
        {
            groupNumber++;
            var hole = group.First();

            // The hole's circle must be drawn as a circle: the view coming down its axis, or
            // a detail view that covers that hole.
            var carrier = views.FirstOrDefault(v =>
                v.Section is null && v.Detail is null && v.ViewAxis == group.Key.Axis)
                ?? views.FirstOrDefault(v => v.Detail is not null && v.CoversFeatures.Contains(hole.FeatureName ?? ""))
                ?? views.FirstOrDefault(v => v.ViewAxis == group.Key.Axis);

            // A hole with no carrying view still counts toward required and is reported as
            // uncovered, but gets no callout, location or depth.
            if (carrier is null)
            {
                markers.Add(new ProgramMarker
                {
                    Code = "dimensions.no_true_shape_view",
                    Message =
                        $"Hole {hole.FeatureName ?? "?"} appears in true shape in no planned view.",
                    Feature = hole.FeatureName,
                });
                // Unnamed holes are labelled by group number so the uncovered list and its markers
                // stay distinct.
                coverage.Uncovered.Add(hole.FeatureName ?? $"hole {groupNumber}");
                required++;
                continue;
            }

            required++;
            coverage.FeaturesRequiringDimensions++;
            var count = group.Count();
            intents.Add(new DimensionIntent
            {
                Id = $"hole-{groupNumber}-size",
                Kind = "callout",
                Feature = hole.FeatureName,
                FeatureKind = hole.Kind,
                View = carrier.Id,
                ValueMm = hole.DiameterMm,
                Count = count,
                Text = Callout(hole, count, input.Family),
                Step = new ProgramStep
                {
                    Rationale =
                        $"{count}x {hole.Kind} hole called out once in the {carrier.Role} view where it is a circle",
                },
            });

            // An equally spaced row: only the first hole is located, plus the pitch along each
            // axis; otherwise every hole is located.
            var located = group.Where(h => h.Position is not null).ToList();
            var circle = Pattern(located, carrier.PlaneAxes);
            // When a row is found, only the first located hole gets location dimensions and the
            // pitch intents carry the rest. Pattern returns null for fewer than two holes, so
            // located[0] exists whenever this branch runs.
            var locating = circle is null ? located : new List<IndexedHole> { located[0] };
            foreach (var h in locating)
            {
                foreach (var axis in carrier.PlaneAxes)
                {
                    required++;
                    var datum = datums.FirstOrDefault(d => d.Axis == axis);
                    // When no datum lies on this axis, position is measured from the envelope
                    // minimum. The absolute value keeps the distance positive whichever side the
                    // hole is on.
                    var datumAt = datum is not null ? datum.AtMm : DraftingGeometry.Min(envelope, axis);
                    intents.Add(new DimensionIntent
                    {
                        Id = $"hole-{groupNumber}-loc-{GeometryAxis.Name(axis)}{(locating.Count > 1 ? $"-{locating.IndexOf(h) + 1}" : "")}",
                        Kind = "location",
                        Feature = h.FeatureName,
                        FeatureKind = h.Kind,
                        View = carrier.Id,
                        Axis = axis,
                        ValueMm = ProgramPrecision.Of(Math.Abs(h.Position!.Along(axis) - datumAt)),
                        Datum = datum?.Label,
                        Scheme = input.Scheme,
                        Step = new ProgramStep
                        {
                            Rationale =
                                $"locate {h.FeatureName ?? "hole"} along {GeometryAxis.Name(axis)} from datum {datum?.Label ?? "edge"}",
                        },
                    });
                }
            }

            if (circle is not null)
            {
                foreach (var (axis, pitch, count_) in circle)
                {
                    required++;
                    intents.Add(new DimensionIntent
                    {
                        Id = $"hole-{groupNumber}-pitch-{GeometryAxis.Name(axis)}",
                        Kind = "pitch",
                        Feature = hole.FeatureName,
                        FeatureKind = hole.Kind,
                        View = carrier.Id,
                        Axis = axis,
                        ValueMm = ProgramPrecision.Of(pitch),
                        Count = count_,
                        Text = input.Family.Format(FamilyClauses.CalloutQuantityPrefix, count_ - 1) + Size(pitch),
                        Step = new ProgramStep
                        {
                            Rationale =
                                $"{count_} holes at equal {pitch:0.##} mm pitch along {GeometryAxis.Name(axis)}",
                        },
                    });
                }
            }

            // A blind depth is dimensioned in a section, unless the family's callout already
            // carries it. A tapped hole carries its depth inside the tap note, so it is not
            // dimensioned a second time.
            if (!hole.IsThrough && hole.DepthMm is > 0 && hole.Kind != "tapped")
            {
                // The depth's home is a section cutting that hole; failing that, any section
                // in the set.
                var sectionView = views.FirstOrDefault(v =>
                    v.Section is not null && v.Section.ThroughFeatures.Contains(hole.FeatureName ?? ""))
                    ?? views.FirstOrDefault(v => v.Section is not null);
                // When the family's callout carries depth, no separate depth intent is made, and
                // required is not increased for it.
                if (sectionView is not null && !input.Family.Flag(FamilyClauses.CalloutCarriesDepth))
                {
                    required++;
                    intents.Add(new DimensionIntent
                    {
                        Id = $"hole-{groupNumber}-depth",
                        Kind = "depth",
                        Feature = hole.FeatureName,
                        FeatureKind = hole.Kind,
                        View = sectionView.Id,
                        Axis = group.Key.Axis,
                        ValueMm = ProgramPrecision.Of(hole.DepthMm.Value),
                        Step = new ProgramStep
                        {
                            Rationale = $"blind depth of {hole.FeatureName ?? "hole"} in section {sectionView.Section!.Label}-{sectionView.Section.Label}",
                        },
                    });
                }
            }
        }

        // Cylinders: a diameter each, and on a turned part its length along the axis; a
        // cylinder with no view to carry it is left uncovered.
        var cylinderNumber = 0;
        foreach (var cylinder in geometry.Cylinders.Where(c => c.Axis is not null && c.RadiusMm > 0 && c.WallGoesRound))
        {
            var axis = DraftingGeometry.DominantAxis(cylinder.Axis);

            // Cylinders that are a hole's own wall are carried by that hole's callout, which
            // names the diameter once in symbol form - dimensioning both would say the same
            // size twice.
            if (geometry.Holes.Any(h => h.FeatureName is not null && h.FeatureName == cylinder.OwningFeature))
            {
                continue;
            }

            cylinderNumber++;
            coverage.FeaturesRequiringDimensions++;
            required++;
            var view = views.FirstOrDefault(v => v.Section is null && v.Detail is null && v.ViewAxis != axis
                    && v.PlaneAxes.Contains(axis))
                ?? views.FirstOrDefault(v => v.ViewAxis == axis);
            // A diameter goes where its circle is true shape; a turned part's diameters go on
            // the view showing the axis, as linear sizes.
            ProgramView? name = input.Archetype.Archetype != "turned"
                ? views.FirstOrDefault(v => v.ViewAxis == axis && v.Section is null) ?? view
                : view;
            if (name is null)
            {
                coverage.Uncovered.Add(cylinder.OwningFeature ?? $"cylinder {cylinderNumber}");
                continue;
            }

            // A bore (a cut) is dimensioned inside a section when one exists.
            if (cylinder.IsBore == true && name.Section is null)
            {
                var bored = views.FirstOrDefault(v => v.Section is not null);
                if (bored is not null)
                {
                    name = bored;
                }
            }
            intents.Add(new DimensionIntent
            {
                Id = $"cyl-{cylinderNumber}-dia",
                Kind = "size_diameter",
                Feature = cylinder.OwningFeature,
                FeatureKind = cylinder.IsBore == true ? "bore" : "cylinder",
                View = name.Id,
                Axis = axis,
                ValueMm = ProgramPrecision.Of(cylinder.RadiusMm * 2),
                Text = input.Family.Text(FamilyClauses.CalloutDiameterSymbol) + Size(cylinder.RadiusMm * 2),
                Step = new ProgramStep
                {
                    Rationale =
                        $"diameter of {cylinder.OwningFeature ?? "cylinder"} {(name.Section is not null ? "in the section" : name.ViewAxis == axis ? "as a circle" : "as a linear diameter along the axis")}",
                },
            });
            // Lengths are added only for turned parts whose cylinder has extents. Span along the
            // axis gives the step length.
            if (input.Archetype.Archetype == "turned" && cylinder.Extents is { } segment)
            {
                // A turned part's cylinder length is a linear dimension along its own axis, in
                // the ordinary view that shows the axis true length.
                if (view is { } lenView)
                {
                    required++;
                    intents.Add(new DimensionIntent
                    {
                        Id = $"cyl-{cylinderNumber}-len",
                        Kind = "size_linear",
                        Feature = cylinder.OwningFeature,
                        FeatureKind = "cylinder",
                        View = lenView.Id,
                        Axis = axis,
                        ValueMm = ProgramPrecision.Of(DraftingGeometry.Span(segment, axis)),
                        Datum = datums.FirstOrDefault(d => d.Axis == axis)?.Label,
                        Scheme = input.Scheme,
                        Step = new ProgramStep
                        {
                            Rationale =
                                $"length of the {cylinder.OwningFeature ?? "cylinder"} step along the axis",
                        },
                    });
                }
            }
        }

        // Inclined faces: an angle callout in the view that shows the face as a true line.
        foreach (var face in geometry.AngledFaces.Where(f => f.Normal is not null
                     && !DraftingGeometry.IsAxisAligned(f.Normal)))
        {
            coverage.FeaturesRequiringDimensions++;
            required++;
            var view = views.FirstOrDefault(v => v.Section is null && v.Detail is null
                && Math.Abs(face.Normal!.Along(v.ViewAxis)) < 0.05);
            if (view is null)
            {
                coverage.Uncovered.Add(face.OwningFeature ?? "inclined face");
                continue;
            }

            // The absolute value of the normal's component along the view's second plane axis is
            // the cosine of the angle, so the result runs from 0 to 90 degrees. Min clamps
            // rounding drift above 1, which would make Acos return NaN. For example, a component
            // of 0.5 gives 60°.
            var angle = Math.Round(Math.Acos(Math.Min(1, Math.Abs(face.Normal!.Along(view.PlaneAxes[1])))) * 180 / Math.PI, 2);
            intents.Add(new DimensionIntent
            {
                Id = "angle-" + (face.OwningFeature ?? "face"),
                Kind = "angle",
                Feature = face.OwningFeature,
                FeatureKind = "inclined_face",
                View = view.Id,
                ValueMm = angle,
                Text = angle.ToString(SizeFormat, CultureInfo.InvariantCulture) + "°",
                Step = new ProgramStep
                {
                    Rationale =
                        $"angle of {face.OwningFeature ?? "the inclined face"} where it is edge-on ({view.Role})",
                },
            });
        }

        // Fillets and chamfers: a written note when they share one size within the edge-break
        // threshold, an itemised callout each otherwise.
        var fillets = geometry.Features.Where(f => !f.Suppressed && f.Kind == "fillet").ToList();
        var chamfers = geometry.Features.Where(f => !f.Suppressed && f.Kind == "chamfer").ToList();
        foreach (var (kind, group) in new[] { ("fillet", fillets), ("chamfer", chamfers) })
        {
            if (group.Count == 0)
            {
                continue;
            }

            // Non-positive values are dropped before counting distinct sizes, so an unread size
            // does not by itself force itemising.
            var distinct = group.SelectMany(f => f.Dimensions.Select(d => d.ValueMm)).Where(v => v > 0)
                .Distinct()
                .ToList();
            // A single shared size at or under the threshold becomes a general note in the review
            // list. It produces no intent and adds nothing to required or coverage. Mixed sizes,
            // or one size above the threshold, are itemised instead.
            if (distinct.Count == 1 && distinct[0] <= input.EdgeBreakThresholdMm)
            {
                review.Add(input.Family.Format(kind == "fillet" ? FamilyClauses.FilletGroupNote : FamilyClauses.EdgeBreakNote,
                    Size(distinct[0])));
            }
            else
            {
                foreach (var item in group)
                {
                    coverage.FeaturesRequiringDimensions++;
                    required++;
                    // FirstOrDefault yields 0 when no positive value exists. The intent is still
                    // added with no value or text, and it is flagged below for review.
                    var value = item.Dimensions.Select(d => d.ValueMm).FirstOrDefault(v => v > 0);
                    intents.Add(new DimensionIntent
                    {
                        Id = $"{kind}-{item.Name}",
                        Kind = kind == "fillet" ? "radius" : "chamfer",
                        Feature = item.Name,
                        FeatureKind = kind,
                        View = front.Id,
                        ValueMm = value > 0 ? value : null,
                        Text = value > 0
                            ? (kind == "fillet" ? input.Family.Text(FamilyClauses.CalloutRadiusPrefix) + Size(value)
                               : input.Family.Format(FamilyClauses.CalloutChamferText, Size(value)))
                            : null,
                        Step = new ProgramStep
                        {
                            Rationale = $"{kind} {item.Name} sized where its edge shows",
                            ReviewCode = value > 0 ? null : "dimensions.value_unread",
                        },
                    });
                    if (value <= 0)
                    {
                        markers.Add(new ProgramMarker
                        {
                            Code = "dimensions.value_unread",
                            Message = $"{kind} {item.Name} has no readable size.",
                            Feature = item.Name,
                        });
                    }
                }
            }
        }

        // DegreesOfFreedom counts every size the part needs, including holes that found no view.
        // Constrained counts only the intents actually placed, so the gap between the two measures
        // what is missing.
        coverage.DegreesOfFreedom = required;
        coverage.Constrained = intents.Count;
        coverage.Redundant = intents
            .GroupBy(i => (i.Feature, i.Kind, i.Axis))
            .Where(g => g.Count() > 1 && g.Key.Kind != "location")
            .Select(g => g.First().Id)
            .ToList();
        // Exact holds only for archetypes listed as exact-completeness and only when nothing is
        // uncovered or redundant.
        coverage.Exact = Archetypes.ExactCompleteness.Contains(input.Archetype.Archetype)
                         && coverage.Uncovered.Count == 0
                         && coverage.Redundant.Count == 0;
        foreach (var name in coverage.Uncovered)
        {
            markers.Add(new ProgramMarker
            {
                Code = "dimensions.uncovered",
                Message = $"{name} has no view where it can be dimensioned in true shape.",
                Feature = name,
            });
        }

        return new DimensionSchemeResult(datums, intents, coverage, markers, review);
    }

    /// <summary>Datum faces: the base (largest extent's complement), the long side, then the other.</summary>
    private static List<DatumPlan> Datums(ExtentsMm envelope, FamilyTable family)
    {
        var spans = GeometryAxis.All.Select(a => (axis: a, span: DraftingGeometry.Span(envelope, a))).ToList();
        // The primary datum sits on the axis with the smallest span, the face the part rests on.
        // For example, with spans of 100 × 60 × 10 the 10 mm axis becomes the first datum, then
        // the 100 axis, then the 60 axis. Every datum sits at the envelope minimum.
        var primaryAxis = spans.OrderBy(s => s.span).First().axis;
        var rest = spans.Where(s => s.axis != primaryAxis).OrderByDescending(s => s.span).ToList();
        // The family's letter sequence must hold at least three entries, or the indexing below
        // throws.
        var letters = family.Texts(FamilyClauses.LetterSequence);
        return new List<DatumPlan>
        {
            new()
            {
                Label = letters[0], Axis = primaryAxis, Sign = -1,
                AtMm = DraftingGeometry.Min(envelope, primaryAxis),
                Rationale = "the largest face (normal to the thinnest extent) seats the part",
            },
            new()
            {
                Label = letters[1], Axis = rest[0].axis, Sign = -1,
                AtMm = DraftingGeometry.Min(envelope, rest[0].axis), Rationale = "the longest edge locates",
            },
            new()
            {
                Label = letters[2], Axis = rest[1].axis, Sign = -1,
                AtMm = DraftingGeometry.Min(envelope, rest[1].axis), Rationale = "the remaining face clocks",
            },
        };
    }

    private static ProgramView ViewShowingAxis(List<ProgramView> views, int axis, bool preferFront)
    {
        var candidates = views.Where(v => v.Section is null && v.Detail is null && v.PlaneAxes.Contains(axis)).ToList();
        if (candidates.Count == 0)
        {
            candidates = views.Where(v => v.PlaneAxes.Contains(axis)).ToList();
        }

        if (candidates.Count == 0)
        {
            // When no view has the axis in its plane, the first view is used, which throws if the
            // view list is empty.
            return views.First();
        }

        return (preferFront ? candidates.FirstOrDefault(v => v.Role == "front") : null)
               ?? candidates.OrderBy(v => v.Role == "front" ? 0 : v.Role == "top" ? 1 : 2)
                   .First();
    }

    private static double[] Corner(ExtentsMm e, bool min) =>
        min ? [e.MinX, e.MinY, e.MinZ] : [e.MaxX, e.MaxY, e.MaxZ];

    /// <summary>Equal-pitch rows of the holes along the view's plane axes, or null when there are none.</summary>
    private static List<(int FirstAxis, double Pitch, int Count)>? Pattern(List<IndexedHole> holes, int[] plane)
    {
        // With fewer than two located holes there is no gap to measure. A null result makes the
        // caller locate every hole.
        if (holes.Count < 2)
        {
            return null;
        }

        // Along each plane axis, equal gaps between the distinct hole centres give a pitch.
        var found = new List<(int, double, int)>();
        foreach (var axis in plane)
        {
            // Centres are rounded to 2 places and de-duplicated per axis, so holes in a row along
            // X that share a Y value collapse to one Y centre. That axis is then skipped rather
            // than reported with a zero pitch.
            var centres = holes.Select(h => Math.Round(h.Position!.Along(axis), 2)).Distinct().OrderBy(c => c).ToList();
            if (centres.Count < 2)
            {
                continue;
            }

            var gaps = centres.Zip(centres.Skip(1), (a, b) => b - a).ToList();
            // Gaps may differ by up to 0.05 mm and still count as one pitch. For example, centres
            // 10, 30 and 50 give gaps 20 and 20, so the result is pitch 20 with 3 holes. Centres
            // 10, 30 and 55 give no row at all, so every hole is located.
            if (gaps.All(g => Math.Abs(g - gaps[0]) < 0.05))
            {
                found.Add((axis, gaps[0], centres.Count));
            }
            else
            {
                return null;
            }
        }

        return found.Count == 0 ? null : found;
    }

    /// <summary>"6X .12 THRU" with the fastener clause standing in for the plain diameter.</summary>
    // Every token comes from the family: the quantity, the diameter symbol, the depth or
    // through clause, and the counterbore and countersink prefixes.
    public static string Callout(IndexedHole hole, int count, FamilyTable family)
    {
        // A single hole gets no quantity prefix.
        var quantity = count > 1 ? family.Format(FamilyClauses.CalloutQuantityPrefix, count) : "";
        var diameter = Size(hole.DiameterMm);
        string depth;
        if (hole.IsThrough)
        {
            depth = family.Text(FamilyClauses.CalloutThroughSuffix);
        }
        // A blind depth rides in the callout only where the family's callout carries it; else it is
        // dimensioned in a section. A tapped hole keeps it in its tap note either way.
        else if (hole.DepthMm is > 0 and var d && (hole.Kind == "tapped" || family.Flag(FamilyClauses.CalloutCarriesDepth)))
        {
            depth = family.Text(FamilyClauses.CalloutDepthPrefix) + Size(d);
        }
        else
        {
            depth = "";
        }

        var symbol = family.Text(FamilyClauses.CalloutDiameterSymbol);
        // A threaded hole with a fastener size carries that size instead of a plain diameter.
        var body = hole.Threaded && !string.IsNullOrEmpty(hole.FastenerSize)
            ? quantity + hole.FastenerSize + depth
            : quantity + symbol + diameter + depth;
        if (hole.CounterboreDiameterMm is > 0 and var cb)
        {
            body += family.Text(FamilyClauses.CalloutCounterborePrefix) + Size(cb);
        }

        if (hole.CountersinkDiameterMm is > 0 and var csk)
        {
            body += family.Text(FamilyClauses.CalloutCountersinkPrefix) + Size(csk);
        }

        return body;
    }

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator whatever the machine's locale.
    /// </summary>
    private static string Size(double mm) => mm.ToString(SizeFormat, CultureInfo.InvariantCulture);
}
