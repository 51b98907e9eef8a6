namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Maps concrete host signals onto the small engine-side accounting vocabulary.
/// This deliberately records the capability a completed action <em>exercised</em>; the
/// model interprets what that action means for the user's requested feature.
/// </summary>
public static class PlanCapabilityVocabulary
{
    /// <summary>
    /// A blank or unregistered tool name maps to None, which never agrees with or contradicts
    /// anything.
    /// </summary>
    public static PlanCapability OfTool(string? toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName)) return PlanCapability.None;
        return AgentToolRegistry.Find(toolName)?.PlanCapabilities ?? PlanCapability.None;
    }

    /// <summary>
    /// A resumed saved document contributes concrete feature types rather than a
    /// tool claim. Only feature types with a known authoring tool are mapped; any
    /// other type yields no capability.
    /// </summary>
    public static PlanCapability OfFeatureType(string? featureType)
    {
        // Keys match ordinally, so a feature type that differs only in case maps to None.
        return featureType != null && AuthoringToolByFeatureType.TryGetValue(featureType, out var tool)
            ? OfTool(tool)
            : PlanCapability.None;
    }

    /// <summary>
    /// Several feature types share one authoring tool, for example both "Extrusion" and "Boss" map
    /// to boss extrude.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AuthoringToolByFeatureType =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ProfileFeature"] = "create_sketch",
            ["3DProfileFeature"] = "create_3d_sketch",
            ["Extrusion"] = "create_boss_extrude", ["Boss"] = "create_boss_extrude",
            ["ICE"] = "create_cut_extrude", ["Cut"] = "create_cut_extrude",
            ["Revolution"] = "create_revolve_boss", ["RevCut"] = "create_revolve_cut",
            ["Sweep"] = "create_sweep", ["SweepCut"] = "create_swept_cut",
            ["Blend"] = "create_loft", ["BlendCut"] = "create_lofted_cut",
            ["Fillet"] = "create_fillet", ["Chamfer"] = "create_chamfer",
            ["Shell"] = "create_shell", ["HoleWzd"] = "create_hole_wizard",
            ["LPattern"] = "create_linear_pattern", ["CirPattern"] = "create_circular_pattern",
            ["MirrorPattern"] = "create_mirror_feature", ["MirrorSolid"] = "create_mirror_feature",
            ["Draft"] = "create_draft", ["Rib"] = "create_rib",
        };

    /// <summary>Whether a completed host action had the capability the model expected the step to use.</summary>
    public static bool Agree(PlanCapability expected, PlanCapability actual) =>
        expected != PlanCapability.None && actual != PlanCapability.None && (expected & actual) != 0;

    /// <summary>
    /// Whether an action contradicts the declared expectation. An action that exercised
    /// Pattern is never called a contradiction.
    /// </summary>
    public static bool Contradict(PlanCapability expected, PlanCapability actual) =>
        expected != PlanCapability.None && actual != PlanCapability.None &&
        (actual & PlanCapability.Pattern) == 0 && (expected & actual) == 0;

    /// <summary>Which builder actions are plan-relevant enough to feed model-authored accounting.</summary>
    public static bool CreditsPlanProgress(string? toolName) => OfTool(toolName) != PlanCapability.None;
}
