using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Scans the committed part document for <see cref="HoleTarget"/>s:
/// deduplicated hole seeds with their current bore diameter.
/// </summary>
public static class HoleInventory
{
    private const int MaxFeatureWalk = 5000;
    // IDisplayDimension.Type2 values treated as radial / diameter size dims.
    private const int SwRadialDimension = 5;
    private const int SwDiameterDimension = 6;
    private const int SwRadialLinearDimension = 14;
    private const int SwDiametricLinearDimension = 15;

    /// <summary>
    /// All inventory targets on <paramref name="partDoc"/>, one per seed
    /// feature, ordered by seed name. An unreadable or empty body yields no
    /// targets; this method does not throw because the topology query failed.
    /// STA-only per SolidWorks API rules.
    /// </summary>
    public static IReadOnlyList<HoleTarget> ForPart(
        IModelDoc2 partDoc,
        string? componentPath = null,
        HoleClassifierOptions? options = null)
        => Scan(partDoc, componentPath, options).Targets;

    /// <summary>
    /// Inventory + readability signal. When topology is unreadable or
    /// truncated the caller must refuse rather than render a context that
    /// under-counts holes. STA-only per SolidWorks API rules.
    /// </summary>
    public static HoleInventoryScan Scan(
        IModelDoc2 partDoc,
        string? componentPath = null,
        HoleClassifierOptions? options = null)
    {
        // A null document is reported as unreadable rather than as a part with no holes.
        if (partDoc is null) return HoleInventoryScan.Unreadable;
        var opts = options ?? new HoleClassifierOptions();

        BodyTopologySnapshot topo;
        try
        {
            // Capture can fail on native topology; the catch below turns any failure into an
            // unreadable scan.
            topo = BodyTopologyHelper.Capture(partDoc);
        }
        catch
        {
            // Native topology can throw on a ragged/multi-body part. Never let
            // the whole context crash — mark unreadable instead.
            return HoleInventoryScan.Unreadable;
        }

        // The index is built once and reused for every face's body-extent lookup.
        var index = CadModelIndex.Build(topo.Faces, topo.Edges, Array.Empty<CadModelIndex.FaceAdjacency>());

        var builders = new Dictionary<string, TargetBuilder>(StringComparer.OrdinalIgnoreCase);

        foreach (var face in topo.Faces)
        {
            // Faces outside the hole-radius range or rejected as non-bores are skipped before any
            // feature lookup.
            if (!TryBoreRadiusMm(face, opts, index, out var radiusMm)) continue;
            double diameterMm = radiusMm * 2.0;

            var owner = face.OwningFeatureName;
            if (string.IsNullOrEmpty(owner))
            {
                // A bore that no feature owns is recorded as an explanatory
                // Unsupported target rather than silently dropped.
                MergeUnsupported(builders, diameterMm, componentPath, PidOrNull(face.Pid),
                    "No feature owns this bore (imported or history-less body).");
                continue;
            }

            var feat = FindFeatureByName(partDoc, owner);
            if (feat is null)
            {
                MergeUnsupported(builders, diameterMm, componentPath, PidOrNull(face.Pid),
                    $"Owning feature '{owner}' could not be resolved.");
                continue;
            }

            double diameterMeters = Base.UnitConvert.MmToMeters(radiusMm);
            // Resolve a usable seed before running the classifier: the
            // topology owner is not always the feature to edit. The observed
            // owner is kept for the ownership check and diagnostics.
            var resolution = HoleSeedResolver.Resolve(partDoc, feat, diameterMeters);
            string seedName;
            var observedOwner = owner;
            var seedAmbiguous = false;
            // Set when no seed resolved and the owner's type calls for a
            // seed walk; it only lets the classifier try that recovery.
            var needsSeedWalkRecovery = false;
            if (resolution is null)
            {
                // With no resolved seed, the preferred name is tried first and the topology owner
                // is the fallback, so seedName is never null.
                seedName = HoleSeedResolver.PreferSeedName(partDoc, feat, diameterMeters) ?? owner;
                if (HoleSeedKinds.NeedsSeedWalk(SafeType(feat)))
                    needsSeedWalkRecovery = true;
            }
            else if (resolution.IsAmbiguous)
            {
                // Several usable seeds qualify but cannot be ordered
                // confidently; the classifier is told so it does not lift
                // this into a concrete strategy.
                seedName = resolution.SeedFeatureName;
                observedOwner = resolution.ObservedOwnerName;
                seedAmbiguous = true;
            }
            else
            {
                seedName = resolution.SeedFeatureName;
                observedOwner = resolution.ObservedOwnerName;
            }

            var seedFeat = FindFeatureByName(partDoc, seedName);
            var seedType = SafeType(seedFeat);
            bool seedIsSimpleHole = seedFeat != null && IsSimpleHole(seedFeat);
            var sketchEvidence = InspectSketchEvidence(partDoc, seedFeat, diameterMeters);
            var evidence = new HoleStrategyEvidence(
                SeedFeatureType: seedType.Length > 0 ? seedType : null,
                IsSimpleHoleDefinition: seedIsSimpleHole,
                HasFullCircles: sketchEvidence.HasFullCircles,
                HasRadiusMatchingDrivingDims: sketchEvidence.HasRadiusMatchingDims,
                SeedWalkAmbiguous: seedAmbiguous,
                // A missing seed feature also gets the seed-walk attempt.
                SeedMissing: needsSeedWalkRecovery || seedFeat == null
            );

            var strategy = HoleStrategyClassifier.Classify(evidence);

            // An otherwise unclassified Cut-Revolve seed is edited through its
            // radial / diameter dimension.
            if (strategy == HoleEditStrategy.Unsupported &&
                HoleStrategyClassifier.IsRevolveCutSeed(seedType, seedName))
                strategy = HoleEditStrategy.RevolveRadialDim;

            // Bosses / non-cut extrudes are not editable hole cuts.
            if (SeedIsNotAnEditableHoleTarget(seedType, seedName, strategy, diameterMm))
                continue;

            var unsupportedReason = strategy == HoleEditStrategy.Unsupported
                ? HoleStrategyClassifier.DescribeUnsupported(evidence)
                : null;

            // SeedName/strategy are the resolved edit target; ObservedOwnerName
            // is what this bore's topology ownership claims.
            Merge(builders, seedName, seedType, strategy, diameterMm,
                observedOwner, PidOrNull(face.Pid), componentPath, unsupportedReason);
            // Axes are keyed per bore so that faces of one bore count once; BoreCount in ToTarget
            // is the number of distinct axes, with a floor of 1.
            builders[seedName].Axes.Add(BoreAxes.KeyOf(face));
        }

        // Cut-Revolve seeds the face loop did not surface are added from the
        // feature tree with strategy RevolveRadialDim. A truncated tree walk
        // marks the scan truncated as well.
        bool featureTreeSeedsTruncated = AddCutRevolveSeedsFromFeatureTree(
            partDoc, builders, componentPath);

        // Targets are sorted by seed name so output order does not depend on face order; the
        // ownerless entries all share the name "(no seed)".
        return new HoleInventoryScan(
            builders.Values.Select(b => b.ToTarget()).OrderBy(t => t.SeedFeatureName, StringComparer.OrdinalIgnoreCase).ToList(),
            topo.Truncated || featureTreeSeedsTruncated);
    }

