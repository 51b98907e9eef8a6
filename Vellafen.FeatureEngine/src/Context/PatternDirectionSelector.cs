using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Resolves reference-geometry directions (X/Y/Z, "X Axis", "Right Plane", …) for linear and
/// curve-driven patterns. SolidWorks requires the second direction seed to be an actual model
/// <b>axis</b>; selecting a datum plane or sketch line by name fails with eSelectionInvalid.
/// For X/Y/Z and standard plane aliases, creates the missing axis feature on demand via
/// <c>InsertAxis2</c> (reusing an existing axis when one is already present). Custom plane names
/// still try plane/sketch lookup but cannot be auto-replaced by an axis.
/// </summary>
public static class PatternDirectionSelector
{
    /// <summary>
    /// Try the axis-first selection chain for a linear/curve pattern direction.
    /// Axis types are tried first so AddAxis-style requests select an axis, not a plane.
    /// </summary>
    public static bool TrySelectLinearDirection(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string refName,
        int mark,
        bool append)
    {
        // A blank name selects nothing and creates nothing.
        if (string.IsNullOrWhiteSpace(refName)) return false;

        string[] axisTypes = { "AXIS", "EDGE" };
        string[] broadTypes = { "AXIS", "EDGE", "PLANE", "REFPLANE", "FACE" };
        // Names that resolve to X, Y or Z (including standard plane names) take the axis-first
        // path, so an existing axis wins over a plane of the same alias.
        var isAxisRequest = ResolveAxisLetter(refName) is not null;

        if (isAxisRequest)
        {
            // Existing axes and edges come first; creating an axis is the fallback only when none
            // is selectable.
            if (TrySelectFromCandidates(topDoc, targetDoc, component, refName, mark, append, axisTypes))
                return true;
            if (TryCreateAndSelectDefaultAxis(topDoc, targetDoc, component, refName, mark, append))
                return true;
        }

        // Planes and faces are tried only after axis creation failed.
        if (TrySelectFromCandidates(topDoc, targetDoc, component, refName, mark, append, broadTypes))
            return true;

        // For non-axis names this call always returns false, because axis creation needs an axis
        // letter.
        if (!isAxisRequest && TryCreateAndSelectDefaultAxis(topDoc, targetDoc, component, refName, mark, append))
            return true;

        return false;
    }

    /// <summary>
    /// Axis-only chain for circular-pattern rotation axis. Prefer real axes; do not fall back
    /// to planes or sketch lines (SolidWorks rejects them as rotation axes).
    /// </summary>
    public static bool TrySelectRotationAxis(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string refName,
        int mark,
        bool append)
    {
        if (string.IsNullOrWhiteSpace(refName)) return false;

        string[] axisTypes = { "AXIS", "EDGE" };
        if (TrySelectFromCandidates(topDoc, targetDoc, component, refName, mark, append, axisTypes))
            return true;

        // Rotation never falls back to planes; it either finds an axis or edge, or builds one from
        // two datum planes.
        return TryCreateAndSelectDefaultAxis(topDoc, targetDoc, component, refName, mark, append);
    }

    /// <summary>
    /// Selection-name permutations for a directional reference − raw name plus component- and
    /// target-doc-qualified variants so both ModelDoc2.SelectByID2 and FeatureManager selection
    /// paths succeed for real datum geometry.
    /// </summary>
    public static IReadOnlyList<string> BuildCandidateNames(
        string refName,
        IModelDoc2? targetDoc,
        IComponent2? component)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();

        var trimmed = refName.Trim();
        // Only single letters are expanded here; "X Axis" and similar spellings pass through
        // unchanged.
        var canonical = trimmed switch
        {
            "X" or "x" => "X Axis",
            "Y" or "y" => "Y Axis",
            "Z" or "z" => "Z Axis",
            _ => trimmed
        };

        var baseNames = new List<string>();
        void addBase(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var normalized = name.Trim();
            if (!baseNames.Contains(normalized)) baseNames.Add(normalized);
        }

        // Order of baseNames sets try order: the canonical form first, then the raw text, then
        // derived plane names.
        addBase(canonical);
        addBase(trimmed);

        // "X-Axis" → "X Axis" variants.
        var hyphenStripped = canonical.Replace("-", " ").Trim();
        if (!string.Equals(hyphenStripped, canonical, StringComparison.OrdinalIgnoreCase))
            addBase(hyphenStripped);

