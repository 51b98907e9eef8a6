using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Decides which views the drawing carries. Coverage is a requirement, not a count: every
/// feature with axes shows in true shape somewhere, no visible feature relies on a hidden
/// line alone, and detail views are considered explicitly — chosen by the standard's
/// references, or, where the standard names none, by legibility at the chosen scale.
/// </summary>
public static class ViewCoverageSolver
{
    public static (List<ProgramView> Views, List<ProgramMarker> Markers) Solve(ViewCoverageInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var views = new List<ProgramView>();
        var markers = new List<ProgramMarker>();
        var chosen = input.Orientation.Chosen;

        ViewFrame frontFrame = ProjectionFrames.Named(chosen.ModelView)
            ?? ProjectionFrames.FromDirection(chosen.FrontAxis, chosen.FrontSign);
        int[] plane = frontFrame.PlaneAxes;

        var geometry = input.Model.Geometry;
        // Learned roles may carry a suffix after '#'; only the part before it is compared against
        // role names, so "top#2" and "top" count as the same role.
        var learnedRoles = input.LearnedViewRoles?.Select(r => r.Split('#')[0]).ToList();
        bool followsLearnedViewRoles = learnedRoles is { Count: > 0 };

        // The front view, then the archetype's family minimum.
        views.Add(Orthographic("front", frontFrame, parent: null, input,
            "the front view carries the most descriptive contour"));

        // With learned roles, only the six orthographic directions are kept here, with duplicates
        // dropped. Section, detail and isometric roles are read further down, each against its own
        // condition.
        var wantedRoles = (followsLearnedViewRoles
                ? learnedRoles!.Where(r => r is
                    "top" or "right" or "left"
                    or "bottom" or "back" or "front").Distinct().ToList()
                : FamilyMinimum(input.Archetype.Archetype));

        foreach (string wanted in wantedRoles)
        {
            // Learned roles name a viewing direction, which has to be turned into the placement
            // that shows it from this front. Family-minimum roles are already placement kinds and
            // pass through as they are.
            string? kind = followsLearnedViewRoles
                ? PlacementKindShowing(wanted, frontFrame, input.FirstAngle)
                : wanted;
            if (kind is null)
            {
                if (ProjectionFrames.Named(wanted) is not { } unknownFrame)
                {
                    markers.Add(new ProgramMarker
                    {
                        Code = "view.unprojectable",
                        Message = $"The standard's drawings carry a {wanted} view, but no projection from the "
                            + $"{chosen.ModelView} front view shows that direction and it names no model "
                            + $"orientation of its own; it was left out.",
                        View = wanted
                    });
                    continue;
                }
                // A direction no fold from the front view reaches but which the standard's
                // drawings carry, and which names a model orientation: a view on its own,
                // keeping that orientation, placed as the references place it.
                if (!unknownFrame.LooksAlong(frontFrame)
                    && !views.Any(v => v.Role == wanted))
                {
                    views.Add(Orthographic(wanted, unknownFrame, parent: null, input,
                        $"the standard's drawings carry a {wanted} view, which no single fold from the "
                        + $"{chosen.ModelView} front view reaches, so it is placed on its own as the "
                        + "references place it"));
                    if (followsLearnedViewRoles)
                    {
                        views[^1].Step.Source = "rule";
                    }
                    views[^1].Step.RuleId = followsLearnedViewRoles ? input.LearnedViewRuleId : null;
                }
                continue;
            }

            if (views.Any(v => v.Role == kind)) continue;
            // A kind that no fold from this front frame produces under the projection convention
            // is dropped without a marker.
            if (ProjectionFrames.ChildOfKind(frontFrame, kind, input.FirstAngle) is not { } child) continue;
            views.Add(Orthographic(kind, child, parent: "front", input,
                followsLearnedViewRoles
                    ? $"the standard's drawings of this kind carry a {wanted} view"
                    : $"{input.Archetype.Archetype} parts start with a {kind} view"));
            if (followsLearnedViewRoles)
            {
                views[^1].Step.Source = "rule";
            }
            views[^1].Step.RuleId = followsLearnedViewRoles ? input.LearnedViewRuleId : null;
        }

        if (geometry is not null)
        {
            // Holes whose axis no orthographic view already looks along.
            foreach (var hole in geometry.Holes.Where(h => h.Axis is not null))
            {
                // Only plain orthographic views count as looking along a hole. Sections and
                // details are skipped even when their axis matches.
                if (views.Any(v => v.Section is null && v.Detail is null
                    && DraftingGeometry.IsAlongAxis(hole.Axis!, v.ViewAxis)))
                {
                    continue;
                }
                // A hole axis that is slightly tilted still maps to the nearest principal axis.
                // For example, (0.1, 0.99, 0) maps to the second axis.
                int axis = DraftingGeometry.DominantAxis(hole.Axis!);
                if (ProjectionFrames.PlacementLookingAlongAxis(frontFrame, axis, input.FirstAngle)
                    is not { } placement)
                {
                    continue;
                }
                string kind = ProjectionFrames.PlacementKind(placement, input.FirstAngle);
                // When the placement that shows this hole is already on the sheet, nothing more is
                // added. This also keeps several holes sharing an axis from adding duplicate
                // views.
                if (views.Any(v => v.Role == kind)) continue;
                ViewFrame child = ProjectionFrames.Child(frontFrame, placement, input.FirstAngle);
                views.Add(Orthographic(kind, child, "front", input,
                    $"hole {hole.FeatureName ?? "?"} shows in true shape only in a {kind} view"));
            }

            // Inclined faces without an orthographic map: propose an auxiliary view one fold in.
            foreach (var face in geometry.AngledFaces.Where(f => f.Normal is not null && !DraftingGeometry.IsAxisAligned(f.Normal!)))
            {
                // The auxiliary view looks along an axis that lies within the face's plane: the
                // face normal's component on that axis must be under 0.05. When no such axis
                // exists, the face is skipped.
                int viewAxis = GeometryAxis.All.FirstOrDefault(axis => Math.Abs(face.Normal!.Along(axis)) < 0.05, -1);
                if (viewAxis < 0) continue;
                // Only one auxiliary view is ever added. Later inclined faces get neither a view
                // nor a marker once one exists.
                if (views.Any(v => v.Role == "auxiliary")) continue;
                views.Add(new ProgramView
                {
                    Id = "auxiliary",
                    Role = "auxiliary",
                    ViewAxis = viewAxis,
                    ViewSign = 1,
                    PlaneAxes = DraftingGeometry.PlaneAxes(viewAxis),
                    Parent = "front",
                    CoversFeatures = { face.OwningFeature ?? "inclined face" },
                    Step = new ProgramStep
                    {
                        Source = "archetype_procedure",
                        Rationale = $"inclined face {face.OwningFeature ?? "?"} carries features and shows true shape only in an auxiliary view",
                        ReviewCode = "view.auxiliary_proposed"
                    }
                });
                markers.Add(new ProgramMarker
                {
                    Code = "view.auxiliary_proposed",
                    Message = $"The inclined face {face.OwningFeature ?? "?"} shows true shape only in an "
                        + $"auxiliary view, which is drawn once the angle it folds through is dimensioned; "
                        + $"confirm its direction.",
                    View = "auxiliary",
                    Feature = face.OwningFeature
                });
            }

            // Hidden-only features force a section.
            var hiddenOnly = HiddenOnlyFeatures(geometry, views);
            // Assemblies never receive a section from this rule, even when they have hidden
            // features.
            if (hiddenOnly.Count > 0 && input.Archetype.Archetype != "assembly")
            {
                // SectionThrough takes only the family, not the learned roles. A section is
                // therefore added whenever hidden features exist, and learned roles only decide
                // whether the marker is raised.
                var sectionView = SectionThrough(hiddenOnly, geometry, chosen, plane, input.Family);
                views.Add(sectionView);
                if (!followsLearnedViewRoles
                    || !learnedRoles!.Any(r => r == "section"))
                {
                    // No reference showed a section, so a section here is a choice a person
                    // should meet.
                    markers.Add(new ProgramMarker
                    {
                        Code = "view.section_no_precedent",
                        Message = $"A section was added because {string.Join(", ", sectionView.Section!.ThroughFeatures)} "
                            + $"would otherwise appear only as hidden lines; no reference showed a section.",
                        View = sectionView.Id
                    });
                }
            }

            // Detail views for legibility and as the standard's references choose. A feature
            // whose screen size is below the family floor gets a detail view at a scale above
            // the sheet's.
            var small = geometry.Holes
                .Where(h => h.DiameterMm * input.Scale < input.LegibleFeatureFactor * input.TextHeight
                    && h.Position is not null)
                .ToList();
            // The two gates on small holes run in order, and each one empties the list. So the
            // first gate that applies is the only one that leaves a marker.
            if (small.Count > 0 && followsLearnedViewRoles)
            {
                // The standard's drawings choose the detail views, and where they carry none
                // the legibility need is not a reason to draw one.
                if (!learnedRoles!.Any(r => r == "detail"))
                {
                    // The standard's drawings carry no detail view, so none is added; the
                    // marker records it.
                    markers.Add(new ProgramMarker
                    {
                        Code = "view.detail_not_in_standard",
                        Message = $"{small.Count} hole(s) draw below {input.LegibleFeatureFactor}x the text "
                            + $"height at {input.Scale:0.###}, but the standard's drawings of this kind "
                            + $"carry no detail view, so none was added.",
                        Feature = small[0].FeatureName
                    });
                    // Emptying the list, rather than returning, lets the flat-pattern and
                    // isometric steps below still run.
                    small = new List<IndexedHole>();
                }
            }
            if (small.Count > 0 && input.TheStandardSaysWhatGetsADetail)
            {
                // The standard says what its detail views are drawn of, so it chooses, and
                // legibility does not add a detail of its own.
                markers.Add(new ProgramMarker
                {
                    Code = "view.detail_is_the_standards_to_choose",
                    Message = $"{small.Count} hole(s) draw below {input.LegibleFeatureFactor}x the text "
                        + $"height at {input.Scale:0.###}. The standard says what its detail views are "
                        + $"drawn of, so it chooses them rather than legibility adding one of its own.",
                    Feature = small[0].FeatureName
                });
                small = new List<IndexedHole>();
            }
            if (small.Count > 0)
            {
                // The first ladder scale that reaches the need, else the ladder's last.
                double needed = input.LegibleFeatureFactor * input.TextHeight / (small.Min(h => h.DiameterMm) * input.Scale);
                // The first ladder step at or above the need is chosen. When none reaches it, the
                // largest step is used, which assumes the ladder is in ascending order.
                double detailScale = input.DetailLadder.FirstOrDefault(r => r >= needed, input.DetailLadder[^1]);
                // The detail is centred on the first small hole only. Any other small holes are
                // covered only if they fall inside the radius.
                var center = small[0].Position!;
                // The radius is twice the largest small diameter, with the family's minimum as a
                // floor. For example, a 1.5 mm hole gives 3 mm, which is raised to the floor if
                // the floor is larger.
                double radius = Math.Max(small.Max(h => h.DiameterMm) * 2, input.Family.Mm(FamilyClauses.DetailMinRadiusMm));
                views.Add(new ProgramView
                {
                    Id = "detail-" + DetailLetter(input.Family),
                    Role = "detail",
                    ViewAxis = chosen.FrontAxis,
                    ViewSign = chosen.FrontSign,
                    PlaneAxes = plane,
                    Parent = "front",
                    Scale = ProgramPrecision.Of(input.Scale * detailScale),
                    Detail = new DetailSpec
                    {
                        CenterMm = [center.X, center.Y, center.Z],
                        RadiusMm = radius,
                        Scale = ProgramPrecision.Of(input.Scale * detailScale),
                        Label = DetailLetter(input.Family),
                        Features = small.Select(h => h.FeatureName ?? "hole").Distinct().ToList()
                    },
                    CoversFeatures = small.Select(h => h.FeatureName ?? "hole").Distinct().ToList(),
                    Step = new ProgramStep
                    {
                        Source = "archetype_procedure",
                        Rationale = $"{small.Count} hole(s) draw below {input.LegibleFeatureFactor}x the text height at {input.Scale:0.###}; a detail at {detailScale}x keeps them dimensionable"
                    }
                });
            }
        }

        // Flat-pattern family-minimum view for sheet metal.
        if (input.Archetype.Archetype == "sheet_metal" && input.Model.HasFlatPattern)
        {
            // The flat pattern has no parent and no step source. It is added even when the
            // geometry is null, because this check sits outside that block.
            views.Add(new ProgramView
            {
                Id = "flat",
                Role = "flat_pattern",
                ViewAxis = chosen.FrontAxis,
                ViewSign = chosen.FrontSign,
                PlaneAxes = plane,
                Step = new ProgramStep { Rationale = "sheet-metal parts carry the flat pattern" }
            });
        }

        // The isometric, last, when asked for and, where the standard's references decide the
        // views, when they carry one.
        if (input.IncludeIsometric && (!followsLearnedViewRoles || learnedRoles!.Contains("isometric")))
        {
            // The isometric uses the front axis only as a placeholder. Its orientation comes from
            // the named model view.
            views.Add(new ProgramView
            {
                Id = "isometric",
                Role = "isometric",
                ViewAxis = chosen.FrontAxis,
                ViewSign = chosen.FrontSign,
                PlaneAxes = plane,
                ModelView = "*Isometric",
                Step = new ProgramStep
                {
                    Source = followsLearnedViewRoles ? "rule" : "family_table",
                    RuleId = followsLearnedViewRoles ? input.LearnedViewRuleId : null,
                    Rationale = "isometric for shape recognition"
                }
            });
        }

        return (views, markers);
    }

