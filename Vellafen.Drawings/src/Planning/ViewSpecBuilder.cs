using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Turns a policy role list into a concrete <see cref="DrawingViewSpec"/> plan.
/// Role -> kind is data (<see cref="MapRole"/>), the reason recorded for each role is
/// data (<see cref="RoleReason"/>), and the default layout is data (<see cref="FallbackGridFor"/>).
/// </summary>
internal static class ViewSpecBuilder
{
    public const string FallbackGridReason = "fallback grid placement (no learned layout)";

    /// <summary>Reason recorded when the isometric is tucked into the company's learned sheet corner.</summary>
    public const string LearnedIsoCornerReason = "isometric placed in the company's learned sheet corner";

    private const string FrontKind = "front";
    private const string IsometricKind = "isometric";
    private const string ProjectedKind = "projected";

    /// <summary>
    /// Sheet positions of the zone words a learned isometric corner is written in:
    /// a vertical word (<c>bottom</c>, <c>middle</c>, <c>top</c>) and a horizontal word
    /// (<c>left</c>, <c>center</c>, <c>right</c>).
    /// </summary>
    private static readonly Dictionary<string, double> ZoneHorizontal = new(StringComparer.OrdinalIgnoreCase)
    {
        ["left"] = 0.18,
        ["center"] = 0.50,
        ["right"] = 0.82,
    };