        addBase(NormalizeStandardPlaneName(trimmed));

        // "along X" / "x direction" aliases map onto the standard datum planes so InsertAxis2
        // and pattern-direction chains see a concrete plane ref when no axis exists yet.
        var directionDatum = MapDirectionAliasToStandardPlane(trimmed);
        addBase(directionDatum);

        var axisLetter = ResolveAxisLetter(trimmed);
        // An axis letter also adds the plane whose normal is that axis, so a plane lookup has
        // something to try when no axis exists.
        if (axisLetter is not null)
            addBase(DefaultPlaneForAxisLetter(axisLetter));

        // SolidWorks FeatureManager features in a referenced part doc need "Name@Part" lookups
        // (for example "Right Plane@Base_Plate"). Prefer the target document title over
        // AdditionalInfo, which can resolve on the part doc but fail on the top-doc SelectByID2 path.
        if (component is not null)
        {
            // With a component, scoped names come before bare names, so a same-spelled top-level
            // entity isn't picked first.
            foreach (var baseName in baseNames)
            {
                AddCandidate(ComponentFeatureName.Qualify(baseName, component));
                AddCandidate(QualifyWithPartTitle(baseName, targetDoc));
            }

            foreach (var baseName in baseNames)
                AddCandidate(baseName);
        }
        else
        {
            foreach (var baseName in baseNames)
                AddCandidate(baseName);

            foreach (var baseName in baseNames)
                AddCandidate(QualifyWithPartTitle(baseName, targetDoc));
        }

        return result;

