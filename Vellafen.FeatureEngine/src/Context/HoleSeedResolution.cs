/*
 * Works out which feature a hole edit should target when the selected face belongs to a mirror,
 * pattern or geometry modifier rather than to the cut or sketch that defines the bore.
 * HoleSeedKinds sorts feature type names case-insensitively into propagators, modifiers and
 * editable seeds. HoleSeedResolver uses those tests to take the owner as it is, read the seeds
 * listed in its pattern definition, or else scan the whole feature tree for seeds of matching
 * radius. Radii come from the selected face, from FeatureBoreRadii, or from full circles in
 * profile sketches, and are compared with a mixed absolute and relative tolerance. The result
 * record keeps the chosen name, the observed owner, the strategy and every surviving candidate,
 * which DescribeFailure turns into user-facing text.
 */
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// #XLII-CMD — pure name/type classification for hole-seed resolution. The predicates carry no
/// SolidWorks dependency so the test runner suite can pin them directly.
/// </summary>
public static class HoleSeedKinds
{
    /// <summary>Pattern / Mirror — declared in Definition.PatternFeatureArray, not hanging below the seed.</summary>
    public static bool IsPropagator(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName)) return false;
        // Any name containing Mirror or Pattern matches whatever the exact list says, so for
        // example a LocalSketchPattern type counts as a propagator.
        return Equals(typeName, "MirrorPattern") || Equals(typeName, "MirrorSolid") || Equals(typeName, "Mirror") || Contains(typeName, "Mirror")
            || Equals(typeName, "LPattern")      || Equals(typeName, "CirPattern") || Equals(typeName, "CircPattern")
            || Equals(typeName, "LocalLPattern") || Equals(typeName, "LocalCirPattern")
            || Contains(typeName, "Pattern");
    }

    /// <summary>Geometry modifier between the seed and the editor (SurfaceCut / MoveFace / Draft / VarFillet …).</summary>
    public static bool IsModifier(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName)) return false;
        // Unlike the propagator test, only SurfaceCut also matches as a substring; every other
        // modifier name must match exactly, ignoring case.
        return Equals(typeName, "SurfaceCut") || Equals(typeName, "SurfCut") || Contains(typeName, "SurfaceCut")
            || Equals(typeName, "MoveFace")   || Equals(typeName, "ReplaceFace") || Equals(typeName, "Draft") || Equals(typeName, "OneDirDraft")
            || Equals(typeName, "VarFillet")  || Equals(typeName, "Fillet")   || Equals(typeName, "Chamfer")
            || Equals(typeName, "DeleteFace") || Equals(typeName, "DeleteBody");
    }

    /// <summary>
    /// Owners matching either list cannot be edited as they are and must be traced back to an
    /// upstream seed.
    /// </summary>
    public static bool NeedsSeedWalk(string typeName) => IsPropagator(typeName) || IsModifier(typeName);

    public static bool IsHoleEditSeed(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName)) return false;
        // Checked first so the substring rules below cannot admit a modifier or pattern:
        // SurfaceCut contains Cut and a CutPattern name contains Pattern, yet both return false
        // here.
        if (NeedsSeedWalk(typeName)) return false;
        // The exact list includes the sketch types, so a bare sketch can be an editable seed;
        // beyond it, any type containing Hole, Cut or Revolve is accepted.
        return Equals(typeName, "HoleWzd") || Equals(typeName, "WizardHole") || Equals(typeName, "SketchHole") || Equals(typeName, "SimpleHole")
            || Equals(typeName, "ICE")     || Equals(typeName, "Cut") || Equals(typeName, "CutExtrude") || Equals(typeName, "Extrusion") || Equals(typeName, "Boss") || Equals(typeName, "BossExtrude")
            || Equals(typeName, "CutRevolve") || Equals(typeName, "RevCut") || Equals(typeName, "Revolution")
            || Equals(typeName, "ProfileFeature") || Equals(typeName, "Sketch")
            || Contains(typeName, "Hole") || Contains(typeName, "Cut") || Contains(typeName, "Revolve");
    }

    private static bool Equals(string typeName, string expected) =>
        string.Equals(typeName, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive substring test; typeName must be non-null, which the public predicates
    /// ensure by returning early on blank input.
    /// </summary>
    private static bool Contains(string typeName, string token) =>
        typeName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// #XLII-CMD — the resolved seed for a hole edit plus the strategy that produced it.
/// </summary>
/// <param name="SeedFeatureName">Upstream editable feature to pass as CapiHoleEdit.featureName.</param>
/// <param name="ObservedOwnerName">Leaf off the face — often a Mirror/Pattern that hangs no sketch.</param>
/// <param name="ObservedOwnerType">GetTypeName2() of that leaf, for projection / diagnostics.</param>
/// <param name="Strategy">How the seed was chosen — stamped on vellafen:featureEdit:v1 markers.</param>
/// <param name="Candidates">Every seed that survived the radius heuristics; >1 means ambiguous.</param>
public sealed record HoleSeedResolution(
    string SeedFeatureName,
    string ObservedOwnerName,
    string ObservedOwnerType,
    HoleSeedStrategy Strategy,
    IReadOnlyList<string> Candidates)
{
    /// <summary>
    /// True whenever the candidates were not narrowed to one, including the cases where the
    /// resolver still picked the first or last candidate as SeedFeatureName.
    /// </summary>
    public bool IsAmbiguous => Candidates.Count > 1;
}

/// <summary>
/// #XLII-CMD — resolve the actual editable hole-wizard / sketch feature for a face selection.
/// A selected face can belong to a Mirror/Pattern node whose Definition carries no upstream
/// sketch or diameter, so HoleEditCore must not trust leaf membership alone.
/// </summary>
public static class HoleSeedResolver
{
    /// <summary>
    /// Upper bound on features visited per tree walk, so a walk stops after this many features even
    /// if the GetNextFeature chain does not end.
    /// </summary>
    private const int MaxFeatureWalk = 5000;

    /// <summary>
    /// Used only by RadiiClose, where the largest of the fixed floors and 5% of the larger radius
    /// sets the allowed difference.
    /// </summary>
    private const double RadiusToleranceMeters = 5e-05;
    private const double ConeRadiusToleranceMeters = 0.00025;
    private const double RelativeRadiusTolerance = 0.05;

    public static HoleSeedResolution ResolveFromFace(IModelDoc2? doc, IFace2? face)
    {
        // When the owner can be read, the face's own radius, if it is a cylinder or cone, becomes
        // the target for narrowing candidates.
        if (doc is null || face is null) return null;
        IFeature? owner;
        try { owner = face.GetFeature() as IFeature; }
        catch { return null; }
        if (owner is null) return null;
        double? radius = ReadFaceRadiusMeters(face);
        return Resolve(doc, owner, radius);
    }

    public static HoleSeedResolution Resolve(
        IModelDoc2? doc,
        IFeature? owner,
        double? targetRadiusMeters = null)
    {
        if (doc is null || owner is null) return null;
        string ownerName;
        string ownerType;
        try { ownerName = owner.Name ?? ""; ownerType = owner.GetTypeName2() ?? ""; }
        catch { return null; }
        // Every result carries a feature name, so a nameless or unreadable owner ends resolution.
        if (ownerName.Length == 0) return null;

        // An owner that is neither a propagator nor a modifier is taken as its own seed, with no
        // radius check.
        if (!HoleSeedKinds.NeedsSeedWalk(ownerType))
        {
            return new HoleSeedResolution(
                ownerName, ownerName, ownerType, HoleSeedStrategy.Direct, new[] { ownerName });
        }

        // Only pattern and mirror definitions expose PatternFeatureArray; for a modifier the list
        // is empty and resolution drops to the diameter scan below.
        var seeds = ReadPatternSeedFeatures(owner);
        var unique = seeds
            .Where(f => HoleSeedKinds.IsHoleEditSeed(SafeType(f)))
            .Select(f => SafeName(f))
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Runs only when seeds exist but none is an editable type. Nested patterns and modifiers
        // are resolved recursively with the same target radius and contribute their candidate
        // lists, while any other seed is kept by name although its type was not accepted as a
        // seed.
        if (unique.Count == 0 && seeds.Count > 0)
        {
            // Seeds that are themselves patterns or modifiers are walked to their own seeds.
            unique = seeds
                .SelectMany(f => HoleSeedKinds.NeedsSeedWalk(SafeType(f))
                    ? (IEnumerable<string>)(Resolve(doc, f, targetRadiusMeters)?.Candidates ?? Array.Empty<string>())
                    : new[] { SafeName(f) })
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        if (unique.Count == 1)
        {
            return new HoleSeedResolution(
                unique[0], ownerName, ownerType, HoleSeedStrategy.PatternSeed, unique);
        }
        if (unique.Count > 1)
        {
            // With no target radius every candidate passes, so several seeds stay ambiguous.
            var matched = MatchByRadius(doc, unique, targetRadiusMeters);
            if (matched.Count == 1)
            {
                return new HoleSeedResolution(
                    matched[0], ownerName, ownerType, HoleSeedStrategy.PatternSeed, matched);
            }
            // If no candidate matches the radius the full unique list is kept; either way the
            // first name in seed order becomes the seed and IsAmbiguous reports the tie.
            var pick = matched.Count > 1 ? matched : unique;
            return new HoleSeedResolution(
                pick[0], ownerName, ownerType, HoleSeedStrategy.PatternSeed, pick);
        }

        // Falls back to the owner's smallest bore radius, e.g. faces of radius 0.004 and 0.0025
        // give 0.0025; without a positive radius there is nothing to match and the result is null.
        var radius = targetRadiusMeters ?? ReadFeatureBoreRadiusMeters(owner);
        if (radius is not { } targetRadius || targetRadius <= 0) return null;

        // Scans the whole feature tree, skipping the owner itself, for editable seed types that
        // carry a matching radius.
        var diameterMatched = FindDiameterMatchedSeeds(doc, targetRadius, ownerName);
        if (diameterMatched.Count == 0) return null;
        if (diameterMatched.Count == 1)
        {
            return new HoleSeedResolution(
                diameterMatched[0], ownerName, ownerType, HoleSeedStrategy.DiameterMatch, diameterMatched);
        }

        // With several matches the last one in feature-tree order is chosen, and all of them stay
        // in Candidates.
        var fallback = diameterMatched[^1];
        return new HoleSeedResolution(
            fallback, ownerName, ownerType, HoleSeedStrategy.DiameterMatch, diameterMatched);
    }

    /// <summary>Back-compat shape for callers that only need the chosen seed name.</summary>
    public static string? PreferSeedName(
        IModelDoc2? doc,
        IFeature? owner,
        double? targetRadiusMeters)
    {
        if (owner is null) return null;
        var resolution = Resolve(doc, owner, targetRadiusMeters);
        // With no resolution the owner's own name is returned, so a non-null owner never yields
        // null here.
        if (resolution is null) return SafeName(owner);

        // For walked strategies an ambiguous result is filtered by radius again; if that leaves
        // zero or several names, the observed owner's name is returned instead of the resolver's
        // own pick.
        if (resolution is { Strategy: not HoleSeedStrategy.Direct })
        {
            if (resolution.Candidates.Count == 1) return resolution.SeedFeatureName;
            var matched = MatchByRadius(doc, resolution.Candidates, targetRadiusMeters);
            if (matched.Count == 1) return matched[0];
            return resolution.ObservedOwnerName;
        }
        return resolution.SeedFeatureName;
    }

    public static string DescribeFailure(HoleSeedResolution? resolution, string? observedName)
    {
        // observedName is used only in this first message; the other two outcomes are several
        // candidates or a success line naming the strategy.
        if (resolution is null)
        {
            return $"Could not resolve an editable hole seed from '{observedName ?? "the selected face"}'. " +
                   "The face is owned by a Mirror/Pattern/modifier with no discoverable upstream cut. " +
                   "Open the part, select the seed Cut-Extrude / sketch circle, and retry.";
        }

        if (resolution.Candidates.Count > 1)
        {
            return $"'{resolution.ObservedOwnerName}' ({resolution.ObservedOwnerType}) is not the diameter " +
                   "owner — the size lives on an upstream seed. Multiple candidates match: " +
                   string.Join(", ", resolution.Candidates) + ". " +
                   "Pass featureName for the seed cut/sketch, or select one bore face whose radius uniquely identifies it.";
        }

        return $"Resolved seed '{resolution.SeedFeatureName}' from owner " +
               $"'{resolution.ObservedOwnerName}' via {resolution.Strategy}.";
    }

    private static IReadOnlyList<IFeature> ReadPatternSeedFeatures(IFeature owner)
    {
        try
        {
            // Any exception while reading the definition yields an empty seed list, which Resolve
            // treats like a definition with no seeds.
            return ToFeatureList(PatternFeatureArrayOf(owner.GetDefinition()));
        }
        catch
        {
            return Array.Empty<IFeature>();
        }
    }

    /// <summary>
    /// Each supported pattern data interface is tried in turn; any other definition, including a
    /// modifier's, gives null.
    /// </summary>
    private static object? PatternFeatureArrayOf(object? definition) =>
        definition is IMirrorPatternFeatureData m ? m.PatternFeatureArray :
        definition is ICircularPatternFeatureData c ? c.PatternFeatureArray :
        definition is ILinearPatternFeatureData l ? l.PatternFeatureArray :
        definition is ITablePatternFeatureData t ? t.PatternFeatureArray :
        definition is ISketchPatternFeatureData s ? s.PatternFeatureArray :
        definition is ICurveDrivenPatternFeatureData d ? d.PatternFeatureArray :
        definition is IFillPatternFeatureData fill ? fill.PatternFeatureArray :
        null;

    private static List<IFeature> ToFeatureList(object? array)
    {
        var list = new List<IFeature>();
        // Non-array values and non-feature elements are dropped without notice, so the list can be
        // shorter than the API array.
        if (array is not object[] raw) return list;
        foreach (var item in raw)
        {
            if (item is IFeature feature) list.Add(feature);
        }
        return list;
    }

    private static List<string> FindDiameterMatchedSeeds(
        IModelDoc2 doc,
        double targetRadiusMeters,
        string excludeName)
    {
        var matched = new List<string>();
        IFeature? feature = null;
        try { feature = doc.FirstFeature() as IFeature; }
        catch { return matched; }

        var steps = 0;
        // At most MaxFeatureWalk features are visited; a failing GetNextFeature ends the walk and
        // keeps the matches found so far.
        while (feature is not null && steps++ < MaxFeatureWalk)
        {
            var name = SafeName(feature);
            var typeName = SafeType(feature);
            if (name.Length > 0
                && !string.Equals(name, excludeName, StringComparison.OrdinalIgnoreCase)
                && HoleSeedKinds.IsHoleEditSeed(typeName)
                && FeatureHasRadius(feature, targetRadiusMeters))
            {
                matched.Add(name);
            }

            try { feature = feature.GetNextFeature() as IFeature; }
            catch { break; }
        }
        return matched;
    }

    private static List<string> MatchByRadius(
        IModelDoc2? doc,
        IReadOnlyList<string> candidates,
        double? targetRadiusMeters)
    {
        // A missing, zero or negative target turns filtering off and returns a copy of all
        // candidates.
        if (targetRadiusMeters is not { } radius || radius <= 0)
        {
            return candidates.ToList();
        }

        var matched = new List<string>();
        foreach (var name in candidates)
        {
            // Each candidate starts its own walk from the first feature, so cost grows with
            // candidates times tree length; names not found are dropped.
            var feature = FindFeatureByName(doc, name);
            if (feature is not null && FeatureHasRadius(feature, radius))
            {
                matched.Add(name);
            }
        }
        return matched;
    }

    private static bool FeatureHasRadius(IFeature feature, double targetRadiusMeters)
    {
        // Face radii are checked before profile sketch circles, and the first close radius ends
        // the search.
        foreach (var radius in FeatureBoreRadii.Meters(feature))
        {
            if (RadiiClose(radius, targetRadiusMeters)) return true;
        }
        foreach (var radius in ProfileSketchRadiiMeters(feature))
        {
            if (RadiiClose(radius, targetRadiusMeters)) return true;
        }
        return false;
    }

    private static bool RadiiClose(double a, double b)
    {
        // Below a 5 mm radius the 0.25 mm floor decides: 0.001 against 0.0012 gives a relative
        // term of 0.00006, tolerance 0.00025 and difference 0.0002, a match. Above it the 5% term
        // wins: 0.005 against 0.0052 gives tolerance 0.00026 and also matches.
        var cylindricalTolerance = Math.Max(
            RadiusToleranceMeters,
            Math.Max(Math.Abs(a), Math.Abs(b)) * RelativeRadiusTolerance);
        var tolerance = Math.Max(ConeRadiusToleranceMeters, cylindricalTolerance);
        return Math.Abs(a - b) <= tolerance;
    }

    /// <summary>
    /// Gathers full-circle radii from sketch sub-features and, if the feature is itself a sketch,
    /// from its own segments; an exception partway keeps the radii gathered so far.
    /// </summary>
    private static IReadOnlyList<double> ProfileSketchRadiiMeters(IFeature feature)
    {
        var radii = new List<double>();
        try
        {
            for (var sub = feature.GetFirstSubFeature() as IFeature;
                 sub is not null;
                 sub = sub.GetNextSubFeature() as IFeature)
            {
                string kind;
                // An unreadable type becomes empty, which IsSketchType rejects, so that
                // sub-feature is skipped.
                try { kind = sub.GetTypeName2() ?? ""; } catch { kind = ""; }
                if (!IsSketchType(kind)) continue;
                if (sub.GetSpecificFeature2() is ISketch subSketch)
                {
                    CollectSketchCircleRadii(subSketch, radii);
                }
            }

            string ownKind;
            try { ownKind = feature.GetTypeName2() ?? ""; } catch { ownKind = ""; }
            if (IsSketchType(ownKind) && feature.GetSpecificFeature2() is ISketch ownSketch)
            {
                CollectSketchCircleRadii(ownSketch, radii);
            }
        }
        catch
        {
            // Reduced-read path; direct Surface::CylinderParams2 already covered the common case.
        }

        return radii;
    }

    private static bool IsSketchType(string typeName) =>
        string.Equals(typeName, "ProfileFeature", StringComparison.OrdinalIgnoreCase)
        || string.Equals(typeName, "Sketch", StringComparison.OrdinalIgnoreCase)
        || string.Equals(typeName, "3DProfileFeature", StringComparison.OrdinalIgnoreCase)
        || string.Equals(typeName, "3DSketch", StringComparison.OrdinalIgnoreCase);

    private static void CollectSketchCircleRadii(ISketch sketch, List<double> radii)
    {
        try
        {
            if (sketch.GetSketchSegments() is not object[] raw) return;
            foreach (var o in raw)
            {
                if (o is not ISketchArc arc) continue;
                try
                {
                    // Construction circles are excluded from matching; when the flag cannot be
                    // read the arc is kept.
                    if (o is ISketchSegment segment && segment.ConstructionGeometry) continue;
                }
                catch
                {
                    // Construction flag unreadable — treat the segment as regular geometry.
                }
                try
                {
                    // IsCircle returns 0 for a partial arc, which is skipped; only positive radii
                    // are kept.
                    if (arc.IsCircle() == 0) continue;
                    var radius = arc.GetRadius();
                    if (radius > 0) radii.Add(radius);
                }
                catch
                {
                    // Not a full circle or reduced API availability — skip this segment.
                }
            }
        }
        catch
        {
            // Reduced read; edges/faces path still covers common CutExtrudes.
        }
    }

    /// <summary>
    /// Returns the smallest bore radius of the feature, or null when it has none.
    /// </summary>
    private static double? ReadFeatureBoreRadiusMeters(IFeature feature)
    {
        double? first = null;
        foreach (var radius in FeatureBoreRadii.Meters(feature))
        {
            if (first is null || radius < first.Value)
            {
                first = radius;
            }
        }
        return first;
    }

    private static double? ReadFaceRadiusMeters(IFace2 face)
    {
        try
        {
            // The radius is returned as read, without the positive check FeatureBoreRadii applies;
            // a non-positive value counts as no target in MatchByRadius and is rejected by
            // Resolve's diameter scan.
            if (face.GetSurface() is not ISurface surface) return null;
            if (surface.IsCylinder() && CylinderGeometry.TryRead(surface, out _, out _, out var cylinderRadius))
            {
                return cylinderRadius;
            }
            if (surface.IsCone() && ConeGeometry.FromParams(surface.ConeParams2 as double[], out _, out _, out var coneRadius, out _))
            {
                return coneRadius;
            }
        }
        catch
        {
            // Reduced read path — caller can still resolve by feature metadata.
        }
        return null;
    }

    private static IFeature? FindFeatureByName(IModelDoc2? doc, string name)
    {
        IFeature? feature = null;
        try { feature = doc?.FirstFeature() as IFeature; }
        catch { return null; }

        var steps = 0;
        while (feature is not null && steps++ < MaxFeatureWalk)
        {
            // Names are compared case-insensitively, and the first feature with that name in tree
            // order wins.
            if (string.Equals(SafeName(feature), name, StringComparison.OrdinalIgnoreCase))
                return feature;
            try { feature = feature.GetNextFeature() as IFeature; }
            catch { break; }
        }
        return null;
    }

    private static string SafeName(IFeature feature)
    {
        // Read failures become empty strings, which callers treat as having no name and filter
        // out.
        try { return feature.Name ?? ""; }
        catch { return ""; }
    }

    private static string SafeType(IFeature feature)
    {
        try { return feature.GetTypeName2() ?? ""; }
        catch { return ""; }
    }
}
