namespace Vellafen.Drawings.Drafting;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Families;

using System.Text.Json.Nodes;

using Parent = Vellafen.Drawings.Contracts.Program.ProgramView;

/// <summary>
/// Carries out the rule that decides what gets a detail view.
///
/// The rule names the kinds of target the reference drawings detail and how many of each, and
/// the number of detail views drawn is the rule's, not a constant.
/// </summary>
public static class DetailTargetCompiler
{
    /// <summary>
    /// Nothing is added unless the rule carries a targets array and the program already has a front
    /// view, because the front view is the fallback parent for every detail.
    /// </summary>
    public static void Emit(DrawingProgram program, ModelContextSummary model, StandardRule? rule, FamilyTable family)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(family);

        if (rule?.Value is not JsonObject value || value["targets"] is not JsonArray targets)
            return;

        var front = program.Views.FirstOrDefault(view => view.Role == "front");
        if (front is null)
            return;

        // The enlargement and the circle span the rule records for all its targets, used where
        // a target records none of its own.
        var enlargement = RuleValue.Median(value["scaleRatioToParent"]);
        var whatReferencesDetailAtUnity = RuleValue.Median(value["circleSpanOfParent"]);
        var minimumRadius = family.Mm(FamilyClauses.DetailMinRadiusMm);

        // Letters already taken by detail or section views are excluded, so each new detail gets a
        // letter no other view on the drawing uses.
        var used = program.Views.Select(view => view.Detail?.Label ?? view.Section?.Label).Where(label => label is { Length: > 0 }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var labels = family.Texts(FamilyClauses.LetterSequence).Where(letter => !used.Contains(letter)).ToList();

        var emitted = 0;
        foreach (var target in targets.OfType<JsonObject>())
        {
            var kind = RuleValue.Text(target["kind"]);
            // A target that gives no count is drawn once. A count of zero or less is still drawn
            // once, because Take is raised to 1.
            var wanted = RuleValue.Whole(target["count"]) ?? 1;
            // The figures a target records override the rule-wide medians, which are only the
            // fallback.
            var ratio = RuleValue.Median(target["scaleRatioToParent"]) ?? enlargement;
            var span = RuleValue.Median(target["circleSpanOfParent"]) ?? whatReferencesDetailAtUnity;

            // The view the reference took the detail from, where the rule names one.
            var parent = TheViewTheReferenceDetailedItOff(program, RuleValue.Text(target["parentRole"]), front);
            var parentSpan = ParentSpan(model, parent);

            var subjects = Available(model, kind);
            if (subjects.Count == 0)
            {
                program.Markers.Add(new ProgramMarker
                {
                    Code = "detail.no_target",
                    Message = $"The references detail {wanted} {kind ?? "target"}(s), which this model has none of, "
                              + "so no detail view is drawn for them.",
                });
                continue;
            }

            // Subjects are taken in the order Available returns them, so the first ones are the
            // ones drawn when the count is smaller than the number available.
            foreach (var subject in subjects.Take(Math.Max(wanted, 1)))
            {
                // Once the free letters run out, further details are left out rather than drawn
                // under a repeated letter.
                if (emitted >= labels.Count)
                {
                    program.Markers.Add(new ProgramMarker
                    {
                        Code = "detail.out_of_labels",
                        Message = $"{labels.Count} detail label(s) were free, and the references detail more than "
                                  + "that, so the rest were left out rather than drawn under a repeated letter.",
                    });
                    break;
                }

                // A detail is a crop of the view it details, so it is centred where the reference
                // cut the parent where that is known, and at the target's own middle otherwise.
                var placement = Centre(subject, parent, model, WhereTheReferenceCutIt(target["cutOfParentExtent"], model, parent));
                // A parent that has no two plane axes gives no centre, and the subject is skipped
                // without using up a letter.
                if (placement is null)
                    continue;

                var label = labels[emitted];
                // The scale is the parent's scale multiplied by the recorded ratio. A parent at
                // 1:2 with a ratio of 4 gives 2.0. Without a positive ratio the view carries no
                // scale, and the detail records 0.
                var derivedScale = ratio is > 0 ? ScaleOf(parent, program) * ratio.Value : (double?)null;
                program.Views.Add(new ProgramView
                {
                    Id = "detail-" + label,
                    Role = "detail",
                    ViewAxis = parent.ViewAxis,
                    ViewSign = parent.ViewSign,
                    PlaneAxes = parent.PlaneAxes,
                    PlaneSigns = parent.PlaneSigns,
                    Parent = parent.Id,
                    Scale = derivedScale,
                    Detail = new()
                    {
                        CenterMm = placement,
                        RadiusMm = ProgramPrecision.Of(Math.Max(Radius(subject, parent, ratio, span, parentSpan), minimumRadius)),
                        Scale = derivedScale ?? 0,
                        Label = label,
                        Features = subject.Feature is { Length: > 0 } ? [subject.Feature] : new(),
                        Target = subject.AsTarget(),
                    },
                    Step = new()
                    {
                        Source = "rule",
                        RuleId = rule.Id,
                        Rationale = $"detail {label} is drawn around {subject.Describe()}, which is what the "
                                    + "references detail",
                    },
                });

                emitted++;
            }
        }

        // Placement and rationale are recorded only when at least one detail was drawn, so a rule
        // that drew nothing leaves the program's placement untouched.
        if (emitted == 0)
            return;

        program.DetailPlacement = PlacementOf(value["placement"], rule.Id);

        program.Rationale.Add("" +
            $"{emitted} detail view(s) over what the references detail, which is why this assembly " +
            "carries more than balloons");
    }

