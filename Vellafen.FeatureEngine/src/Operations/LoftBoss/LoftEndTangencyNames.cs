using System.Collections.Generic;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>
/// The canonical end-tangency words — one table for the normalizer readback
/// and the options-refusal "accepted" list, so the two cannot drift.
/// </summary>
public static class LoftEndTangencyNames
{
    /// <summary>
    /// Several aliases map to one value; only the canonical words appear in Accepted, so refusals
    /// list one spelling per value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LoftEndTangency> ByName =
        new Dictionary<string, LoftEndTangency>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["none"] = LoftEndTangency.None,
            ["normalToProfile"] = LoftEndTangency.NormalToProfile,
            ["normal_to_profile"] = LoftEndTangency.NormalToProfile,
            ["normal"] = LoftEndTangency.NormalToProfile,
            ["allFaces"] = LoftEndTangency.AllFaces,
            ["all_faces"] = LoftEndTangency.AllFaces,
            ["tangentToAdjacentFaces"] = LoftEndTangency.AllFaces,
        };

    /// <summary>The canonical words.</summary>
    public static IReadOnlyList<string> Accepted { get; } =
        new[] { "none", "normalToProfile", "allFaces" };

    /// <summary>Reads a word, or null for an unrecognized word.</summary>
    public static LoftEndTangency? Read(string? name)
    {
        // Lookup is case-insensitive and trims, so " Normal " reads as NormalToProfile; blank
        // input is null and so gets refused.
        return string.IsNullOrWhiteSpace(name) || !ByName.TryGetValue(name.Trim(), out var value)
            ? null
            : value;
    }
}
