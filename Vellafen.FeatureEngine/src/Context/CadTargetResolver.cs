/*
 * Turns a caller's feature or face target in a SolidWorks part or assembly into a resolved target
 * and a freshly captured CadTargetRef, or into an OperationResult carrying a failure code and a
 * retry hint. TryResolveFeature first checks loose arguments against a supplied reference, then
 * picks the owning document, finds features by name, and then corrects a unique typo or resolves
 * an ambiguity by featurePid. It then maps the feature and sketch into the assembly and captures
 * the current state so the validator can compare it with the supplied reference. TryResolveFace
 * follows the same document, capture and validate path for a face pid. Feature-tree walks are
 * capped by MaxFeatureWalk, and COM exceptions are caught and treated as absent data.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;
using System.Collections.Immutable;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

public static class CadTargetResolver
{
    /// <summary>
    /// Caps the iterations of each feature-tree walk, and of each sub-feature list in FindFeatures,
    /// so a very long or looping chain still ends.
    /// </summary>
    const int MaxFeatureWalk = 5000;
    /// <summary>
    /// Decimal places for sketch circle radii in the fingerprint; face boxes and circle centres are
    /// rounded to three.
    /// </summary>
    const int FingerprintDecimals = 5;

    /// <summary>
    /// Values on the supplied reference take precedence over the loose arguments, which are
    /// accepted only when they agree with it. A supplied reference also disables typo correction,
    /// and featurePid is read only when the name matches more than one feature.
    /// </summary>
    public static bool TryResolveFeature(
        IModelDoc2 topDoc, CadTargetRef? supplied,
        string? featureName, string? componentPath, string? featurePid,
        out CadResolvedTarget? resolved, out OperationResult? failure)
    {
        resolved = null;
        failure = null;
        var name = supplied?.OwningFeature ?? featureName;
        string? correctedFrom = null;
        var requestedComponent = supplied?.ComponentPath ?? componentPath;
        // A blank featureName is ignored; a non-blank one that differs from the reference,
        // ignoring case, fails rather than silently choosing one of the two.
        if (supplied is not null && !string.IsNullOrWhiteSpace(featureName) &&
            !string.Equals(featureName, name, StringComparison.OrdinalIgnoreCase))
        { failure = OperationResult.TargetFailure("TARGET_CONTEXT_CHANGED", $"featureName '{featureName}' does not match targetRef.owningFeature '{name}'.", "Use the featureName carried by the targetRef or capture a fresh target."); return false; }
        if (supplied is not null && !string.IsNullOrWhiteSpace(componentPath) &&
            !string.Equals(componentPath, requestedComponent, StringComparison.OrdinalIgnoreCase))
        { failure = OperationResult.TargetFailure("TARGET_CONTEXT_CHANGED", $"componentPath '{componentPath}' does not match targetRef.componentPath '{requestedComponent}'.", "Use the full component path carried by targetRef."); return false; }
        // In a part, doc stays topDoc and component stays null; in an assembly, doc becomes the
        // component's own document and component is set.
        if (!TryResolveDocuments(topDoc, requestedComponent, out var doc, out var component, out failure)) return false;
        var matches = FindFeatures(doc, name);
        // With a supplied reference, a missing name means the target went stale, so this check
        // runs before the fuzzy branch and no name correction is tried.
        if (matches.Count == 0 && supplied is not null)
        { failure = OperationResult.TargetFailure("TARGET_STALE", $"Target feature '{name}' no longer exists in its owning document.", "Call list_features/get_selection and capture a fresh targetRef."); return false; }
        if (matches.Count == 0)
        {
            // Typo best-effort: a clear, non-ambiguous spelling match retargets without a consent round-trip,
            // and the result says plainly that the name was corrected.
            if (TryUniqueFuzzyName(doc, name, out var corrected, out var fuzzy))
            { correctedFrom = name; name = corrected; matches = fuzzy; }
            else
            {
                // No unique correction exists, so the failure lists the nearest names for an
                // explicit retry instead.
                var featureNames = CollectFeatureNames(doc);
                var featureSuggestions = FeatureNameSuggestions.Nearest(name, featureNames);
                failure = OperationResult.PreconditionFailed(
                    $"Feature '{name}' was not found in {(component is not null ? "component '" + requestedComponent + "'" : "this document")}."
                        + FeatureNameSuggestions.BuildSuggestionSentence(featureSuggestions, featureNames),
                    featureSuggestions.Count > 0
                        ? $"Retry with the exact name — e.g. '{featureSuggestions[0]}'. If none of those is the intended feature, call list_features() and use a name from that list."
                        : "Call list_features() and retry with a name from that list.");
                return false;
            }
        }
        // More than one match is possible because names compare case-insensitively and
        // sub-features are searched too.
        if (matches.Count > 1)
        {
            // The featurePid hint disambiguates at the caller's choice. An unhinted ambiguity fails and carries
            // the candidates (type, featurePid, size) for the caller to retry with one of them verbatim.
            var candidates = BuildRankedCandidates(doc, matches, supplied?.ExpectedFeatureType);
            if (string.IsNullOrWhiteSpace(featurePid))
            { failure = BuildAmbiguityFailure(name, candidates); return false; }
            // An unrecognised featurePid still returns the ranked candidates, so the caller can
            // retry with one of them.
            var pinned = PickByFeaturePid(doc, matches, featurePid!);
            if (pinned is null) { failure = UnknownFeaturePidFailure(name, candidates); return false; }
            // Replacing the list makes matches[0] below the pinned feature.
            matches = new List<IFeature> { pinned };
        }
        var feature = matches[0];
        // Takes the feature itself if it is a sketch, otherwise its first sketch sub-feature (such
        // as the profile under an extrusion), otherwise null.
        var sketch = IsSketch(feature) ? feature : FindSketchSubFeature(feature);
        object? assemblyEntity = null;
        // Only a non-blank assemblyEntityPid is resolved. A returned error message marks the pid
        // as malformed (VALIDATION_FAILED); a failure with no message means it is stale
        // (TARGET_STALE).
        if (!string.IsNullOrWhiteSpace(supplied?.AssemblyEntityPid) &&
            !PersistentReferenceResolver.TryResolve(topDoc, supplied.AssemblyEntityPid!, out assemblyEntity, out string? resolveError))
        { failure = resolveError is not null ? OperationResult.TargetFailure("VALIDATION_FAILED", $"The target's assemblyEntityPid is not a usable persistent reference: {resolveError}.", "Re-send the assemblyEntityPid exactly as it was returned — do not re-probe the geometry, nothing went stale.") : OperationResult.TargetFailure("TARGET_STALE", "The target's assembly-namespace persistent entity reference is stale.", "Re-select the intended entity and retry with the fresh targetRef."); return false; }
        // In a part the feature serves as its own assembly feature; in an assembly
        // GetCorresponding maps the component-document feature into the assembly, and null means
        // the mapping failed.
        var assemblyFeature = component is null ? feature : TryGetCorrespondingFeature(component, feature);
        var assemblySketch = sketch is null ? null : component is null ? sketch : TryGetCorrespondingFeature(component, sketch);
        // A null sketch needs no mapping; only a sketch that exists but cannot be mapped fails
        // here.
        if (component is not null && (assemblyFeature is null || (sketch is not null && assemblySketch is null)))
        { failure = OperationResult.TargetFailure("TARGET_STALE", "SolidWorks could not convert the target feature/sketch into the assembly context.", "Resolve the component, rebuild the assembly, and capture a fresh targetRef."); return false; }
        // The capture reflects the current document, so comparing it with the supplied reference
        // detects any drift since that reference was issued.
        var captured = Capture(topDoc, doc, component, feature, sketch, supplied?.AssemblyEntityPid, assemblyEntity);
        if (supplied is not null && CadTargetRefValidator.Validate(supplied, captured) is { } validationFailure)
        { failure = validationFailure; return false; }
        // correctedFrom is non-null only when the fuzzy branch replaced the requested name.
        resolved = new CadResolvedTarget(captured, topDoc, doc, component, feature, sketch,
            assemblyFeature, assemblySketch, assemblyEntity, correctedFrom);
        return true;
    }

    // Picks the match whose entity pid equals the normalized featurePid exactly.
    static IFeature? PickByFeaturePid(IModelDoc2 doc, List<IFeature> matches, string featurePid)
    {
        // The wire token is reduced to its raw pid so it compares with the pids computed for each
        // candidate.
        featurePid = EntityWireToken.RawPid(featurePid);
        foreach (var candidate in matches)
            if (string.Equals(BodyTopologyHelper.TryGetEntityPid(doc, candidate), featurePid, StringComparison.Ordinal))
                return candidate;
        return null;
    }

    /// <summary>
    /// Resolves with no supplied reference and no featurePid, so a typo may be corrected but any
    /// ambiguity fails here.
    /// </summary>
    public static bool TryCaptureEditTarget(
        IModelDoc2 topDoc, string? featureName, string? componentPath,
        out CadTargetRef? targetRef, out OperationResult? failure)
    {
        targetRef = null;
        if (!TryResolveFeature(topDoc, null, featureName, componentPath, null, out var resolved, out failure))
            return false;
        targetRef = resolved!.Reference;
        return true;
    }

    /// <summary>
    /// The pid from the supplied reference wins over facePid. Documents are resolved first, so a
    /// bad componentPath fails before the pid is checked.
    /// </summary>
    public static bool TryResolveFace(
        IModelDoc2 topDoc, CadTargetRef? supplied, string? facePid, string? componentPath,
        out CadTargetRef? current, out OperationResult? failure)
    {
        current = null;
        failure = null;
        var pid = supplied?.AssemblyEntityPid ?? facePid;
        var requestedComponent = supplied?.ComponentPath ?? componentPath;
        if (!TryResolveDocuments(topDoc, requestedComponent, out var doc, out var component, out failure))
            return false;
        // The face pid is resolved against topDoc, not against the component document.
        if (string.IsNullOrWhiteSpace(pid) ||
            !FacePidSelector.TryResolveFace(topDoc, pid!, out var face) || face is null)
        { failure = OperationResult.TargetFailure("TARGET_STALE", "The target face persistent reference is missing or stale.", "Call locate_face/get_selection and retry with a fresh targetRef."); return false; }
        // No feature or sketch is passed, so the fingerprint comes from the face's box and surface
        // type.
        current = Capture(topDoc, doc!, component, null, null, pid, face);
        // On a validation failure, current is cleared so a caller never receives a reference that
        // failed validation.
        if (supplied != null && CadTargetRefValidator.Validate(supplied, current) is { } validationFailure)
        { failure = validationFailure; current = null; return false; }
        return true;
    }

    /// <summary>
    /// A non-assembly document succeeds with topDoc whatever componentPath holds; an assembly
    /// requires a non-blank path that resolves to both a document and a component.
    /// </summary>
    static bool TryResolveDocuments(
        IModelDoc2 topDoc, string? componentPath,
        out IModelDoc2? targetDoc, out IComponent2? component,
        out OperationResult? failure)
    {
        targetDoc = topDoc;
        component = null;
        failure = null;
        if (!DocumentContext.IsAssembly(topDoc)) return true;
        if (string.IsNullOrWhiteSpace(componentPath))
        { failure = OperationResult.TargetFailure("TARGET_CONTEXT_CHANGED", "A component target requires its full componentPath in assembly context.", "Capture a fresh target with get_selection/list_components."); return false; }
        // The resolver's own OperationResult is passed through when it has one; any other error
        // becomes a generic TARGET_STALE.
        var componentResult = AssemblyComponentResolver.Resolve(topDoc, componentPath); if (componentResult.Error is not null) { failure = componentResult.Error as OperationResult ?? OperationResult.TargetFailure("TARGET_STALE", $"Component '{componentPath}' could not be resolved.", ""); return false; } targetDoc = componentResult.Document; component = componentResult.Component;
        if (targetDoc is null || component is null) return false;
        return true;
    }

    // The single capture mint site (invariant: no reference construction outside the context resolver).
    static CadTargetRef Capture(IModelDoc2 topDoc, IModelDoc2 targetDoc, IComponent2? component,
        IFeature? feature, IFeature? sketch, string? assemblyPid, object? entity)
    {
        // Component properties are read separately, so a throw from one leaves only that field
        // null.
        string? componentPath = null, referencedConfiguration = null;
        if (component is not null)
        {
            try { componentPath = component.Name2; } catch { /* invalidation fails later */ }
            try { referencedConfiguration = component.ReferencedConfiguration; } catch { /* invalidation fails later */ }
        }
        // NullIfEmpty turns blank values into null, so an absent field is always null rather than
        // an empty string.
        return new CadTargetRef
        {
            DocumentPath = DocumentIdentity(topDoc),
            DocumentConfiguration = ActiveConfiguration(topDoc),
            ComponentPath = NullIfEmpty(componentPath),
            ReferencedConfiguration = NullIfEmpty(referencedConfiguration),
            AssemblyEntityPid = NullIfEmpty(HandleFor(assemblyPid, entity)),
            OwningFeature = NullIfEmpty(SafeFeatureName(feature)),
            OwningSketch = NullIfEmpty(SafeFeatureName(sketch)),
            ExpectedFeatureType = NullIfEmpty(SafeFeatureType(feature)),
            Geometry = CaptureGeometry(entity, sketch),
        };
    }

    /// <summary>
    /// A face yields a face fingerprint. Otherwise, a sketch yields a circle fingerprint. With
    /// neither, the result is null.
    /// </summary>
    static CadGeometryFingerprint? CaptureGeometry(object? entity, IFeature? sketchFeature)
    {
        if (entity is IFace2 face)
        {
            double[]? box = null; var kind = "face";
            try {
                box = face.GetBox() as double[];
                // GetBox returns metres; only the first six values are kept, scaled to millimetres
                // and rounded to three decimals, e.g. 0.0125 → 12.5.
                if (box is { Length: >= 6 }) box = box.Take(6).Select(v => Math.Round(v * 1000.0, 3)).ToArray();
                // Planar and cylindrical surfaces get their own kind; any other surface stays
                // "face".
                if (face.GetSurface() is ISurface surface)
                    kind = surface.IsPlane() ? "planar-face" : surface.IsCylinder() ? "cylindrical-face" : "face";
            } catch { /* fingerprint is best effort */ }
            // Returned even if the try block threw, carrying whatever box and kind were set before
            // the throw.
            return new CadGeometryFingerprint { Kind = kind, EntityCount = 1, BoundsMm = box };
        }
        if (sketchFeature?.GetSpecificFeature2() is not ISketch sketch) return null;
        var radii = new List<double>();
        var centers = new List<string>();
        try
        {
            foreach (var raw in sketch.GetSketchSegments() as object[] ?? Array.Empty<object>())
            {
                // Only full circles count; partial arcs and other segment types are skipped.
                if (raw is not ISketchArc arc || arc.IsCircle() == 0) continue;
                // Radius in metres to millimetres, e.g. 0.0025 → 2.5.
                var r = Math.Round(arc.GetRadius() * 1000.0, FingerprintDecimals);
                radii.Add(r);
                try
                {
                    // Centres are formatted invariantly as "x,y" in millimetres; a throw while
                    // reading a centre records "?" in its place.
                    if (arc.GetCenterPoint2() is ISketchPoint center)
                        centers.Add(FormattableString.Invariant($"{Math.Round(center.X * 1000.0, 3)},{Math.Round(center.Y * 1000.0, 3)}"));
                }
                catch { centers.Add("?"); }
            }
        }
        catch { /* empty fingerprint */ }
        // Sorting makes the fingerprint independent of segment order; PrimarySizeMm is then the
        // smallest diameter, e.g. radii 2.5 and 4 give 5.0.
        radii.Sort();
        centers.Sort(StringComparer.Ordinal);
        return new CadGeometryFingerprint
        {
            Kind = "circular-sketch",
            EntityCount = radii.Count,
            PrimarySizeMm = radii.Count == 0 ? null : radii[0] * 2.0,
            Signature = string.Join("|", centers),
        };
    }

    /// <summary>
    /// Walks top-level features only, without sub-features, skipping blank names and container or
    /// scene nodes; these names feed suggestions and typo correction.
    /// </summary>
    static List<string> CollectFeatureNames(IModelDoc2 doc)
    {
        var names = new List<string>();
        IFeature? feature = null;
        try { feature = doc.FirstFeature() as IFeature; } catch { /* empty */ }
        for (var guard = 0; feature is not null && guard++ < MaxFeatureWalk; )
        {
            try { var n = feature.Name; if (!string.IsNullOrWhiteSpace(n) && !FeatureTreeScaffold.IsContainerOrSceneNode(SafeFeatureType(feature))) names.Add(n); } catch { /* invalid COM leaf */ }
            // A failure to read one name skips that feature, but a failure to advance ends the
            // walk.
            try { feature = feature.GetNextFeature() as IFeature; } catch { break; }
        }
        return names;
    }

    /// <summary>
    /// Matches names case-insensitively across top-level features and their direct sub-features; an
    /// exception ends the walk but keeps what was found so far.
    /// </summary>
    static List<IFeature> FindFeatures(IModelDoc2 doc, string name)
    {
        var found = new List<IFeature>();
        IFeature? feature = null;
        try { feature = doc.FirstFeature() as IFeature; } catch { /* empty */ }
        for (var guard = 0; feature is not null && guard++ < MaxFeatureWalk; )
        {
            try
            {
                if (string.Equals(feature.Name, name, StringComparison.OrdinalIgnoreCase)) found.Add(feature);
                var child = feature.GetFirstSubFeature() as IFeature;
                for (var childGuard = 0; child is not null && childGuard++ < MaxFeatureWalk;
                     child = child.GetNextSubFeature() as IFeature)
                    if (string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase)) found.Add(child);
                feature = feature.GetNextFeature() as IFeature;
            }
            catch { break; }
        }
        // Distinct drops repeated entries under default equality before the count is used to judge
        // ambiguity.
        return [.. found.Distinct()];
    }

    /// <summary>
    /// Searches direct sub-features only and returns the first sketch, or null when there is none
    /// or the walk throws.
    /// </summary>
    static IFeature? FindSketchSubFeature(IFeature feature)
    {
        try
        {
            for (var child = feature.GetFirstSubFeature() as IFeature; child is not null;
                child = child.GetNextSubFeature() as IFeature)
                if (IsSketch(child)) return child;
        }
        catch { /* none */ }
        return null;
    }

    static bool IsSketch(IFeature feature)
    {
        try
        {
            // These four type names cover 2D and 3D sketches; a throw counts as not a sketch.
            var type = feature.GetTypeName2() ?? "";
            return type.Equals("ProfileFeature", StringComparison.OrdinalIgnoreCase) ||
                   type.Equals("Sketch", StringComparison.OrdinalIgnoreCase) ||
                   type.Equals("3DProfileFeature", StringComparison.OrdinalIgnoreCase) ||
                   type.Equals("3DSketch", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    internal static IFeature? TryGetCorrespondingFeature(IComponent2 component, IFeature feature)
    {
        // Null on a throw or when the result is not a feature, which TryResolveFeature reports as
        // TARGET_STALE.
        try { return component.GetCorresponding(feature) as IFeature; } catch { return null; }
    }

    static string DocumentIdentity(IModelDoc2 doc)
    {
        // Prefers the saved path; an unsaved document is identified by its title, or by "unknown"
        // when even the title fails.
        try { var path = doc.GetPathName(); if (!string.IsNullOrWhiteSpace(path)) return path; } catch { /* unsaved */ }
        try { return CadDocumentIdentity.OfUnsaved(doc.GetTitle()); } catch { return CadDocumentIdentity.OfUnsaved("unknown"); }
    }
    static string ActiveConfiguration(IModelDoc2 doc)
    {
        // An empty string stands for an unreadable or missing configuration; Capture stores it as
        // is.
        try { return doc.ConfigurationManager?.ActiveConfiguration?.Name ?? ""; } catch { return ""; }
    }
    static string SafeFeatureName(IFeature? feature)
    {
        try { return feature?.Name ?? ""; } catch { return ""; }
    }
    static string SafeFeatureType(IFeature? feature)
    {
        try { return feature?.GetTypeName2() ?? ""; } catch { return ""; }
    }
    static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    // The wire token a caller round-trips verbatim, issued from the already computed pid; an absent pid
    // stays absent.
    internal static string? HandleFor(string? pid, object? entity)
        => string.IsNullOrWhiteSpace(pid) ? pid : Vellafen.Shared.TopologyHandles.Issue(KindOf(entity), pid!);

    /// <summary>
    /// Edges map to 'e' and vertices to 'v'; faces, null and anything else map to 'f'.
    /// </summary>
    static char KindOf(object? entity) => entity switch
    {
        IEdge => 'e',
        IVertex => 'v',
        _ => 'f',
    };

    // The ambiguity ranking — a pure, deterministic ordering of same-named feature candidates: first whether
    // the candidate's type matches the preferred type, then its size (bounding box in millimetres, larger
    // first), and ties break on document order so the ranking is stable across runs.
    internal readonly record struct AmbiguousFeatureCandidate(
        string? TypeName, string? FeaturePid, int Order, double? SizeMm);

    /// <summary>
    /// Example with preferred "boss": (cut, 50mm, order 0), (boss, 10mm, order 1), (boss, no size,
    /// order 2) rank as orders 1, 2, 0, because a missing size sorts as negative infinity.
    /// </summary>
    internal static IReadOnlyList<AmbiguousFeatureCandidate> RankFeatureCandidates(
        IReadOnlyList<AmbiguousFeatureCandidate> candidates, string? preferredType)
    {
        var pref = (preferredType ?? "").ToLowerInvariant();
        return candidates
            .OrderByDescending(c => TypeMatchScore(c.TypeName, pref))
            .ThenByDescending(c => c.SizeMm ?? double.NegativeInfinity)
            .ThenBy(c => c.Order)
            .ToList();
    }

    static int TypeMatchScore(string? type, string preferredLower)
    {
        if (preferredLower.Length == 0) return 0;
        var t = (type ?? "").ToLowerInvariant();
        if (t.Length == 0) return 0;
        // Matches when either lowered name contains the other, e.g. preferred "sketch" and type
        // "3dsketch"; an empty preference or type scores 0, leaving size and order to decide.
        return (t == preferredLower || t.Contains(preferredLower) || preferredLower.Contains(t)) ? 1 : 0;
    }

    // The calling tool gets the candidates, not a closed door: TypeName/FeaturePid/Order/SizeMm per candidate,
    // most-likely-first, with an exact retry sentence.
    internal static OperationResult BuildAmbiguityFailure(string requestedFeature, IReadOnlyList<AmbiguousFeatureCandidate> ranked)
    {
        // The listing goes into the message text; the detail list is attached under
        // CandidatesDetailKey for a machine-readable retry.
        var (listing, detail) = DescribeCandidates(ranked);
        return OperationResult.TargetFailure("TARGET_AMBIGUOUS",
            $"Target feature name '{requestedFeature}' resolves to {ranked.Count} features, ranked most-likely first " +
            $"{listing}. Do not guess which one is intended.",
            PickACandidateResolution)
            .WithDetail(CandidatesDetailKey, detail);
    }

    internal static OperationResult UnknownFeaturePidFailure(string requestedFeature, IReadOnlyList<AmbiguousFeatureCandidate> ranked)
    {
        var (listing, detail) = DescribeCandidates(ranked);
        // A featurePid that matches none of the same-named features is reported as stale, with the
        // same candidate listing as an ambiguity.
        return OperationResult.TargetFailure("TARGET_STALE",
            $"The featurePid supplied is not one of the {ranked.Count} features named '{requestedFeature}' in this " +
            $"document {listing}. It was captured against a different feature or a different document state.",
            PickACandidateResolution)
            .WithDetail(CandidatesDetailKey, detail);
    }

    // Five, and they are the five most likely (ranking above). The count of candidates not listed is stated.
    const int MaxNamedFeatureCandidates = 5;

    const string PickACandidateResolution =
        "Re-call this same tool with featurePid set to the featurePid of the one you mean from `candidates` on " +
        "this result, copied exactly. To see what each candidate is before choosing, call " +
        "get_feature_details(pids=[...]) with those featurePids.";

    static (string Listing, List<object> Detail) DescribeCandidates(IReadOnlyList<AmbiguousFeatureCandidate> ranked)
    {
        // With seven ranked candidates, five are described and the listing ends "; +2 more not
        // listed"; index is the rank position, while order is the walk position.
        var shown = ranked.Take(MaxNamedFeatureCandidates).ToList();
        var parts = new List<string>(shown.Count);
        var detail = new List<object>(shown.Count);
        for (var i = 0; i < shown.Count; i++)
        {
            var c = shown[i];
            // A blank type reads as "feature", and a missing pid is flagged because that candidate
            // cannot be pinned; size appears with no decimals here and one decimal in the detail.
            parts.Add($"#{i} {(string.IsNullOrEmpty(c.TypeName) ? "feature" : c.TypeName)}"
                + (c.SizeMm is { } s ? FormattableString.Invariant($" ~{s:F0}mm") : "")
                + (c.FeaturePid is null ? " (no featurePid)" : ""));
            detail.Add(new
            {
                index = i,
                featurePid = c.FeaturePid,
                type = c.TypeName,
                order = c.Order,
                sizeMm = c.SizeMm is { } mm ? Math.Round(mm, 1) : (double?)null,
            });
        }
        var more = ranked.Count - shown.Count;
        var tail = more > 0 ? $"; +{more} more not listed" : "";
        return ("[" + string.Join("; ", parts) + tail + "]", detail);
    }

    public const string CandidatesDetailKey = "candidates";

    static IReadOnlyList<AmbiguousFeatureCandidate> BuildRankedCandidates(
        IModelDoc2 doc, List<IFeature> matches, string? preferredType)
    {
        var features = new List<AmbiguousFeatureCandidate>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            var feature = matches[i];
            features.Add(new AmbiguousFeatureCandidate(
                SafeFeatureType(feature),
                BodyTopologyHelper.TryGetEntityPid(doc, feature),
                i,
                TryFeatureSizeMm(feature)));
        }
        return RankFeatureCandidates(features, preferredType);
    }

    /// <summary>
    /// Returns the largest axis extent of the union of all face boxes, in millimetres. Example: x
    /// 0–0.04, y 0–0.01 and z 0–0.02 give 40. Null when there are no faces, no usable box, or a
    /// throw.
    /// </summary>
    static double? TryFeatureSizeMm(IFeature feature)
    {
        try
        {
            if (feature.GetFaces() is not object[] faces || faces.Length == 0) return null;
            var minX = double.MaxValue; var minY = double.MaxValue; var minZ = double.MaxValue;
            var maxX = double.MinValue; var maxY = double.MinValue; var maxZ = double.MinValue;
            var measured = false;
            foreach (var raw in faces)
            {
                // Faces without a six-value box are skipped; measured records whether any face
                // contributed.
                if (raw is not IFace2 face || face.GetBox() is not double[] box || box.Length < 6) continue;
                measured = true;
                minX = Math.Min(minX, box[0]); minY = Math.Min(minY, box[1]); minZ = Math.Min(minZ, box[2]);
                maxX = Math.Max(maxX, box[3]); maxY = Math.Max(maxY, box[4]); maxZ = Math.Max(maxZ, box[5]);
            }
            if (!measured) return null;
            return Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)) * 1000.0;
        }
        catch
        {
            return null;
        }
    }

    // A clear, non-ambiguous near-miss only: the nearest other feature name within edit distance 2 that is
    // not tied with the next one, does not differ only in digits, and names exactly one feature.
    static bool TryUniqueFuzzyName(IModelDoc2 doc, string requested, out string corrected, out List<IFeature> matches)
    {
        // Names equal to the request are excluded and duplicates removed, ignoring case, so the
        // request cannot correct to itself.
        corrected = "";
        matches = [];
        var names = CollectFeatureNames(doc)
            .Where(n => !string.Equals(n, requested, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Takes up to three names within edit distance 2 and treats close[0] as the nearest.
        var close = FeatureNameSuggestions.NearestWithDistance(requested, names, maxDistance: 2, max: 3);
        if (close.Count == 0) return false;
        // Two names tied at the best distance make the correction ambiguous, so it is refused.
        if (close.Count > 1 && close[1].Distance == close[0].Distance) return false;
        // A request that differs from its nearest name only in digits is refused rather than
        // retargeted.
        if (FeatureNameSuggestions.DiffersOnlyInDigits(requested, close[0].Name)) return false;
        var found = FindFeatures(doc, close[0].Name);
        // The corrected name must match exactly one feature, counting sub-features, or the
        // correction is refused.
        if (found.Count != 1) return false;
        corrected = close[0].Name;
        matches = found;
        return true;
    }
}
