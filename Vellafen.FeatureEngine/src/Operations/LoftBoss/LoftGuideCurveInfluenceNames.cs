using System.Collections.Generic;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>
/// The canonical guide-curve-influence words — one table for the
/// normalizer readback and the options-refusal "accepted" list.
/// </summary>
public static class LoftGuideCurveInfluenceNames
{
    /// <summary>
    /// Aliases here are case-insensitive, so "TONEXTEDGE" matches; "global" has only one spelling.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LoftGuideCurveInfluence> ByName =
        new Dictionary<string, LoftGuideCurveInfluence>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["toNextGuide"] = LoftGuideCurveInfluence.ToNextGuide,
            ["to_next_guide"] = LoftGuideCurveInfluence.ToNextGuide,
            ["toNextSharpEdge"] = LoftGuideCurveInfluence.ToNextSharpEdge,
            ["to_next_sharp_edge"] = LoftGuideCurveInfluence.ToNextSharpEdge,
            ["toNextEdge"] = LoftGuideCurveInfluence.ToNextEdge,
            ["to_next_edge"] = LoftGuideCurveInfluence.ToNextEdge,
            ["global"] = LoftGuideCurveInfluence.Global,
        };

    /// <summary>The canonical words.</summary>
    public static IReadOnlyList<string> Accepted { get; } =
        new[] { "toNextGuide", "toNextSharpEdge", "toNextEdge", "global" };

    /// <summary>Reads a word, or null for an unrecognized word.</summary>
    public static LoftGuideCurveInfluence? Read(string? name)
    {
        // Null means refusal by the caller, never a silent default, since the normalizer records
        // it as an unmapped choice.
        return string.IsNullOrWhiteSpace(name) || !ByName.TryGetValue(name.Trim(), out var value)
            ? null
            : value;
    }
}