    /// <summary>
    /// These are the views added after the front when no learned roles apply. Turned and
    /// sheet-metal parts get nothing beyond the front view.
    /// </summary>
    private static List<string> FamilyMinimum(string archetype) => archetype switch
    {
        "turned" => [],
        "plate" => ["right"],
        "sheet_metal" => [],
        "assembly" => ["top"],
        _ => ["top", "right"]
    };

    private static ProgramView Orthographic(string role, ViewFrame frame, string? parent,
        ViewCoverageInput input, string rationale) => new()
    {
        Id = role,
        Role = role,
        Direction = ProjectionFrames.DirectionName(frame),
        ViewAxis = frame.DirectionAxis,
        ViewSign = frame.ViewSign,
        PlaneAxes = frame.PlaneAxes,
        PlaneSigns = [frame.HorizontalSign, frame.VerticalSign],
        ModelView = ProjectionFrames.ModelViewName(frame),
        Parent = parent,
        Step = new ProgramStep { Source = "archetype_procedure", Rationale = rationale }
    };

    /// <summary>
    /// The role among the six that shows <paramref name="direction"/> on a sheet folded from
    /// <paramref name="frontFrame"/> under the given projection convention, or null when no
    /// single fold reaches that direction.
    /// </summary>
    public static string? PlacementKindShowing(string direction, ViewFrame frontFrame, bool firstAngle)
    {
        // This returns null in two cases: the name is not a known direction, or the frame is known
        // but no single fold from the front looks along it. The caller handles both the same way.
        if (ProjectionFrames.Named(direction) is not { } frame) return null;
        if (ProjectionFrames.PlacementLookingAlong(frontFrame, frame, firstAngle) is not { } placement) return null;
        return ProjectionFrames.PlacementKind(placement, firstAngle);
    }