    private static readonly Dictionary<string, double> ZoneVertical = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bottom"] = 0.22,
        ["middle"] = 0.50,
        ["top"] = 0.78,
    };

    // Third-angle part layout.
    private static readonly Dictionary<string, double[]> FallbackGrid = new(StringComparer.OrdinalIgnoreCase)
    {
        ["front"] = new[] { 0.30, 0.40 },
        ["top"] = new[] { 0.30, 0.75 },
        // Third angle: the right view sits on the right.
        ["right"] = new[] { 0.62, 0.40 },
        ["left"] = new[] { 0.10, 0.40 },
        // Bottom view: below the front.
        ["bottom"] = new[] { 0.30, 0.12 },
        ["back"] = new[] { 0.85, 0.40 },
        ["projected"] = new[] { 0.62, 0.40 },
        ["isometric"] = new[] { 0.85, 0.78 },
        ["section"] = new[] { 0.62, 0.40 },
        ["flat_pattern"] = new[] { 0.62, 0.72 },
        ["detail"] = new[] { 0.85, 0.20 },
        ["auxiliary"] = new[] { 0.85, 0.40 },
    };

    // First angle: the right view moves to the left of the front and the left view to its right.
    // Top projects below the front and bottom above it.
    private static readonly Dictionary<string, double[]> FirstAngleFallbackGrid = new(StringComparer.OrdinalIgnoreCase)
    {
        ["front"] = new[] { 0.30, 0.40 },
        ["top"] = new[] { 0.30, 0.12 },
        ["right"] = new[] { 0.10, 0.40 },
        ["left"] = new[] { 0.62, 0.40 },
        ["bottom"] = new[] { 0.30, 0.75 },
        ["back"] = new[] { 0.85, 0.40 },
        ["projected"] = new[] { 0.10, 0.40 },
        ["isometric"] = new[] { 0.85, 0.78 },
        ["section"] = new[] { 0.62, 0.40 },
        ["flat_pattern"] = new[] { 0.62, 0.72 },
        ["detail"] = new[] { 0.85, 0.20 },
        ["auxiliary"] = new[] { 0.85, 0.40 },
    };

    // Assembly drawings place their own standard set: front, top above it, right beside it and
    // the isometric in the upper right.
    private static readonly Dictionary<string, double[]> AssemblyFallbackGrid = new(StringComparer.OrdinalIgnoreCase)
    {
        ["front"] = new[] { 0.35, 0.45 },
        ["top"] = new[] { 0.35, 0.75 },
        ["right"] = new[] { 0.65, 0.45 },
        ["isometric"] = new[] { 0.80, 0.75 },
    };

    // First-angle assemblies: each secondary view projects to the opposite side of the front view.
    private static readonly Dictionary<string, double[]> FirstAngleAssemblyFallbackGrid = new(StringComparer.OrdinalIgnoreCase)
    {
        ["front"] = new[] { 0.55, 0.45 },
        ["top"] = new[] { 0.55, 0.15 },
        ["right"] = new[] { 0.30, 0.45 },
        ["left"] = new[] { 0.80, 0.45 },
        ["bottom"] = new[] { 0.55, 0.75 },
        ["isometric"] = new[] { 0.80, 0.75 },
    };

    private static IReadOnlyDictionary<string, double[]> FallbackGridFor(string? projection)
        => DrawingProjections.IsFirstAngle(projection) ? FirstAngleFallbackGrid : FallbackGrid;

    private static IReadOnlyDictionary<string, double[]> AssemblyFallbackGridFor(string? projection)
        => DrawingProjections.IsFirstAngle(projection) ? FirstAngleAssemblyFallbackGrid : AssemblyFallbackGrid;

    /// <summary>
    /// The confidence at which a learned rule that lists no section is trusted to refuse one.
    /// </summary>
    public const double ConfidentLearnedRule = 0.50;

    /// <summary>
    /// The centre a view belongs at, from a zone word such as <c>bottom_left</c>,
    /// <c>middle_right</c> or <c>top_center</c> — a vertical word and a horizontal word joined by
    /// an underscore, space or hyphen.
    /// </summary>
    /// <remarks>
    /// Only the centre, never the region the view's frame covers. A corner word that doesn't
    /// parse yields nothing and the caller falls back to the default.
    /// </remarks>
    public static double[]? IsoCornerCenter(string? corner)
    {
        var token = Supplied.Text(corner);
        if (token is null)
        {
            return null;
        }

        // Spaces and hyphens become underscores before the split, so "top right", "top-right" and
        // "top_right" all parse. A word with extra parts, such as "top_far_right", has more than
        // two pieces and yields null.
        var parts = token.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_').Split('_');
        if (parts.Length != 2
            || !ZoneVertical.TryGetValue(parts[0], out var v)
            || !ZoneHorizontal.TryGetValue(parts[1], out var h))
        {
            return null;
        }

        // The result is in sheet order, horizontal first and then vertical. For example,
        // "bottom_left" gives { 0.18, 0.22 }.
        return new[] { h, v };
    }

    private static void AddMissingRole(List<ViewRoleRule> roles, bool required, string canonicalRole, string token)
    {
        if (required
            && !roles.Any(r => string.Equals(
                ViewPolicyNormalizer.RoleOf(r.Role), canonicalRole, StringComparison.Ordinal)))
        {
            roles.Add(new ViewRoleRule { Role = token, Required = true });
        }
    }

    public static List<DrawingViewSpec> BuildViews(
        PartTypeRule? partRule,
        GenerationHints? hints,
        ModelContextSummary model,
        bool requiresSectionView,
        bool requiresFlatPattern,
        string? sectionReason,
        bool isAssembly,
        string projection,
        ref bool fallbackUsed,
        string? preferredBaseView = null,
        string? learnedIsoCorner = null,
        SectionPlaneRecommendation? sectionPlane = null,
        ExtentsMm? envelope = null,
        // The view set the sheet was asked for, when the caller knows it. Left null, the set is
        // the reference's or the part policy's.
        IReadOnlyList<ViewRoleRule>? requestedRoles = null,
        // The drawing's standing sheet scale, when known; custom view ratios are then recorded
        // relative to it.
        double? learnedSheetScale = null)
    {
        // The caller's roster wins over the part rule's policy. Blank roles are dropped here, so
        // the later Trim calls never see an empty role.
        var roles = (requestedRoles ?? partRule?.ViewPolicy ?? new List<ViewRoleRule>())
            .Where(r => !string.IsNullOrWhiteSpace(r.Role))
            .ToList();

        // Learned hint views are used only when neither the roster nor the policy named a usable
        // role. Every one of them becomes required.
        if (roles.Count == 0 && hints?.Views is { Count: > 0 })
        {
            roles = hints.Views
                .Where(v => !string.IsNullOrWhiteSpace(v.Role))
                .Select(v => new ViewRoleRule { Role = v.Role!, Required = true, Confidence = v.Confidence })
                .ToList();
        }

        // When the cataloged rule or learned hint lists no views at all, read what the model
        // itself implies, falling back to the standard three views and an isometric.
        if (roles.Count == 0)
        {
            // The solver's measured set is tried before the fixed front, top, right and isometric
            // set.
            roles = MeasuredViewRoles(model.Geometry) ?? new List<ViewRoleRule>
            {
                new() { Role = FrontKind, Required = true },
                new() { Role = "top", Required = true },
                new() { Role = "right", Required = true },
                new() { Role = IsometricKind, Required = true },
            };
        }

        // A roster handed in by the caller already decides whether a section is wanted.
        var rosterWasGiven = requestedRoles is not null && requestedRoles.Count > 0;
        // A required flat pattern or section is appended only when no listed role already
        // normalizes to it. This keeps the same view from being planned twice.
        AddMissingRole(roles, requiresFlatPattern, "flat_pattern", "flat_pattern");
        AddMissingRole(roles, requiresSectionView && !rosterWasGiven, "section", "section");

        var specs = new List<DrawingViewSpec>();
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var placements = new List<(ViewRoleRule Role, ViewGenerationHint? Hint)>();

        // A generic projected role takes the hints' explicit orientations (Top/Right/Left/Bottom/Back)
        // that are not already listed as roles of their own.
        foreach (var role in roles)
        {
            var normalizedRole = role.Role.Trim().ToLowerInvariant();
            // A generic projected role is expanded into one placement for each oriented hint. Each
            // placement keeps the generic role's required flag, optional-when text and confidence.
            if (normalizedRole is "projected_view" or ProjectedKind
                && hints?.Views is { Count: > 0 } projectedHints)
            {
                var orientedHints = projectedHints
                    .Where(v => IsProjectedOrientationRole(v.Role))
                    .Where(v => !roles.Any(r => !ReferenceEquals(r, role)
                        && string.Equals(r.Role, v.Role, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (orientedHints.Count > 0)
                {
                    foreach (var orientedHint in orientedHints)
                    {
                        placements.Add((new ViewRoleRule
                        {
                            Role = orientedHint.Role!,
                            Required = role.Required,
                            OptionalWhen = role.OptionalWhen,
                            Confidence = role.Confidence,
                        }, orientedHint));
                    }
                    continue;
                }
            }

            // A role that isn't expanded keeps at most one hint, matched first by the exact role
            // token and then by mapped kind.
            placements.Add((role, FindHintForRole(hints, role.Role)));
        }

        var invalidReferenceOrientations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sawReferenceBase = false;

        foreach (var (role, hint) in placements)
        {
            var normalizedRole = role.Role.Trim().ToLowerInvariant();
            // A section or flat pattern role that is still in the list is dropped unless the
            // caller's flag asks for it. This also applies when the roster itself named one.
            if (normalizedRole == "section" && !requiresSectionView)
            {
                continue;
            }

            if (normalizedRole == "flat_pattern" && !requiresFlatPattern)
            {
                continue;
            }

            var (kind, intent) = MapRole(normalizedRole);
            if (string.Equals(kind, ProjectedKind, StringComparison.OrdinalIgnoreCase))
            {
                // The generic projected kind takes the first free direction. Every kind placed so
                // far is recorded in the set below, so two generic roles resolve to different
                // sides.
                kind = ResolveProjectedOrientation(projection, invalidReferenceOrientations);
            }
            // Non-orthographic kinds are added to this set too. That does no harm, because only
            // direction names are looked up in it.
            invalidReferenceOrientations.Add(kind);
            if (DrawingViewKinds.IsOrthographic(kind))
            {
                // The first orthographic view is the named base; later ones, except back,
                // project from it.
                intent = sawReferenceBase && !DrawingViewKinds.Is(kind, "back")
                    ? "projected_from_parent"
                    : "named_model_view";
                sawReferenceBase = true;
            }
            // Ids are unique without regard to case. A second view of the same kind gets a "-2"
            // suffix.
            var viewId = MakeViewId(kind, usedIds);

            var center = Supplied.Point(hint?.NormalizedCenter);
            string? fallbackReason = null;
            // The learned hint centre comes first, then the learned isometric corner, and then the
            // fallback grid.
            var centerSource = center is not null ? "learned" : null;
            // An isometric without learned coordinates goes to the learned sheet corner when one is known.
            if (center is null && string.Equals(kind, IsometricKind, StringComparison.OrdinalIgnoreCase)
                && IsoCornerCenter(learnedIsoCorner) is { } cornerCenter)
            {
                center = cornerCenter;
                fallbackReason = LearnedIsoCornerReason;
                centerSource = "learned_iso_corner";
            }

            if (center is null)
            {
                // Assemblies look in their own grid first. A kind missing there, such as section,
                // falls back to the part grid for the same projection. A kind found in neither
                // grid leaves the centre null.
                if (!(isAssembly && AssemblyFallbackGridFor(projection).TryGetValue(kind, out center)))
                {
                    FallbackGridFor(projection).TryGetValue(kind, out center);
                }
                // This reference parameter is only ever set to true here, never reset, so the
                // caller can collect the flag across calls.
                fallbackUsed = true;
                fallbackReason = FallbackGridReason;
                centerSource = "fallback_grid";
            }

            // An assembly isometric that isn't explicitly exploded becomes reference-only. An
            // exploded one is an ordinary view.
            var explicitExploded = isAssembly && hint?.Exploded == true;
            var isIso = isAssembly && !explicitExploded
                && string.Equals(kind, IsometricKind, StringComparison.OrdinalIgnoreCase);

            specs.Add(new DrawingViewSpec
            {
                Id = viewId,
                Kind = kind,
                CreationIntent = intent,
                ApiMethodHint = Supplied.Text(hint?.CreateWith),
                ModelViewName = intent == "named_model_view"
                    ? ResolveModelViewName(kind, preferredBaseView, hint, isAssembly, model)
                    : null,
                NormalizedCenter = center,
                CenterSource = centerSource,
                PositionHint = Supplied.Text(hint?.Zone),
                Required = intent is not null && (role.Required || (normalizedRole == "section" && model.HasInternalFeatures)),
                Reason = UnbuildableRoleReason(kind, intent) ?? BaseViewRefusal(kind, preferredBaseView) ?? fallbackReason
                    ?? (normalizedRole == "section" && !string.IsNullOrWhiteSpace(sectionReason) ? sectionReason : RoleReason(normalizedRole, role, model)),
                Confidence = Supplied.Magnitude(hint?.Confidence) ?? Supplied.Magnitude(role.Confidence),
                // With a standing sheet scale, a custom ratio is recorded relative to it; otherwise
                // the custom ratio is the view's own scale.
                Scale = learnedSheetScale is > 0 ? null : CustomScale(hint),
                ScaleToSheet = learnedSheetScale is > 0 && CustomScale(hint) is { } ratio
                    ? ratio / learnedSheetScale.Value
                    : null,
                DisplayMode = ResolveDisplayMode(hint, isAssembly, isIso, normalizedRole),
                ConfigName = normalizedRole == "flat_pattern"
                    ? Supplied.Text(model.FlatPatternConfigName) ?? Supplied.Text(hint?.ConfigName)
                    : null,
                HideBendLines = normalizedRole == "flat_pattern" ? hint?.HideBendLines == true : null,
                // A direction the hint supplies lands on the section as its cut axis. Hint values
                // that are not a cut axis stay off.
                SectionDirection = normalizedRole == "section" && ViewProjectionDirections.FixesCutAxis(hint?.Direction)
                    ? hint.Direction
                    : null,
                ReferenceOnly = isIso,
                Exploded = explicitExploded,
                ParentViewId = null,
            });
        }

        // Parents must be resolved before scales are copied from ancestors. Section cuts are
        // placed last because they need each section's parent frame.
        return ApplySectionCut(
            AtTheirParentsScale(ResolveParents(specs, hints)),
            sectionPlane,
            envelope,
            projection);
    }

    /// <summary>
    /// A projection of a view draws at that view's scale: every view projected from a parent
    /// takes the scale and sheet ratio of the first ancestor in its chain that is not itself a
    /// projection.
    /// </summary>
    internal static List<DrawingViewSpec> AtTheirParentsScale(List<DrawingViewSpec> specs)
    {
        // When ids repeat, the first spec with that id stands for all of them.
        var byId = specs
            .Where(spec => spec.Id is not null)
            .GroupBy(spec => spec.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        DrawingViewSpec? FittedAncestor(DrawingViewSpec view, int depth)
        {
            if (view.CreationIntent != "projected_from_parent"
                || depth >= specs.Count
                || view.ParentViewId is not { } parentId
                || !byId.TryGetValue(parentId, out var parent))
            {
                return view;
            }

            return FittedAncestor(parent, depth + 1);
        }

        DrawingViewSpec Respace(DrawingViewSpec view)
        {
            var ancestor = FittedAncestor(view, 0)!;
            // The ancestor's values are copied even when they are null, so a projection never
            // keeps a scale of its own.
            return ReferenceEquals(ancestor, view) ? view : view with { Scale = ancestor.Scale, ScaleToSheet = ancestor.ScaleToSheet };
        }

        return specs.Select(Respace).ToList();
    }

    /// <summary>
    /// The drawing's view set, read off the model: the planner's measurement stated as roles.
    /// <c>null</c> when the geometry proposes nothing, leaving the existing fallbacks untouched.
    /// </summary>
    internal static List<ViewRoleRule>? MeasuredViewRoles(ModelGeometryIndex? geometry)
    {
        var proposed = ViewSetSolver.Solve(geometry);
        if (proposed.Count == 0)
        {
            return null;
        }

        return proposed.Select(view => new ViewRoleRule { Role = view.Kind, Required = view.Required }).ToList();
    }

    /// <summary>
    /// Adds what the planner's measurement calls for beyond the standard set: a detail view of
    /// the feature too small to read at the sheet scale, and an auxiliary view folded out of the
    /// anchor view. An existing view of either kind is updated in place; <paramref name="addMissing"/>
    /// <c>false</c> adds no new ones.
    /// </summary>
    internal static List<DrawingViewSpec> ApplyDerivedViews(
        List<DrawingViewSpec> specs,
        ModelGeometryIndex? geometry,
        double sheetScale,
        string projection,
        // The same values the solver measured the parent at.
        IReadOnlyList<double> scaleLadder,
        bool addMissing = true,
        string? parentId = null)
    {
        var envelope = geometry?.Envelope;
        if (envelope is null)
        {
            return specs;
        }

        var explicitParent = specs.FirstOrDefault(spec =>
            parentId is not null && string.Equals(spec.Id, parentId, StringComparison.OrdinalIgnoreCase));
        // An explicit parent id that matches no spec falls through to the front view and then to
        // any orthographic view.
        var anchor = explicitParent
            ?? specs.FirstOrDefault(spec => DrawingViewKinds.Is(spec.Kind, FrontKind))
            ?? specs.FirstOrDefault(spec => DrawingViewKinds.IsOrthographic(spec.Kind));
        if (anchor?.Id is null)
        {
            return specs;
        }

        var firstAngle = DrawingProjections.IsFirstAngle(projection);
        // The detail parent is the view that sees the most small holes end-on. An explicit parent
        // overrides that choice, and the anchor is used when no view sees any.
        var detailParent = explicitParent ?? ViewSeeingMostHolesEndOn(specs, geometry!, sheetScale, firstAngle) ?? anchor;

        if (detailParent.Id is { } detailParentId
            && PlannedViewFrames.Of(detailParent, specs, firstAngle) is { } parentFrame
            && DerivedViewSolver.SolveDetail(geometry, sheetScale, parentFrame, scaleLadder) is { } detail
            && DerivedViewPlacer.PlaceDetail(detail.CenterMm, detail.RadiusMm, envelope, parentFrame) is { } circle)
        {
            UpsertDerivedView(
                specs, projection, "detail", "detail_from_parent", detailParentId, detail.Reason, addMissing,
                measure: spec => CloneWithDetail(spec, circle, detail.Scale));
        }

        var auxiliary = DerivedViewSolver.SolveAuxiliary(geometry);
        if (auxiliary is not null)
        {
            // The anchor always has an id at this point. The result of PlannedViewFrames.Of is
            // taken as non-null here without a check.
            var foldAngle = DerivedViewPlacer.FoldAngleDegrees(auxiliary, PlannedViewFrames.Of(anchor, specs, firstAngle)!);
            if (foldAngle is { } measuredFoldAngle)
            {
                UpsertDerivedView(
                    specs, projection, "auxiliary", "auxiliary_from_parent", anchor.Id, auxiliary.Reason,
                    // No auxiliary is added where a view already carries an arrowed cut.
                    addMissing: addMissing && !CarriesAnArrowedCut(specs),
                    measure: spec => CloneWithAuxiliary(spec, measuredFoldAngle));
            }
        }

        return specs;
    }

    /// <summary>
    /// The orthographic view that sees the most small holes end-on, preferring the front view on
    /// a tie; <c>null</c> when none sees any.
    /// </summary>
    private static DrawingViewSpec? ViewSeeingMostHolesEndOn(
        IReadOnlyList<DrawingViewSpec> specs, ModelGeometryIndex geometry, double sheetScale, bool firstAngle)
        => specs
            .Where(spec => spec.Id is not null && DrawingViewKinds.IsOrthographic(spec.Kind))
            .Select(spec => (Spec: spec, EndOn: PlannedViewFrames.Of(spec, specs, firstAngle) is { } frame
                ? geometry.Holes.Count(hole => hole.DiameterMm * sheetScale < 3.0
                    && DerivedViewSolver.SeenEndOn(hole, frame))
                : 0))
            .Where(candidate => candidate.EndOn > 0)
            .OrderByDescending(candidate => candidate.EndOn)
            .ThenByDescending(candidate => DrawingViewKinds.Is(candidate.Spec.Kind, FrontKind))
            .Select(candidate => candidate.Spec)
            .FirstOrDefault();

    private static bool CarriesAnArrowedCut(IEnumerable<DrawingViewSpec> specs)
        => specs.Any(Execution.ViewExecutionPlanner.IsArrowedCutFromParent);

    private static void UpsertDerivedView(
        List<DrawingViewSpec> specs, string projection,
        string kind, string intent, string parentId, string reason, bool addMissing,
        Func<DrawingViewSpec, DrawingViewSpec> measure)
    {
        // Only the first view of that kind is updated. Any later views of the same kind are left
        // as they are.
        var index = specs.FindIndex(s => DrawingViewKinds.Is(s.Kind, kind));
        if (index >= 0)
        {
            // An existing parent is kept. The given parent is filled in only when the view has
            // none.
            specs[index] = WithParent(measure(specs[index]), parentId);
            return;
        }

        if (!addMissing)
        {
            return;
        }

        var usedIds = new HashSet<string>(specs.Where(s => s.Id is not null).Select(s => s.Id!), StringComparer.OrdinalIgnoreCase);
        // A new derived view always uses the part grid, even on an assembly sheet.
        FallbackGridFor(projection).TryGetValue(kind, out var center);
        specs.Add(measure(new DrawingViewSpec
        {
            Id = MakeViewId(kind, usedIds),
            Kind = kind,
            CreationIntent = intent,
            ParentViewId = parentId,
            NormalizedCenter = center,
            CenterSource = "fallback_grid",
            Required = false,
            Reason = reason,
        }));
    }

    // Records the detail circle and the measured magnification, unless the view already has a scale.
    private static DrawingViewSpec CloneWithDetail(DrawingViewSpec s, DetailCirclePlacement circle, double detailScale) => s with
    {
        CreationIntent = s.CreationIntent ?? "detail_from_parent",
        Scale = s.Scale ?? detailScale,
        DetailCenterOffset = circle.CenterOffsetModelMetres,
        DetailRadius = circle.RadiusModelMetres,
    };

    /// <summary>An auxiliary folds out of the measured parent at the measured fold angle.</summary>
    private static DrawingViewSpec CloneWithAuxiliary(DrawingViewSpec s, double foldAngleDegrees) => s with
    {
        CreationIntent = s.CreationIntent ?? "auxiliary_from_parent",
        AuxiliaryFoldAngleDegrees = foldAngleDegrees,
    };

    /// <summary>
    /// Gives every section its cut, placed against its parent's frame, or against another
    /// orthographic view that can take it. When no view can, the section keeps its place and
    /// its reason says so.
    /// </summary>
    internal static List<DrawingViewSpec> ApplySectionCut(
        List<DrawingViewSpec> specs, SectionPlaneRecommendation? sectionPlane, ExtentsMm? envelope,
        // The projection method the view frames are built for.
        string projection)
    {
        // Without both a recommended plane and an envelope, sections keep whatever cut they had.
        if (sectionPlane is null || envelope is null)
        {
            return specs;
        }

        var firstAngle = DrawingProjections.IsFirstAngle(projection);
        for (var i = 0; i < specs.Count; i++)
        {
            var section = specs[i];
            if (!DrawingViewKinds.IsSection(section.Kind))
            {
                continue;
            }
            // The cut is placed against the parent view's own frame.
            var parent = PlannedViewFrames.ParentOf(section, specs);
            // A section with no resolvable parent skips straight to looking for another view.
            var placement = parent is not null
                ? SectionCutPlacer.Place(sectionPlane, envelope, PlannedViewFrames.Of(parent, specs, firstAngle)!, parent.Kind)
                : null;
            if (placement is not null)
            {
                specs[i] = CloneWithSectionCut(section, placement);
                continue;
            }

            // The parent cannot take the cut; another view with its own frame may.
            if (ReparentOntoAViewThatShowsThePlane(specs, section, sectionPlane, envelope, projection) is { } viaAnotherView)
            {
                specs[i] = viaAnotherView;
                continue;
            }

            // The section keeps its parent and centre, and only its reason records that no view
            // could take the plane.
            specs[i] = section with
            {
                Reason = sectionPlane.Reason + " — no view on this sheet looks along that plane, so the cut was taken through the profile centre instead",
            };
        }

        return specs;
    }

    /// <summary>
    /// Re-parents a section whose parent cannot take its cut onto the first orthographic view
    /// that can, trying views whose projection side is not toward the title block first.
    /// </summary>
    private static DrawingViewSpec? ReparentOntoAViewThatShowsThePlane(
        IReadOnlyList<DrawingViewSpec> specs,
        DrawingViewSpec section,
        SectionPlaneRecommendation sectionPlane,
        ExtentsMm envelope,
        string projection)
    {
        var firstAngle = DrawingProjections.IsFirstAngle(projection);
        // OrderBy is stable and false sorts before true. So views that do not run toward the title
        // block are tried first, in their list order.
        foreach (var candidate in specs.OrderBy(spec => SeatRunsTowardTheTitleBlock(spec.Kind, projection)))
        {
            if (candidate.Id is null || !DrawingViewKinds.IsOrthographic(candidate.Kind))
            {
                continue;
            }
            var placement = SectionCutPlacer.Place(sectionPlane, envelope, PlannedViewFrames.Of(candidate, specs, firstAngle)!, candidate.Kind);
            if (placement is not null)
            {
                return CloneWithSectionCut(section, placement) with
                {
                    ParentViewId = candidate.Id,
                    Reason = sectionPlane.Reason + " — cut on '" + candidate.Kind + "', the view that looks along that plane",
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a view of this kind projects to the right of or below its parent, toward the
    /// title block.
    /// </summary>
    private static bool SeatRunsTowardTheTitleBlock(string kind, string? projection)
        => Execution.DrawingPlacementStage.SideOf(kind, null, DrawingProjections.IsFirstAngle(projection)) is
            Execution.DrawingPlacementStage.ProjectionSide.Right or Execution.DrawingPlacementStage.ProjectionSide.Below;

    private static DrawingViewSpec CloneWithSectionCut(DrawingViewSpec s, SectionCutPlacement placement) => s with
    {
        SectionOffset = placement.OffsetModelMetres,
        SectionVertical = placement.Vertical,
    };

    /// <summary>
    /// Gives a view the parent when it has none and a parent id is known.
    /// </summary>
    private static DrawingViewSpec WithParent(DrawingViewSpec spec, string? parentId)
        => string.IsNullOrEmpty(spec.ParentViewId) && parentId is not null
            ? spec with { ParentViewId = parentId }
            : spec;

    /// <summary>Every parent-derived view without a parent takes the sheet's base view as its parent.</summary>
    internal static List<DrawingViewSpec> EnsureDerivedParents(List<DrawingViewSpec> specs)
    {
        var baseId = BaseViewId(specs);
        if (baseId is null)
        {
            return specs;
        }

        for (var i = 0; i < specs.Count; i++)
        {
            if (ViewCreationIntents.IsParentDerived(specs[i].CreationIntent))
            {
                specs[i] = WithParent(specs[i], baseId);
            }
        }

        return specs;
    }

    /// <summary>
    /// Every projected or section view names the view it projects from: the parent its learned
    /// hint names when that resolves, otherwise the sheet's base view.
    /// </summary>
    internal static List<DrawingViewSpec> ResolveParents(List<DrawingViewSpec> specs, GenerationHints? hints)
    {
        // This is computed once from the incoming specs, so it reflects intents before any parent
        // is changed.
        var baseId = BaseViewId(specs);

        string? IdOfKind(string kind)
            => specs.FirstOrDefault(s => string.Equals(s.Kind, kind, StringComparison.OrdinalIgnoreCase))?.Id;

        var resolved = new List<DrawingViewSpec>(specs.Count);
        foreach (var spec in specs)
        {
            if (spec.CreationIntent != "projected_from_parent"
                && spec.CreationIntent != "section_from_parent")
            {
                resolved.Add(spec);
                continue;
            }

            // Only the first hint whose role maps to this spec's kind is used. Two views of the
            // same kind therefore share one learned parent.
            var hint = hints?.Views.FirstOrDefault(v =>
                MapRole((v.Role ?? "").Trim().ToLowerInvariant()).Item1.Equals(spec.Kind, StringComparison.OrdinalIgnoreCase));
            var parentId = ResolveParentId(spec, hint, specs, IdOfKind);
            var reason = spec.Reason;
            if (parentId is null)
            {
                var relationship = Supplied.Text(hint?.ParentRole);
                if (relationship is not null)
                {
                    reason = spec.Reason + " — learned parent '" + relationship + "' did not resolve; using the primary view";
                }
            }
            // When no parent resolves, the base view is used. The base can be null when there is
            // no orthographic view at all.
            resolved.Add(CloneWithParent(spec, parentId ?? baseId, reason));
        }

        return resolved;
    }

    /// <summary>
    /// The parent the hint names, resolved by view kind; a generic projected parent is found by
    /// the projection direction instead.
    /// </summary>
    private static string? ResolveParentId(
        DrawingViewSpec spec, ViewGenerationHint? hint, List<DrawingViewSpec> specs, Func<string, string?> idOfKind)
    {
        if (Supplied.Text(hint?.ParentRole) is { } role)
        {
            var canonical = MapRole(role.Trim().ToLowerInvariant()).Item1;
            // A hint parent named only as a generic projected view can't be found by kind. It is
            // matched by position along the direction's preserved axis instead.
            return string.Equals(canonical, ProjectedKind, StringComparison.OrdinalIgnoreCase)
                ? ResolveGenericProjectedParentId(spec, hint?.Direction, specs)
                : idOfKind(canonical);
        }

        return null;
    }

    internal static string? ResolveGenericProjectedParentId(
        DrawingViewSpec spec, string? direction, List<DrawingViewSpec> specs)
    {
        if (spec.NormalizedCenter is not { Length: >= 2 } centre)
        {
            return null;
        }

        int axis;
        if (ViewProjectionDirections.PreservedAxis(direction) is { } directionAxis)
        {
            axis = directionAxis;
        }
        else
        {
            return null;
        }

        // The candidate must be another projected view whose centre lies within 0.02 of the sheet
        // along that axis. The nearest one wins. For example, 0.40 against 0.41 matches, and 0.40
        // against 0.43 does not.
        return specs
            .Where(candidate => candidate.Id != spec.Id
                && string.Equals(candidate.CreationIntent, "projected_from_parent", StringComparison.OrdinalIgnoreCase)
                && candidate.NormalizedCenter is { Length: >= 2 })
            .Select(candidate => (Id: candidate.Id!, Distance: Math.Abs(candidate.NormalizedCenter![axis] - centre[axis])))
            .Where(match => match.Distance <= 0.02)
            .OrderBy(match => match.Distance)
            .Select(match => match.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// The sheet's base view: the first orthographic view built as a named model view, else the
    /// first orthographic view.
    /// </summary>
    internal static string? BaseViewId(IReadOnlyList<DrawingViewSpec> specs)
        => specs.FirstOrDefault(s => DrawingViewKinds.IsOrthographic(s.Kind) && ViewCreationIntents.IsNamedModelView(s.CreationIntent))?.Id
            ?? specs.FirstOrDefault(s => DrawingViewKinds.IsOrthographic(s.Kind))?.Id;

    private static DrawingViewSpec CloneWithParent(DrawingViewSpec s, string? parentId, string? reason = null) => s with
    {
        ParentViewId = parentId,
        Reason = reason ?? s.Reason,
    };

    /// <summary>
    /// Role -> API mapping. Data-driven in the sense that tests (and any future catalog audit)
    /// can enumerate it; cataloged rules never need to spell out the API kind themselves.
    /// </summary>
    private static (string Kind, string? Intent) MapRole(string roleToken)
    {
        switch (roleToken)
        {
            case FrontKind:
            case "primary_view":
            case "primary":
                return (FrontKind, "named_model_view");
            case IsometricKind:
            case "iso":
                return (IsometricKind, "named_model_view");
            case "top":
                return ("top", "projected_from_parent");
            case "right":
                return ("right", "projected_from_parent");
            case "left":
                return ("left", "projected_from_parent");
            case "bottom":
                return ("bottom", "projected_from_parent");
            case "back":
            case "rear":
                return ("back", "named_model_view");
            case ProjectedKind:
            case "projected_view":
                // No fixed orientation; it is resolved during placement — Left for first angle,
                // Right for third, or the next unused direction.
                return (ProjectedKind, "projected_from_parent");
            case "section":
                return ("section", "section_from_parent");
            case "detail":
                return ("detail", "detail_from_parent");
            case "auxiliary":
                return ("auxiliary", "auxiliary_from_parent");
            case "flat_pattern":
                return ("flat_pattern", "flat_pattern_from_configuration");
            case "named":
                // Non-standard named view.
                return ("custom", "named_model_view");
            default:
                // An unknown token passes through as its own kind with a null intent.
                // UnbuildableRoleReason then reports it, and it is never required.
                return (roleToken, null);
        }
    }

    /// <summary>First projected direction not already used by another view.</summary>
    internal static string ResolveProjectedOrientation(string? projection, ICollection<string> usedKinds)
        => (string.Equals(projection, "first_angle", StringComparison.OrdinalIgnoreCase)
            ? new[] { "left", "top", "right", "bottom" }
            : new[] { "right", "top", "left", "bottom" })
            .FirstOrDefault(kind => !usedKinds.Contains(kind)) ?? ProjectedKind;

    /// <summary>Learned hints use explicit orientation tokens like Top/Right/Back.</summary>
    private static bool IsProjectedOrientationRole(string? role)
        => role is not null && role.Trim().ToLowerInvariant() is "top" or "right" or "left" or "bottom" or "back";

    /// <summary>
    /// A role that maps to no creation intent cannot be built; the reason says why.
    /// </summary>
    private static string? UnbuildableRoleReason(string kind, string? intent)
        => intent is null ? DrawingViewKinds.NotBuildableReason(kind) : null;

    /// <summary>
    /// The view's display mode: the hint's own token (shaded upgraded to shaded with edges when
    /// the hint asks for edges), otherwise hidden lines removed for assembly views and flat
    /// patterns, and the default for everything else.
    /// </summary>
    private static string? ResolveDisplayMode(ViewGenerationHint? hint, bool isAssembly, bool referenceOnly, string roleToken)
    {
        if (Supplied.Text(hint?.DisplayMode) is not { } token)
        {
            // With no display-mode hint, parts get no mode except flat patterns, which get "hlv".
            // Assembly views get "hlv", except reference-only isometrics.
            return !isAssembly || referenceOnly
                ? roleToken == "flat_pattern" ? "hlv" : null
                : "hlv";
        }

        // Plain shaded becomes shaded with edges only when the hint asks for edges. Any other
        // token passes through unchanged, even one that can't be resolved.
        return Execution.ViewDisplayModes.TryResolve(token, out var resolvedMode, out var shadedWithEdges)
            && resolvedMode == (int)swDisplayMode_e.swSHADED && !shadedWithEdges
            && hint!.EdgesInShadedMode == true
            ? Execution.ViewDisplayModes.Token((int)swDisplayMode_e.swSHADED_EDGES)
            : token;
    }

    /// <summary>
    /// Renders the measured sheet scale into the specs that carry only a ratio to it, so what is
    /// recorded and what plan-free execution replays are the drawing that was placed. An explicit
    /// scale is never touched.
    /// </summary>
    public static List<DrawingViewSpec> AtSheetScale(IEnumerable<DrawingViewSpec> views, double sheetScale)
        => views.Select(view =>
        {
            // The ratio replaces the sheet scale: ratio times sheet scale is the view's scale.
            return view.Scale is null && view.ScaleToSheet is { } relative and > 0
                ? view with { Scale = relative * sheetScale, ScaleToSheet = null }
                : view;
        }).ToList();

    // Only a custom scale mode carries a literal ratio; every other mode stays unmodelled.
    private static double? CustomScale(ViewGenerationHint? hint)
        => string.Equals(hint?.ScaleMode, "custom", StringComparison.OrdinalIgnoreCase)
            ? Supplied.Magnitude(hint?.ScaleDecimal)
            : null;

    private static ViewGenerationHint? FindHintForRole(GenerationHints? hints, string policyRole)
    {
        if (hints?.Views is not { Count: > 0 })
        {
            return null;
        }

        var byPolicyRole = hints.Views.FirstOrDefault(v => string.Equals(v.Role, policyRole, StringComparison.OrdinalIgnoreCase));
        if (byPolicyRole is not null)
        {
            return byPolicyRole;
        }

        var kind = MapRole(policyRole.Trim().ToLowerInvariant()).Item1;
        return hints.Views.FirstOrDefault(v => string.Equals(MapRole((v.Role ?? "").Trim().ToLowerInvariant()).Item1, kind, StringComparison.OrdinalIgnoreCase));
    }

    private static string? ResolveModelViewName(string kind, string? preferredBaseView, ViewGenerationHint? hint, bool isAssembly, ModelContextSummary model)
    {
        // A preferred orthographic base orientation wins for the base slot.
        if (IsBaseSlot(kind))
        {
            // A pictorial preference is not adopted here. BaseViewRefusal records it instead.
            if (OrthographicBaseView(preferredBaseView) is { } customBase)
            {
                return customBase;
            }
        }

        var explicitName = StandardViewNames.InEnglish(hint?.ModelViewName);
        if (explicitName is null)
        {
            explicitName = Supplied.Text(hint?.ModelViewName);
            if (explicitName is null)
            {
                // The bounding box picks only the assembly's front slot. Every other view without
                // a name takes its kind's standard orientation.
                if (!isAssembly || !IsBaseSlot(kind))
                {
                    return DrawingAddViewKinds.NamedOrientation(kind);
                }

                explicitName = AssemblyMainViewName(model);
            }
        }

        return explicitName;
    }

    /// <summary>True for the base view slot, the front view.</summary>
    private static bool IsBaseSlot(string kind)
        => string.Equals(kind, FrontKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The sheet's chosen base orientation — when it names an orthographic one. A pictorial name
    /// cannot carry orthographic children, so it is not adopted here (see
    /// <see cref="BaseViewRefusal"/>).
    /// </summary>
    private static string? OrthographicBaseView(string? preferredBaseView)
    {
        var name = DrawingAddViewKinds.NamedOrientation(preferredBaseView);
        return name is not null && !DrawingAddViewKinds.IsPictorial(name) ? name : null;
    }

    /// <summary>
    /// States why the default base was kept, when a pictorial preference was refused. Only the
    /// base slot carries a reason.
    /// </summary>
    private static string? BaseViewRefusal(string kind, string? preferredBaseView)
    {
        if (!IsBaseSlot(kind))
        {
            return null;
        }

        var name = DrawingAddViewKinds.NamedOrientation(preferredBaseView);
        if (name is null || !DrawingAddViewKinds.IsPictorial(name))
        {
            return null;
        }

        return $"Primary manufacturing view — requested base view '{preferredBaseView}' is pictorial and cannot carry orthographic children, so the default primary is kept";
    }

    /// <summary>
    /// SolidWorks' view-orientation token for an assembly's main view, taken from the model's
    /// bounding box. Falls back to Front when the box is unreadable.
    /// </summary>
    public static string AssemblyMainViewName(ModelContextSummary model)
    {
        var box = model.BoundingBoxMm;
        // A box with fewer than three values, or any size that is zero or negative, falls back to
        // Front.
        if (box is not { Length: >= 3 } || box[0] <= 0 || box[1] <= 0 || box[2] <= 0)
        {
            return "*Front";
        }

        double x = box[0], y = box[1], z = box[2];
        // The longest extent lies across the sheet. For example, a box of 300 × 50 × 120 has x
        // longest and z over y, so it gives "*Top".
        if (x >= y && x >= z)
        {
            return y >= z ? "*Front" : "*Top";
        }

        if (z >= x && z >= y)
        {
            return "*Right";
        }

        return x >= z ? "*Front" : "*Right";
    }

    internal static string MakeViewId(string kind, HashSet<string> used)
    {
        var baseId = "view-" + kind.Replace('_', '-');
        var candidate = baseId;
        var suffix = 1;
        // HashSet.Add returns false on a clash, so suffixes start at 2. For example: "view-top",
        // "view-top-2", "view-top-3".
        while (!used.Add(candidate))
        {
            candidate = $"{baseId}-{++suffix}";
        }

        return candidate;
    }

    private static string RoleReason(string roleToken, ViewRoleRule role, ModelContextSummary model)
    {
        return roleToken switch
        {
            FrontKind or "primary_view" => "Primary manufacturing view (learned standard)",
            IsometricKind => "Isometric overview (learned standard)",
            "section" when model.HasInternalFeatures => "Internal features need clarification",
            "section" => "Section per learned standard",
            "flat_pattern" => "Sheet-metal flat pattern (required by standard)",
            _ => Supplied.Text(role.OptionalWhen) ?? "Per learned standard",
        };
    }

    /// <summary>
    /// A section is allowed when the policy asks for one, refused when a confident, well-sourced
    /// rule lists views without one, and otherwise allowed only for models with internal features.
    /// </summary>
    public static bool SectionPolicyAllows(PartTypeRule? partRule, bool modelHasInternalFeatures = false)
    {
        // With no rule at all, a section is never refused.
        if (partRule is null)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(partRule.SectionWhen)
            || partRule.ViewPolicy.Any(v => string.Equals(v.Role, "section", StringComparison.OrdinalIgnoreCase))
            || partRule.RequiredViews.Any(v => v.Contains("section", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Silence about sections counts as a refusal only when the rule lists views, has
        // confidence at least 0.50, and its layout cites at least three sheets.
        if ((partRule.ViewPolicy.Count > 0 || partRule.RequiredViews.Count > 0)
            && partRule.Confidence >= ConfidentLearnedRule
            && SilenceIsEvidenced(partRule))
        {
            return false;
        }

        return modelHasInternalFeatures;
    }

    /// <summary>
    /// Whether the rule's silence about sections is evidence: its layout cites at least three sheets.
    /// </summary>
    private static bool SilenceIsEvidenced(PartTypeRule partRule)
        => (partRule.Layout?.SourceCount ?? 0) >= 3;

    /// <summary>
    /// Carries a cataloged part rule's required bend notes onto the flat-pattern views, but only
    /// when the rule comes from a single reference.
    /// </summary>
    public static void ShowTheBendNotesItsReferenceShows(List<DrawingViewSpec> views, PartTypeRule? partRule, bool fromOneReference)
    {
        // Bend notes come only from a single reference whose rule marks them required. Other views
        // are left untouched.
        if (!fromOneReference || partRule?.BendNotes is not { Required: true })
        {
            return;
        }

        for (var i = 0; i < views.Count; i++)
        {
            views[i] = DrawingViewKinds.Is(views[i].Kind, "flat_pattern")
                ? views[i] with { ShowBendNotes = true }
                : views[i];
        }
    }

    /// <summary>
    /// Carries a reference's stated flat size onto its flat-pattern views, as a statement the
    /// drawing shows.
    /// </summary>
    public static void StateTheFlatSizeItsReferenceStates(List<DrawingViewSpec> views, ReferenceLayout? reference)
    {
        var size = reference?.FlatOverallSize;
        if (size is null)
        {
            return;
        }

        for (var i = 0; i < views.Count; i++)
        {
            views[i] = DrawingViewKinds.Is(views[i].Kind, "flat_pattern")
                ? views[i] with { StatesOverallSize = size }
                : views[i];
        }
    }
}