        void AddCandidate(string? candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return;
            var normalized = candidate.Trim();
            // Trimmed, ordinally unique names only; the first occurrence keeps its position.
            if (seen.Add(normalized)) result.Add(normalized);
        }
    }

    /// <summary>Map X/Y/Z or datum phrases to a model axis letter (X/Y/Z), or null for user features.</summary>
    public static string? ResolveAxisLetter(string refName)
    {
        if (string.IsNullOrWhiteSpace(refName)) return null;

        // Matching is case-sensitive for the listed spellings; anything else falls through to
        // standard-plane mapping.
        return refName.Trim() switch
        {
            "X" or "x" => "X",
            "Y" or "y" => "Y",
            "Z" or "z" => "Z",
            "X Axis" or "X-Axis" or "x axis" => "X",
            "Y Axis" or "Y-Axis" or "y axis" => "Y",
            "Z Axis" or "Z-Axis" or "z axis" => "Z",
            _ => MapStandardPlaneToAxisLetter(NormalizeStandardPlaneName(refName))
        };
    }

    /// <summary>Normalize standard datum-plane names to SolidWorks' localized "X Plane" form.</summary>
    public static string? NormalizeStandardPlaneName(string? planeName)
    {
        return StandardPlaneNames.Normalize(planeName);
    }

    /// <summary>Map direction aliases ("along X", "x direction") to canonical datum-plane names.</summary>
    internal static string? MapDirectionAliasToStandardPlane(string refName)
    {
        return refName.Trim().ToLowerInvariant() switch
        {
            "along x" or "x direction" or "direction x" => "Right Plane",
            "along y" or "y direction" or "direction y" => "Top Plane",
            "along z" or "z direction" or "direction z" => "Front Plane",
            _ => null
        };
    }

    /// <summary>Plane name whose normal is the given world axis letter.</summary>
    public static string? DefaultPlaneForAxisLetter(string axisLetter)
    {
        return StandardPlaneNames.PlaneNormalToAxis(axisLetter);
    }

    /// <summary>Map a standard datum plane name back to the axis letter it defines.</summary>
    internal static string? MapStandardPlaneToAxisLetter(string? planeName)
    {
        return StandardPlaneNames.AxisLetterForPlane(planeName);
    }

    /// <summary>The two datum planes whose intersection forms the axis for a unit-axis letter.</summary>
    internal static (string PlaneA, string PlaneB)? DefaultPlanesForAxisLetter(string axisLetter)
    {
        return StandardPlaneNames.PlanePairForAxis(axisLetter);
    }

    private static bool TrySelectFromCandidates(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string refName,
        int mark,
        bool append,
        string[] entityTypes)
    {
        var candidates = BuildCandidateNames(refName, targetDoc, component);

        // Candidate order is outermost within a document and entity type innermost, so a better
        // name beats a broader type.
        foreach (var doc in DocsInPreferredOrder(topDoc, targetDoc, component))
        {
            foreach (var name in candidates)
            {
                foreach (var entityType in entityTypes)
                {
                    if (TrySelectByType(doc, name, entityType, mark, append))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>Documents to search for selections; currently only the top doc (FeatureManager seed context).</summary>
    private static IEnumerable<IModelDoc2> DocsInPreferredOrder(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component)
    {
        yield return topDoc;
    }

    private static bool TryCreateAndSelectDefaultAxis(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string refName,
        int mark,
        bool append)
    {
        var axisLetter = ResolveAxisLetter(refName);
        if (axisLetter is null) return false;

        var planes = DefaultPlanesForAxisLetter(axisLetter);
        // A letter with no known plane pair cannot produce an axis.
        if (planes is not var (planeA, planeB)) return false;

        // Captured only when appending, so earlier marked selections survive the ClearSelection2
        // calls needed to pick the two planes.
        var selectionSnapshot = append ? MarkedSelectionSnapshot.Capture(topDoc, SelectionFault.Log) : null;

        try
        {
            topDoc.ClearSelection2(true);

            // Resolve planes from the same doc InsertAxis2 runs in (top doc for seed edits).
            // Target part docs own their own Right Plane — not the assembly's component copy.
            var useComponentScope = component is not null && !ReferenceEquals(topDoc, targetDoc);
            var planeACandidates = useComponentScope
                ? new[] { ComponentFeatureName.Qualify(planeA, component) ?? planeA, planeA }
                : new[] { planeA };
            var planeBCandidates = useComponentScope
                ? new[] { ComponentFeatureName.Qualify(planeB, component) ?? planeB, planeB }
                : new[] { planeB };

            var selectedPlaneA = false;
            var selectedPlaneB = false;

            foreach (var candidateA in planeACandidates)
            {
                if (string.IsNullOrWhiteSpace(candidateA)) continue;
                // Plane A starts a fresh selection; plane B appends, so InsertAxis2 sees exactly
                // the two planes.
                selectedPlaneA =
                    TrySelectByType(topDoc, candidateA, "PLANE", 0, false)
                    || TrySelectByType(topDoc, candidateA, "REFPLANE", 0, false);
                if (!selectedPlaneA) continue;

                foreach (var candidateB in planeBCandidates)
                {
                    if (string.IsNullOrWhiteSpace(candidateB)) continue;
                    selectedPlaneB =
                        TrySelectByType(topDoc, candidateB, "PLANE", 0, true)
                        || TrySelectByType(topDoc, candidateB, "REFPLANE", 0, true);
                    if (selectedPlaneB) break;
                }

                if (selectedPlaneB) break;
                // If no B candidate pairs with this A, the selection is cleared before the next A
                // so stale picks don't reach InsertAxis2.
                topDoc.ClearSelection2(true);
                selectedPlaneA = false;
            }

            if (!selectedPlaneA || !selectedPlaneB)
            {
                topDoc.ClearSelection2(true);
                selectionSnapshot?.Restore();
                return false;
            }

            // Diff against the exact doc we inserted into — never announce a feature that
            // landed in a different active document than the one named.
            var guard = new FeatureCountGuard(targetDoc);
            var inserted = topDoc.InsertAxis2(false);
            // Clears the two planes so they don't stay in the selection as extra direction picks.
            topDoc.ClearSelection2(true);
            if (!inserted || !guard.FeatureWasAdded)
            {
                selectionSnapshot?.Restore();
                return false;
            }

            var axisName = guard.FindNewFeatureName();
            if (string.IsNullOrEmpty(axisName))
            {
                selectionSnapshot?.Restore();
                return false;
            }

            // Restored before selecting the axis so it is appended to the caller's earlier marks.
            selectionSnapshot?.Restore();

            // Prefer component-qualified name in assembly (pattern directions / seed contexts).
            // Scoped name first: the bare name can accidentally resolve to a plane/sketch
            // with the same spelling, which would seed a pattern from the wrong entity.
            if (useComponentScope)
            {
                var qualified = ComponentFeatureName.Qualify(axisName, component);
                if (qualified is not null
                    && TrySelectByType(topDoc, qualified, "AXIS", mark, append))
                    return true;
            }

            if (TrySelectByType(topDoc, axisName, "AXIS", mark, append))
                return true;

            // Last resort: select the feature object directly when name-based selection fails.
            var axisFeature = FindFeatureByName(targetDoc, axisName);
            if (axisFeature is not null)
            {
                try
                {
                    if (axisFeature.Select2(append, mark))
                        return true;
                }
                catch { }
            }

            return false;
        }
        catch
        {
            // Any exception leaves no partial plane selection behind, puts back the caller's earlier
            // marks, and reports failure.
            try { topDoc.ClearSelection2(true); } catch { }
            selectionSnapshot?.Restore();
            return false;
        }
    }

    private static bool TrySelectByType(IModelDoc2 doc, string name, string type, int mark, bool append)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        try
        {
            // Coordinates are zero, so selection depends on the name and type alone.
            return doc.Extension.SelectByID2(name, type, 0, 0, 0, append, mark, null, 0);
        }
        catch
        {
            return false;
        }
    }

    private static string? QualifyWithPartTitle(string baseName, IModelDoc2? targetDoc)
    {
        if (targetDoc is null || string.IsNullOrWhiteSpace(baseName)) return null;
        var title = targetDoc.GetTitle();
        if (string.IsNullOrWhiteSpace(title)) return null;
        // Produces "Name@Title" for lookups from the top document.
        return baseName + "@" + title;
    }

    private static IFeature? FindFeatureByName(IModelDoc2 doc, string name)
    {
        var f = doc.FirstFeature() as IFeature;
        while (f is not null)
        {
            // Null feature names are compared as empty strings, case-insensitively.
            if (string.Equals(f.Name ?? "", name, StringComparison.OrdinalIgnoreCase))
                return f;
            f = f.GetNextFeature() as IFeature;
        }
        return null;
    }

    /// <summary>
    /// Select a feature as circular-pattern seed by its BODYFEATURE selection name, falling back
    /// to selecting the feature object found by name.
    /// </summary>
    public static bool TrySelectSeedFeature(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string featureName,
        int mark,
        bool append)
    {
        var name = StripSwStatusPrefix(featureName);

        // The component path is taken only when the target is a separate document. It tries the
        // qualified name, then the bare name, then the feature object.
        if (component is not null && !ReferenceEquals(topDoc, targetDoc))
        {
            var qualified = ComponentFeatureName.Qualify(name, component);
            if (qualified is not null)
            {
                try
                {
                    if (topDoc.Extension.SelectByID2(qualified, "BODYFEATURE", 0, 0, 0, append, mark, null, 0))
                        return true;
                }
                catch { }
            }

            try
            {
                if (topDoc.Extension.SelectByID2(name, "BODYFEATURE", 0, 0, 0, append, mark, null, 0))
                    return true;
            }
            catch { }

            var targetFeature = FindFeatureByName(targetDoc, name);
            if (targetFeature is not null)
            {
                try
                {
                    if (targetFeature.Select2(append, mark))
                        return true;
                }
                catch { }
            }

            return false;
        }

        try
        {
            if (topDoc.Extension.SelectByID2(name, "BODYFEATURE", 0, 0, 0, append, mark, null, 0))
                return true;
        }
        catch { }

        var feature = FindFeatureByName(topDoc, name);
        if (feature is null) return false;

        try
        {
            return feature.Select2(append, mark);
        }
        catch
        {
            return false;
        }
    }

    internal static string StripSwStatusPrefix(string name) =>
        SketchTreeHelper.StripSwStatusPrefix(name);

    /// <summary>Infer world axis from a face/plane normal (absolute components).</summary>
    public static string InferRotationAxisFromNormal(double nx, double ny, double nz)
    {
        var ax = Math.Abs(nx);
        var ay = Math.Abs(ny);
        var az = Math.Abs(nz);
        // Ties go to Y, then Z; for example, normal (0.7, 0.7, 0) gives "Y". An all-zero normal
        // also returns "Y".
        if (ay >= ax && ay >= az) return "Y";
        if (az >= ax && az >= ay) return "Z";
        return "X";
    }
}