    private static List<string> HiddenOnlyFeatures(ModelGeometryIndex geometry, List<ProgramView> views)
    {
        var visible = new List<string>();
        // Blind holes.
        foreach (var hole in geometry.Holes)
        {
            if (!hole.IsThrough)
            {
                // Unnamed blind holes get a generated label that includes their diameter, so that
                // they can still be listed by name.
                visible.Add(hole.FeatureName ?? $"blind hole {hole.DiameterMm:0.#}");
            }
        }
        foreach (var cylinder in geometry.Cylinders.Where(c => c.IsBore == true && c.OwningFeature is not null))
        {
            if (!visible.Contains(cylinder.OwningFeature!)) visible.Add(cylinder.OwningFeature!);
        }
        // Cut and shell features.
        foreach (var feature in geometry.Features.Where(f => !f.Suppressed && f.InsideEnvelope
            && f.Kind is "cut" or "shell"))
        {
            if (!visible.Contains(feature.Name)) visible.Add(feature.Name);
        }
        // Entries stay in the order they were found, which is the order the section and its marker
        // list the features.
        return visible.Distinct().ToList();
    }

    // The first letter of the family's letter sequence names the section, the second the
    // detail.
    public static string SectionLetter(FamilyTable family)
        => family.Texts(FamilyClauses.LetterSequence)[0];