    /// <summary>
    /// Adds every Cut-Revolve seed not already inventoried, measured by its
    /// smallest bore diameter. Returns true when the walk was truncated or
    /// failed.
    /// </summary>
    private static bool AddCutRevolveSeedsFromFeatureTree(
        IModelDoc2 partDoc,
        Dictionary<string, TargetBuilder> builders,
        string? componentPath)
    {
        try
        {
            var feat = partDoc.FirstFeature() as IFeature;
            int walk = 0;
            // The post-increment means the loop stops after MaxFeatureWalk features, and then walk
            // equals MaxFeatureWalk, which the return below reads as truncation.
            while (feat != null && walk++ < MaxFeatureWalk)
            {
                string name;
                // Any failure reading the tree aborts the walk and reports truncation, so the
                // caller refuses rather than trusting a partial seed list.
                try { name = feat.Name ?? ""; }
                catch { return true; }

                string type;
                try { type = feat.GetTypeName2() ?? ""; }
                catch { return true; }

                if (name.Length > 0 && type.Length > 0 &&
                    HoleStrategyClassifier.IsRevolveCutSeed(type, name) &&
                    !builders.ContainsKey(name))
                {
                    double bestDiameterMm = 0;
                    try
                    {
                        foreach (var r in FeatureBoreRadii.Meters(feat))
                        {
                            if (r <= 0) continue;
                            double dMm = Base.UnitConvert.MetersToMm(r) * 2.0;
                            // Keeps the smallest positive diameter, matching the
                            // representative-diameter rule in Merge. Example: radii of 0.004 and
                            // 0.003 m give 6 mm.
                            if (bestDiameterMm <= 0 || dMm < bestDiameterMm) bestDiameterMm = dMm;
                        }
                    }
                    catch { return true; }
                    // A revolve cut with no positive radius is not inventoried at all.
                    if (bestDiameterMm > 0)
                    {
                        Merge(builders, seedName: name, seedType: type,
                            HoleEditStrategy.RevolveRadialDim, bestDiameterMm,
                            null, null, componentPath, null);
                    }
                }

                try { feat = feat.GetNextFeature() as IFeature; }
                catch { return true; }
            }

            // A tree that ends naturally leaves walk below the limit; reaching the limit means
            // later features were never examined.
            return walk >= MaxFeatureWalk;
        }
        catch { return true; }
    }