    /// <summary>
    /// Carries the reference's detail placement, or <c>null</c> where its rule said
    /// nothing about one.
    /// </summary>
    static DetailPlacementHabit? PlacementOf(JsonNode? node, string ruleId)
    {
        if (node is not JsonObject value)
            return null;

        var habit = new DetailPlacementHabit
        {
            RuleId = ruleId,
            Directions = RuleValue.Texts(value["direction"], "direction").ToList(),
            GapMm = RuleValue.Median(value["gapMm"]) ?? RuleValue.Fraction(value["gapMm"], "median"),
        };
        // A habit that records neither directions nor gap is dropped and treated as absent.
        return habit.Says ? habit : null;
    }

    /// <summary>
    /// What a detail of this kind is allowed to be drawn around, in the order a layout should
    /// work through them: the model's components for the component kind, and the features of
    /// the named type otherwise. Anything without extents is left out, since there is nothing
    /// to measure.
    /// </summary>
    static IReadOnlyList<Subject> Available(ModelContextSummary model, string? kind)
    {
        // The kind is compared after canonicalising, so any spelling that canonicalises to
        // "component" selects components and not features.
        if (string.Equals(DetailTargetKinds.Canonical(kind), "component", StringComparison.Ordinal))
        {
            return LearnedTargets.Components(model)
                .Where(component => component.Extents is not null)
                .Select(component => new Subject("component", component.Name, null, null, component.Extents!, false))
                .ToList();
        }

        return LearnedTargets.FeaturesOfType(model, kind)
            .Where(feature => feature.Extents is not null)
            .Select(feature => new Subject("feature_type", feature.ComponentName, feature.Name, feature.TypeName, feature.Extents!, feature.MeasuredAsItsComponent))
            .ToList();
    }

    /// <summary>
    /// Where the detail's centre goes: the cut of the parent the reference detailed, where the
    /// rule records it and it lies on the model, and the target's own middle where it does not.
    /// </summary>
    static double[]? Centre(Subject subject, Parent parent, ModelContextSummary model, double[]? cutAt)
    {
        var plane = parent.PlaneAxes;
        if (plane is not { Length: >= 2 })
            return null;

        // A cut is used only where it lies on the model.
        if (cutAt is { } cut && OnTheModel(model, cut))
            return cut;

        // The centre is the middle of the subject's extents on every axis, and it does not depend
        // on the parent's plane.
        return GeometryAxis.All.Select(subject.Extents.CenterAlong).ToArray();
    }

    static bool OnTheModel(ModelContextSummary model, double[] cut)
    {
        // A cut with fewer coordinates than there are axes, or a model without an envelope, never
        // counts as on the model.
        if (cut.Length >= GeometryAxis.All.Count && model.Geometry?.Envelope is { } envelope)
            return GeometryAxis.All.All(axis => cut[axis] >= envelope.MinAlong(axis) && cut[axis] <= envelope.MaxAlong(axis));

        return false;
    }