    public static string DetailLetter(FamilyTable family)
        => family.Texts(FamilyClauses.LetterSequence)[1];

    private static ProgramView SectionThrough(List<string> features, ModelGeometryIndex geometry,
        OrientationCandidate front, int[] plane, FamilyTable family)
    {
        // A section cuts through the hidden features: through the bores' shared axis where
        // there are bores, else through the row most blind holes share.
        var bores = geometry.Holes.Where(h => !h.IsThrough && h.Position is not null).ToList();
        // Bores on cylinders need a centre because the cut position is averaged from those
        // centres.
        var cylBores = geometry.Cylinders.Where(c => c.IsBore == true && c.Center is not null).ToList();
        int cutAxis = plane[0];
        double cutAt;
        if (cylBores.Count > 0)
        {
            // The bores share an axis: cut through it along it.
            int boreAxis = cylBores.GroupBy(b => DraftingGeometry.DominantAxis(b.Axis))
                .OrderByDescending(g => g.Count()).First().Key;
            // The cut runs along whichever in-plane axis the dominant bore axis is not. That way
            // the cut plane contains the bore axes instead of crossing them.
            cutAxis = boreAxis == plane[0] ? plane[1] : plane[0];
            // Averaging the centres places the cut on the shared axis when the bores are coaxial.
            cutAt = cylBores.Average(b => b.Center!.Along(cutAxis));
        }
        else if (bores.Count > 0)
        {
            // Positions are rounded to 0.1 mm, so holes in the same row group together despite
            // small numeric scatter.
            var groups = bores.GroupBy(h => Math.Round(h.Position!.Along(plane[0]), 1)).OrderByDescending(g => g.Count()).ToList();
            var groups2 = bores.GroupBy(h => Math.Round(h.Position!.Along(plane[1]), 1)).OrderByDescending(g => g.Count()).ToList();
            // A tie goes to the first plane axis.
            if (groups2.Count > 0 && groups2[0].Count() > groups[0].Count())
            {
                cutAxis = plane[1];
                cutAt = groups2[0].Key;
            }
            else
            {
                cutAxis = plane[0];
                cutAt = groups[0].Key;
            }
        }
        else
        {
            // The hidden features are cut pockets: cut through their middle.
            var env = geometry.Envelope;
            // With no envelope, the cut falls back to the coordinate 0 on the cut axis.
            cutAt = env is not null
                ? (DraftingGeometry.Min(env, cutAxis) + DraftingGeometry.Max(env, cutAxis)) / 2
                : 0;
        }

        // The section looks along its cut axis, always with a positive sign.
        int sectionViewAxis = cutAxis; // the section looks along its cut axis
        return new ProgramView
        {
            Id = "section-" + SectionLetter(family),
            Role = "section",
            ViewAxis = sectionViewAxis,
            ViewSign = 1,
            PlaneAxes = DraftingGeometry.PlaneAxes(sectionViewAxis),
            Parent = "front",
            Section = new SectionSpec
            {
                CutAxis = cutAxis,
                CutAtMm = ProgramPrecision.Of(cutAt),
                ThroughFeatures = features,
                Label = SectionLetter(family),
                Kind = "full"
            },
            CoversFeatures = features,
            Step = new ProgramStep
            {
                Source = "archetype_procedure",
                Rationale = $"section {SectionLetter(family)}-{SectionLetter(family)} cuts along {GeometryAxis.Name(cutAxis)}={cutAt:0.#} "
                    + $"through {string.Join(", ", features)} so no dimension lands on a hidden line"
            }
        };
    }
}