    /// <summary>
    /// True for a boss / non-cut extrude seed (checked on the type and on the
    /// feature <i>name</i>, since boss names like "Boss-Extrude1" also surface
    /// via Sketch sub-features) whose strategy is not an accepted one, and for
    /// a RevolveRadialDim target without a measured diameter.
    /// </summary>
    private static bool SeedIsNotAnEditableHoleTarget(
        string seedType, string seedName, HoleEditStrategy strategy, double diameterMm)
    {
        // Name checks catch boss seeds whose type string alone does not reveal them, such as
        // sketches under a boss extrude.
        bool isBoss = HoleStrategyClassifier.IsBossFamily(seedType) ||
                      HoleStrategyClassifier.IsNonCutExtrude(seedType) ||
                      EqualsRevolutionBoss(seedType, seedName) ||
                      seedName.IndexOf("Boss-Extrude", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      seedName.IndexOf("Boss Extrude", StringComparison.OrdinalIgnoreCase) >= 0;
        bool strategyOk = strategy == default(HoleEditStrategy) ||
            strategy is HoleEditStrategy.SimpleHole or HoleEditStrategy.RevolveRadialDim;
        // A boss is only rejected when its strategy is not one of the accepted ones; a
        // RevolveRadialDim target without a positive diameter is always rejected, boss or not.
        return (isBoss && !strategyOk) || (diameterMm <= 0 && strategy == HoleEditStrategy.RevolveRadialDim);
    }

    /// <summary>
    /// Classify a change-control-resolved seed by name, for the dispatch-
    /// boundary seed-type gate. Applies the same acceptance rule as the
    /// inventory scan so both share one definition of "editable hole seed".
    /// Null means the seed is not an editable hole seed at all — the caller
    /// must refuse outside the undo group.
    /// </summary>
    public static HoleEditStrategy? ClassifySeed(IModelDoc2? partDoc, string seedName, double diameterMm)
    {
        // Blank names and a missing document both mean "not an editable seed", the same answer as
        // a rejected seed type.
        if (partDoc is null || string.IsNullOrWhiteSpace(seedName)) return null;

        var feat = FindFeatureByName(partDoc, seedName);
        var seedType = SafeType(feat);
        double radiusMeters = Base.UnitConvert.MmToMeters(diameterMm / 2.0);
        var sketchEvidence = InspectSketchEvidence(partDoc, feat, radiusMeters);
        var evidence = new HoleStrategyEvidence(
            SeedFeatureType: seedType.Length > 0 ? seedType : null,
            IsSimpleHoleDefinition: feat != null && IsSimpleHole(feat),
            HasFullCircles: sketchEvidence.HasFullCircles,
            HasRadiusMatchingDrivingDims: sketchEvidence.HasRadiusMatchingDims,
            SeedWalkAmbiguous: false,
            SeedMissing: feat == null // seed absent → same walk escape as the scan
        );
        var strategy = HoleStrategyClassifier.Classify(evidence);
        // Same order as the scan: classify, promote an unclassified revolve cut, then apply the
        // shared rejection rule.
        if (strategy == HoleEditStrategy.Unsupported && HoleStrategyClassifier.IsRevolveCutSeed(seedType, seedName))
            strategy = HoleEditStrategy.RevolveRadialDim;
        if (SeedIsNotAnEditableHoleTarget(seedType, seedName, strategy, diameterMm)) return null;
        return strategy;
    }

    /// <summary>
    /// Only targets with a concrete edit path.
    /// </summary>
    public static IReadOnlyList<HoleTarget> EditableForPart(
        IModelDoc2 partDoc,
        string? componentPath = null,
        HoleClassifierOptions? options = null)
        => Scan(partDoc, componentPath, options).EditableTargets;

    private static void Merge(
        Dictionary<string, TargetBuilder> builders,
        string seedName, string seedType,
        HoleEditStrategy strategy, double diameterMm,
        string? observedOwner, string? facePid, string? componentPath,
        string? unsupportedReason)
    {
        // Builders are keyed by seed name, case-insensitively, so every bore traced to the same
        // seed folds into one target here.
        if (builders.TryGetValue(seedName, out var existing))
        {
            // An Unsupported entry can be upgraded by a concrete strategy;
            // an Unsupported merge never downgrades a concrete hole.
            if (existing.Strategy == HoleEditStrategy.Unsupported &&
                strategy != HoleEditStrategy.Unsupported)
            {
                existing.Strategy = strategy;
                existing.SeedFeatureType = seedType;
                existing.UnsupportedReason = null;
            }

            // Keep the SMALLEST current bore as the representative diameter;
            // every measured bore is also kept in BoreDiametersMm.
            if (diameterMm > 0 &&
                (existing.DiameterMm <= 0 || diameterMm < existing.DiameterMm))
                existing.DiameterMm = diameterMm;
            if (diameterMm > 0) existing.BoreDiametersMm.Add(diameterMm);
            // The first face id seen is kept; later bores of the same seed do not overwrite it.
            if (existing.FacePid == null && facePid != null) existing.FacePid = facePid;
            return;
        }

        var b = new TargetBuilder
        {
            SeedFeatureName = seedName,
            SeedFeatureType = seedType,
            Strategy = strategy,
            DiameterMm = diameterMm,
            ObservedOwnerName = observedOwner,
            FacePid = facePid,
            ComponentPath = componentPath,
            UnsupportedReason = unsupportedReason,
        };
        if (diameterMm > 0) b.BoreDiametersMm.Add(diameterMm);
        builders[seedName] = b;
    }

    /// <summary>
    /// Records an explanatory Unsupported target for a bore whose owning
    /// feature cannot be resolved. The builder key is unique per bore (never
    /// merged against a resolved seed) so this never disturbs a concrete
    /// hole's data.
    /// </summary>
    private static void MergeUnsupported(
        Dictionary<string, TargetBuilder> builders,
        double diameterMm,
        string? componentPath, string? facePid,
        string? reason)
    {
        // The key mixes the running builder count with the diameter, so two ownerless bores of
        // equal size still get separate entries, and the leading underscores keep it apart from
        // real feature names used as keys.
        string key = $"__unsupported_{builders.Count}_{diameterMm:F3}";
        var b = new TargetBuilder
        {
            SeedFeatureName = "(no seed)",
            SeedFeatureType = "",
            Strategy = HoleEditStrategy.Unsupported,
            DiameterMm = diameterMm,
            FacePid = facePid,
            ComponentPath = componentPath,
            UnsupportedReason = reason,
        };
        if (diameterMm > 0) b.BoreDiametersMm.Add(diameterMm);
        builders[key] = b;
    }

    /// <summary>
    /// A bore is a cylinder/cone face (or an untyped face with an axis) whose
    /// radius lies within the options' hole-radius range. Unless the face
    /// already says whether it is a bore, the concavity estimate on the
    /// body's half extents decides; a face known not to be a bore is rejected.
    /// </summary>
    private static bool TryBoreRadiusMm(FaceTopologyInfo face, HoleClassifierOptions opts, CadModelIndex index, out double radiusMm)
    {
        radiusMm = 0;
        // A face with no radius, or a zero or negative one, can never be a bore.
        if (face.RadiusMm is not { } r || r <= 0) return false;
        if (r < opts.MinHoleRadiusMm || r > opts.MaxHoleRadiusMm) return false;

        var type = face.Type ?? "";
        // A face passes when it is a cylinder or cone, or when it carries an axis whatever its
        // type name.
        if (!string.Equals(type, "cylinder", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(type, "cone", StringComparison.OrdinalIgnoreCase) &&
            !(type.Length == 0 && face.AxisNormal != null) &&
            face.AxisNormal == null)
        {
            return false;
        }

        bool? isBore = face.IsBore;
        // Concavity is estimated only when the face left the question open and has a
        // three-component axis; without half extents the face stays undecided and is accepted.
        if (isBore == null && face.AxisNormal is { Length: >= 3 } axis)
        {
            var halfExtents = BodyHalfExtents(index, face);
            if (halfExtents != null)
            {
                isBore = HoleClassifier.EstimateConcavity(
                    halfExtents,
                    new Vec3(axis[0], axis[1], axis[2]), r, opts);
            }
        }
        // Only an explicit false rejects; an undecided face still counts as a bore.
        if (isBore == false) return false;

        radiusMm = r;
        return true;
    }

    /// <summary>Half extents (mm) of the bounding box of
    /// <paramref name="face"/>'s body — all faces of the same body plus the
    /// face itself — for HoleClassifier.EstimateConcavity, or null when no
    /// box is readable.</summary>
    private static double[]? BodyHalfExtents(CadModelIndex index, FaceTopologyInfo face)
    {
        try
        {
            // The face itself is concatenated too, so a face whose body index matches no indexed
            // face still yields its own box.
            var siblings = index.Faces.Where(f => f.BodyIndex == face.BodyIndex);
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            bool any = false;
            foreach (var f in siblings.Concat(new[] { face }))
            {
                var b = f.BoxMm;
                // Boxes are read as min xyz in the first three slots and max xyz in the next
                // three; shorter arrays are ignored.
                if (b is null || b.Length < 6) continue;
                any = true;
                for (int i = 0; i < 3; i++)
                {
                    min[i] = Math.Min(min[i], b[i]);
                    max[i] = Math.Max(max[i], b[i + 3]);
                }
            }
            if (!any) return null;
            // Example: a body spanning 0 to 40 mm in x gives a half extent of 20 mm on that axis.
            return new[]
            {
                (max[0] - min[0]) / 2.0,
                (max[1] - min[1]) / 2.0,
                (max[2] - min[2]) / 2.0,
            };
        }
        catch { return null; }
    }

    private static bool IsSimpleHole(IFeature feature)
    {
        // Any failure reading the definition counts as not a simple hole.
        try { return feature.GetDefinition() is ISimpleHoleFeatureData2; }
        catch { return false; }
    }

    private static string? PidOrNull(string pid) =>
        string.IsNullOrWhiteSpace(pid) ? null : pid;

    /// <summary>
    /// Null features and API failures both come back as an empty type name, which callers treat as
    /// unknown.
    /// </summary>
    private static string SafeType(IFeature? feature)
    {
        try { return feature?.GetTypeName2() ?? ""; }
        catch { return ""; }
    }


    // ----- seed sketch geometry evidence -------------------------------------

    private readonly record struct SketchEvidence(bool HasFullCircles, bool HasRadiusMatchingDims);

    private sealed class TargetBuilder
    {
        public string SeedFeatureName = "";
        public string SeedFeatureType = "";
        public HoleEditStrategy Strategy;
        public double DiameterMm;
        /// <summary>
        /// A sorted set drops repeated diameters, so bores of one exact size are listed once.
        /// </summary>
        public readonly SortedSet<double> BoreDiametersMm = new();
        public readonly HashSet<string> Axes = new(StringComparer.Ordinal);
        public string? ObservedOwnerName;
        public string? FacePid;
        public string? ComponentPath;
        public string? UnsupportedReason;

        public HoleTarget ToTarget() => new(
            SeedFeatureName: SeedFeatureName,
            SeedFeatureType: SeedFeatureType,
            Strategy: Strategy,
            DiameterMm: DiameterMm,
            ObservedOwnerName: ObservedOwnerName,
            FacePid: FacePid,
            ComponentPath: ComponentPath,
            UnsupportedReason: UnsupportedReason,
            BoreDiametersMm: BoreDiametersMm.Count > 0 ? BoreDiametersMm.ToList() : Array.Empty<double>())
        {
            BoreCount = Math.Max(1, Axes.Count),
        };
    }

    internal readonly record struct RevolveSizeDim(
        IDimension Dim,
        IDisplayDimension Display,
        string Name,
        double ValueMeters,
        int Type2,
        bool StoresDiameter);

    private static SketchEvidence InspectSketchEvidence(
        IModelDoc2 doc, IFeature? seedFeat, double targetRadiusMeters)
    {
        if (seedFeat == null || targetRadiusMeters <= 0)
            return new SketchEvidence(false, false);

        // A seed with no sketch sub-feature is used directly only when it is itself a sketch.
        var sketchFeat = FindSketchSubFeature(seedFeat)
            ?? (IsSketchType(SafeType(seedFeat)) ? seedFeat : null);
        if (sketchFeat == null)
            return new SketchEvidence(false, false);

        bool hasCircles = false;
        try
        {
            if (sketchFeat.GetSpecificFeature2() is ISketch sketch &&
                sketch.GetSketchSegments() is object[] segs)
            {
                foreach (var s in segs)
                {
                    if (s is not ISketchArc arc) continue;
                    try
                    {
                        // Construction circles are ignored; only real profile circles with a
                        // positive radius count.
                        if (s is ISketchSegment seg && seg.ConstructionGeometry) continue;
                        if (arc.IsCircle() == 0) continue;
                        if (arc.GetRadius() > 0) { hasCircles = true; break; }
                    }
                    catch { /* segment API ordering varies */ }
                }
            }
        }
        catch { /* sketch API quirks */ }

        // Radial / diameter size dims on the seed OR its sketch qualify.
        bool hasRevolveDims = CollectRevolveSizeDims(seedFeat, sketchFeat).Count > 0;
        return new SketchEvidence(hasCircles, hasRevolveDims);
    }

    // ----- revolve radial / diameter dims -------------------------------------

    private static bool EqualsRevolutionBoss(string seedType, string seedName) =>
        string.Equals(seedType, "Revolution", StringComparison.OrdinalIgnoreCase) ||
        (seedName.StartsWith("Revolve", StringComparison.OrdinalIgnoreCase) &&
         seedName.IndexOf("Cut", StringComparison.OrdinalIgnoreCase) < 0);

    internal static bool IsRevolveSizeDimensionType(int type2) =>
        (type2 is SwRadialDimension or SwDiameterDimension
              or SwRadialLinearDimension or SwDiametricLinearDimension);

    internal static bool? RevolveDimStoresDiameter(IDisplayDimension? display, int type2)
    {
        // The dimension type decides when it is known; otherwise the display's own diametric flag
        // is read, and null means undecidable.
        if (type2 is SwDiameterDimension or SwDiametricLinearDimension) return true;
        if (type2 is SwRadialDimension or SwRadialLinearDimension) return false;
        return display is not null ? ReadDiametric(display) : null;
    }

    private static bool? ReadDiametric(IDisplayDimension display)
    {
        try { return display.Diametric; }
        catch (System.Runtime.InteropServices.ExternalException) { return null; }
        catch (System.Runtime.InteropServices.InvalidComObjectException) { return null; }
    }

    internal static List<RevolveSizeDim> CollectRevolveSizeDims(params IFeature?[] roots)
    {
        var result = new List<RevolveSizeDim>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var features = new List<IFeature>();
        foreach (var root in roots)
        {
            if (root is null) continue;
            CollectFeatureTree(root, features);
        }

        foreach (var feat in features)
        {
            try
            {
                object? ddObj = feat.GetFirstDisplayDimension();
                while (ddObj is IDisplayDimension dd)
                {
                    try
                    {
                        if (ReadRevolveSizeDim(dd, seenNames) is { } sizeDim)
                            result.Add(sizeDim);
                    }
                    catch { }

                    try { ddObj = feat.GetNextDisplayDimension(dd); }
                    catch { break; }
                }
            }
            catch { }
        }

        return result;
    }

    private static RevolveSizeDim? ReadRevolveSizeDim(IDisplayDimension dd, HashSet<string> seenNames)
    {
        int type2;
        try { type2 = dd.Type2; }
        catch { return null; }

        // A dimension of another type still qualifies when its display reports itself diametric.
        if (!IsRevolveSizeDimensionType(type2) &&
            ReadDiametric(dd) != true) return null;

        if (dd.GetDimension2(0) is not IDimension dim) return null;
        var selName = dim.GetNameForSelection() ?? "";
        // Each selection name is taken once, so a dimension reachable from both the seed and its
        // sketch is not listed twice.
        if (selName.Length == 0 || !seenNames.Add(selName)) return null;
        // Driven dimensions are skipped because changing their value does not drive the geometry.
        if (dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven) return null;

        double dimMm = ReadDimValueMm(dim);
        if (dimMm <= 0) return null;
        // A dimension whose radius-or-diameter meaning cannot be read is dropped rather than
        // guessed.
        if (RevolveDimStoresDiameter(dd, type2) is not { } storesDiameter)
            return null;
        return new RevolveSizeDim(dim, dd, selName,
            Base.UnitConvert.MmToMeters(dimMm), type2, storesDiameter);
    }

    private static void CollectFeatureTree(IFeature root, List<IFeature> sink)
    {
        void Go(IFeature f, int depth)
        {
            // Recursion stops past depth 32, which bounds the walk on deep sub-feature trees.
            if (f is null || depth > 32) return;
            sink.Add(f);
            try
            {
                var child = f.GetFirstSubFeature() as IFeature;
                while (child is not null)
                {
                    Go(child, depth + 1);
                    child = child.GetNextSubFeature() as IFeature;
                }
            }
            catch { }
        }
        Go(root, 0);
    }

    internal static List<(IDimension Dim, string Name, double ValueMm)> CollectSketchParameterDims(
        IModelDoc2 doc,
        params string[] ownerNames)
    {
        var result = new List<(IDimension, string, double)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var names = ownerNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0) return result;

        foreach (var ownerName in names)
        {
            // Probes up to 60 numbered names per prefix for each owner, 420 lookups per owner,
            // before the tree scan below.
            foreach (var prefix in new[] { "D", "Dim", "RD", "SD", "Length", "Radius", "Diameter" })
            {
                for (int i = 1; i <= 60; i++)
                    TryAddParameterDim(doc, $"{prefix}{i}@{ownerName}", result, seen);
            }

            try
            {
                var feat = doc.FirstFeature() as IFeature;
                int walk = 0;
                // The tree scan catches dimensions whose names do not follow the probed prefixes;
                // the shared seen set keeps probe and scan results distinct.
                while (feat is not null && walk++ < MaxFeatureWalk)
                {
                    ScanDimsMatchingSketch(feat, ownerName, result, seen);
                    try
                    {
                        var sub = feat.GetFirstSubFeature() as IFeature;
                        while (sub is not null)
                        {
                            ScanDimsMatchingSketch(sub, ownerName, result, seen);
                            sub = sub.GetNextSubFeature() as IFeature;
                        }
                    }
                    catch { }

                    feat = feat.GetNextFeature() as IFeature;
                }
            }
            catch { }
        }

        return result;
    }

    private static void TryAddParameterDim(
        IModelDoc2 doc,
        string selName,
        List<(IDimension, string, double)> result,
        HashSet<string> seen)
    {
        try
        {
            if (doc.Parameter(selName) is not IDimension dim) return;
            // Seen is only updated once Parameter returns a dimension, so a failed probe does not
            // block a later match.
            if (!seen.Add(selName)) return;
            double mm = ReadDimValueMm(dim);
            if (mm <= 0) return;
            result.Add((dim, selName, mm));
        }
        catch { }
    }

    private static double ReadDimValueMm(IDimension dim)
    {
        // The shared reader is tried first; the raw SystemValue is the fallback, and zero means no
        // usable positive value.
        if (Operations.Shared.DimensionValueReader.TryReadSystemValue(dim, out var metres) &&
            metres > 0)
            return Base.UnitConvert.MetersToMm(metres);

        try
        {
            double raw = dim.SystemValue;
            if (raw > 0)
                return Base.UnitConvert.MetersToMm(raw);
        }
        catch { }

        return 0;
    }

    private static void ScanDimsMatchingSketch(
        IFeature feat,
        string sketchName,
        List<(IDimension, string, double)> result,
        HashSet<string> seen)
    {
        var needle = "@" + sketchName;
        try
        {
            object? ddObj = feat.GetFirstDisplayDimension();
            while (ddObj is IDisplayDimension dd)
            {
                try
                {
                    if (dd.GetDimension2(0) is IDimension dim)
                    {
                        var selName = dim.GetNameForSelection() ?? "";
                        // Matching is by substring of "@" plus the sketch name, so a sketch whose
                        // name contains another's will also match.
                        if (selName.Length > 0 &&
                            selName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 &&
                            seen.Add(selName) &&
                            dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriven)
                        {
                            double mm = ReadDimValueMm(dim);
                            if (mm > 0)
                                result.Add((dim, selName, mm));
                        }
                    }
                }
                catch { }

                try { ddObj = feat.GetNextDisplayDimension(dd); }
                catch { break; }
            }
        }
        catch { }
    }

    internal static string FormatParameterDimDiagnostics(
        IModelDoc2 doc,
        params string[] ownerNames)
    {
        var found = CollectSketchParameterDims(doc, ownerNames);
        if (found.Count == 0)
            return "Parameter() found 0 dims on " +
                string.Join("/", ownerNames) + ".";
        var parts = found
            .OrderBy(d => d.ValueMm).Take(8)
            .Select(d => {
                string drv = "";
                try { if (d.Dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven) drv = " driven"; }
                catch { }
                return $"{d.Name}={d.ValueMm:0.###}mm{drv}";
            });
        var more = found.Count > 8 ? $" (+{found.Count - 8} more)" : "";
        return $"Parameter() found {found.Count} dim(s): {string.Join("; ", parts)}{more}.";
    }

    private static IFeature? FindFeatureByName(IModelDoc2 doc, string name)
    {
        try
        {
            var feat = doc.FirstFeature() as IFeature;
            int walk = 0;
            while (feat is not null && walk++ < MaxFeatureWalk)
            {
                // Names are compared case-insensitively, consistent with the builder keys.
                if (string.Equals(feat.Name, name, StringComparison.OrdinalIgnoreCase))
                    return feat;
                feat = feat.GetNextFeature() as IFeature;
            }
        }
        catch { }
        return null;
    }

    /// <summary>First Profile/Sketch sub-feature of an extrude, or null.</summary>
    private static IFeature? FindSketchSubFeature(IFeature extrudeFeat)
    {
        try
        {
            var sub = extrudeFeat.GetFirstSubFeature() as IFeature;
            while (sub is not null)
            {
                if (IsSketchType(SafeType(sub))) return sub;
                sub = sub.GetNextSubFeature() as IFeature;
            }
        }
        catch { }
        return null;
    }

    private static bool IsSketchType(string typeName) =>
        string.Equals(typeName, "ProfileFeature", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(typeName, "Sketch", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(typeName, "3DProfileFeature", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(typeName, "3DSketch", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The profile sketch of a seed (its sketch sub-feature, or the seed
    /// itself when the seed IS the sketch), or null. Observational only.
    /// </summary>
    internal static IFeature? FindSketchForSeed(IFeature seedFeat)
    {
        var sketchFeat = FindSketchSubFeature(seedFeat);
        if (sketchFeat == null)
        {
            if (!IsSketchType(SafeType(seedFeat))) return null;
            sketchFeat = seedFeat;
        }
        return sketchFeat;
    }

}
