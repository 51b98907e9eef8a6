namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Maps SolidWorks feature type names to <see cref="HoleEditStrategy"/>.
/// Pure helper: no COM, no Modeling dependency.
/// </summary>
public static class HoleStrategyClassifier
{
    /// <summary>
    /// Order matters: hole wizard and simple hole are tested before the family heuristics, because
    /// a name holding "Cut" or "Boss" would otherwise fall into those broader checks.
    /// </summary>
    public static HoleEditStrategy Classify(HoleStrategyEvidence evidence)
    {
        // Seed problems win over any type evidence, so a missing or ambiguous seed is never
        // classified even if its type would match.
        if (evidence.SeedMissing || evidence.SeedWalkAmbiguous)
            return HoleEditStrategy.Unsupported;

        // A null type becomes empty, which matches no family and falls through to the full-circle
        // and dimension check.
        var t = evidence.SeedFeatureType ?? "";
        if (IsHoleWizard(t))
            return HoleEditStrategy.HoleWizard;
        if (evidence.IsSimpleHoleDefinition || IsSimpleHoleType(t))
            return HoleEditStrategy.SimpleHole;
        if (IsRevolveCut(t))
            return HoleEditStrategy.RevolveRadialDim;

        // Bore owner heuristics (boss / extrude): only when the bore is visible.
        if (IsBossFamily(t) || IsNonCutExtrude(t))
        {
            // A boss or non-cut extrude only counts when a driving dimension matches the bore
            // radius; full circles alone are not enough here.
            if (!evidence.HasRadiusMatchingDrivingDims)
                return HoleEditStrategy.Unsupported;
            return HoleEditStrategy.CircleSketch;
        }

        // Cut Extrude / unknown with no levers.
        if (!evidence.HasFullCircles && !evidence.HasRadiusMatchingDrivingDims)
            return HoleEditStrategy.Unsupported;

        // Cut extrudes and unknown types reach this with at least one lever, either a full circle
        // or a matching dimension.
        return HoleEditStrategy.CircleSketch;
    }

    /// <summary>
    /// "Extrusion" also satisfies IsCutExtrudeFamily, but Classify tests this family first, so a
    /// plain Extrusion goes through the boss and extrude branch.
    /// </summary>
    public static bool IsNonCutExtrude(string typeName) =>
        Equals(typeName, "Extrusion")
        || Equals(typeName, "Sweep")
        || Equals(typeName, "SweepCut") // cut path, but still circle-sketch edits
        || (typeName != null
            && typeName.IndexOf("Thin", StringComparison.OrdinalIgnoreCase) >= 0
            && !IsCutExtrudeFamily(typeName)
            && !IsRevolveCut(typeName));

    /// <summary>
    /// Structured reason when no lever is found. Never a dump of parameter/hole dicts.
    /// </summary>
    public static string DescribeUnsupported(HoleStrategyEvidence evidence)
    {
        // Checks run in the same order as Classify, so the reason given matches the rule that
        // rejected the bore.
        if (evidence.SeedMissing)
            return "No feature owns this bore (imported or history-less body).";
        if (evidence.SeedWalkAmbiguous)
            return "Multiple upstream seeds match this bore; pick one face or name the seed feature.";

        var t = evidence.SeedFeatureType ?? "unknown";
        if (IsBossFamily(t))
            return "'" + t + "' owns a bore face but has no circle/dimension diameter lever — the hole size lives on a cut or hole feature.";
        if (IsCutExtrudeFamily(t))
            return "'" + t + "' cuts this bore from a profile with no full circle and no radial or diameter dimension, " +
                   "so there is no single size to change. The bore is sketched from lines and linear dimensions; " +
                   "move those with sketch_set_dimension, or replace the profile.";
        return "No parametric diameter lever found on seed type '" + t + "'.";
    }

    public static bool IsHoleWizard(string typeName) =>
        Equals(typeName, "HoleWzd") || Equals(typeName, "WizardHole");

    public static bool IsSimpleHoleType(string typeName) =>
        Equals(typeName, "SketchHole") || Equals(typeName, "SimpleHole");

    /// <summary>
    /// "RevolveCut" or "Cut-Revolve" match through the substring test, while "Revolve" alone or a
    /// boss revolve do not.
    /// </summary>
    public static bool IsRevolveCut(string typeName) =>
        Equals(typeName, "CutRevolve")
        || Equals(typeName, "RevCut")
        // Display name forms seen on typed seeds; reject base Revolve.
        || (typeName != null
            && typeName.IndexOf("Revolve", StringComparison.OrdinalIgnoreCase) >= 0
            && typeName.IndexOf("Cut", StringComparison.OrdinalIgnoreCase) >= 0
            && typeName.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) < 0);

    /// <summary>
    /// Type OR name — a cut-revolve seed may carry a plain type with a
    /// "Cut-Revolve" or "Cut Revolve" display name.
    /// </summary>
    public static bool IsRevolveCutSeed(string typeName, string featureName) =>
        IsRevolveCut(typeName)
        || (featureName != null
            && (featureName.IndexOf("Cut-Revolve", StringComparison.OrdinalIgnoreCase) >= 0
                || featureName.IndexOf("Cut Revolve", StringComparison.OrdinalIgnoreCase) >= 0));

    /// <summary>
    /// The substring fallback excludes revolve cuts and seed-walk types, so those keep their own
    /// handling.
    /// </summary>
    public static bool IsCutExtrudeFamily(string typeName) =>
        Equals(typeName, "Cut")
        || Equals(typeName, "CutExtrude")
        || Equals(typeName, "ICE")
        // Some sessions report cut features as generic "Extrusion".
        || Equals(typeName, "Extrusion")
        // Any other cut that needs no seed walk.
        || (typeName != null
            && typeName.IndexOf("Cut", StringComparison.OrdinalIgnoreCase) >= 0
            && !IsRevolveCut(typeName)
            && !HoleSeedKinds.NeedsSeedWalk(typeName));

    /// <summary>
    /// A revolve cut that also contains "Boss" is already rejected by IsRevolveCut, so this
    /// exclusion only guards against future changes to that method.
    /// </summary>
    public static bool IsBossFamily(string typeName) =>
        Equals(typeName, "Boss")
        || Equals(typeName, "BossExtrude")
        || (typeName != null
            && typeName.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0
            && !IsRevolveCut(typeName));

    /// <summary>
    /// Hides object.Equals inside this class, so every type comparison ignores case and treats null
    /// as unequal to any literal.
    /// </summary>
    private static bool Equals(string typeName, string expected) =>
        string.Equals(typeName, expected, StringComparison.OrdinalIgnoreCase);
}