    /// <summary>
    /// The cut of the parent the reference detailed, recorded as fractions of the envelope's
    /// span along the parent's plane axes and placed in the envelope's own coordinates, offset
    /// from its middle.
    /// </summary>
    static double[]? WhereTheReferenceCutIt(JsonNode? cutOfParentExtent, ModelContextSummary model, Parent parent)
    {
        var cut = RuleValue.Pair(cutOfParentExtent);
        if (cut is not { Length: >= 2 })
            return null;

        var envelope = model.Geometry?.Envelope;
        var plane = parent.PlaneAxes;
        if (envelope is null || plane is not { Length: >= 2 })
            return null;

        // The middle to offset from, on every axis before any is replaced.
        var position = GeometryAxis.All.Select(envelope.CenterAlong).ToArray();
        // Only the two plane axes are moved. The depth axis stays at the envelope's middle, and a
        // cut fraction of 0 means the middle, not the edge.
        foreach (var (axis, fraction) in plane.Zip(cut))
        {
            var span = envelope.MaxAlong(axis) - envelope.MinAlong(axis);
            // A flat envelope along a plane axis gives no cut, because a fraction of a zero span
            // places nothing.
            if (span <= 0)
                return null;

            // Each position is the middle plus the fraction times the span. A 100 mm span with a
            // fraction of 0.25 sits 25 mm past the middle.
            position[axis] = ProgramPrecision.Of(envelope.CenterAlong(axis) + (fraction * span));
        }

        return position;
    }

    /// <summary>
    /// The scale the parent view is drawn at, or the program's where the parent sets none.
    /// </summary>
    static double ScaleOf(Parent parent, DrawingProgram program) => parent.Scale is > 0 ? parent.Scale.Value : program.Scale;

    /// <summary>
    /// The view the reference detailed, where the rule named one, among the views drawn that
    /// are neither details nor sections. The front view where nothing names one, and where
    /// nothing drawn carries the name.
    /// </summary>
    static Parent TheViewTheReferenceDetailedItOff(DrawingProgram program, string? role, Parent front)
    {
        if (role is not { Length: > 0 })
            return front;

        return program.Views.FirstOrDefault(view => view.Detail is null && view.Section is null && string.Equals(view.Role, role, StringComparison.OrdinalIgnoreCase)) ?? front;
    }

    /// <summary>
    /// A detail's radius: the reference's circle as a share of the parent's span where the rule
    /// records one, and half the target's extent as the parent view sees it otherwise.
    /// </summary>
    static double Radius(Subject subject, Parent parent, double? enlargement, double? circleSpan, double? parentSpanMm)
    {
        // The recorded span is a diameter as a share of the parent. A share of 0.2 of a 150 mm
        // parent gives a 30 mm circle and a radius of 15 mm.
        if (circleSpan is { } span && span > 0 && parentSpanMm is { } parentSpan && parentSpan > 0)
            return span * parentSpan / 2;

        var plane = parent.PlaneAxes;
        var apparent = plane is { Length: >= 2 }
            ? Math.Max(subject.Extents.Along(plane[0]), subject.Extents.Along(plane[1]))
            : subject.Extents.LargestSpan;

        // A feature measured on its own is circled at half its apparent size.
        if (!subject.MeasuredAsItsComponent)
            return apparent / 2;

        // A component's extents circumscribe the whole component, so the detail narrows
        // them by the enlargement before taking them for the feature the part carries.
        return enlargement is > 1 ? apparent / enlargement.Value / 2 : 0;
    }

    /// <summary>
    /// The span is the larger of the envelope's two extents in the parent's plane, or its largest
    /// span where the parent has no plane.
    /// </summary>
    static double? ParentSpan(ModelContextSummary model, Parent parent)
    {
        if (model.Geometry?.Envelope is not { } envelope)
            return null;

        var plane = parent.PlaneAxes;
        return plane is { Length: >= 2 }
            ? Math.Max(envelope.Along(plane[0]), envelope.Along(plane[1]))
            : envelope.LargestSpan;
    }

    /// <summary>
    /// What a detail of a given kind may be drawn around: a component or a feature of the model,
    /// with the extents the detail is sized and centred on.
    /// </summary>
    readonly record struct Subject(
        string Kind,
        string Component,
        string? Feature,
        string? FeatureType,
        ExtentsMm Extents,
        bool MeasuredAsItsComponent = false)
    {
        /// <summary>What the detail is drawn around, for its rationale.</summary>
        public string Describe() => Feature ?? Component ?? FeatureType ?? "target";

        /// <summary>Where this detail's target comes from, so the drawing can select it again.</summary>
        public DetailTarget AsTarget() => new()
        {
            Kind = Kind,
            Component = Component,
            Feature = Feature,
            FeatureType = FeatureType,
        };
    }
}
