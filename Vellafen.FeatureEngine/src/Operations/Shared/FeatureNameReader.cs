using System.Collections.Frozen;
using System.Text.Json;

using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The one arrangement of feature-name
/// arguments. Resolvers derive their targeting keys from this
/// set, extended by the keys one family needs on top, and read the
/// name through <see cref="Read"/>.
/// </summary>
public static class FeatureNameReader
{
    /// <summary>
    /// The primary key naming the feature that carries the step.
    /// </summary>
    public const string DistinctiveKey = "featureName";

    /// <summary>
    /// Compared case-insensitively, so "FeatureName" and "FEATURE_NAME" also match.
    /// </summary>
    public static readonly FrozenSet<string> FeatureNameKeys =
        new[]
        {
            DistinctiveKey,
            // Agent payloads may spell the feature name key in snake_case;
            // recognize it explicitly.
            "feature_name",
            "featurename",
            "name",
            "feature",
            "targetFeature",
            "target_feature",
            "targetfeature"
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="key"/> names a feature field. For drivers that recognize their own keys before routing to the operation.</summary>
    public static bool IsKey(string key) => FeatureNameKeys.Contains(key);

    /// <summary>
    /// The canonical set plus <paramref name="alsoAccepts"/>.
    /// </summary>
    public static FrozenSet<string> Extend(params string[] alsoAccepts)
    {
        // The copy keeps the case-insensitive comparer, so an added key differing only in case
        // adds nothing.
        var keys = new HashSet<string>(FeatureNameKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var key in alsoAccepts)
            keys.Add(key);
        return keys.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// As <see cref="Extend(string[])"/>, but without any of the keys another of
    /// the step's arguments claims, so one key never names two different things.
    /// </summary>
    public static FrozenSet<string> ExtendExcept(
        string[] claimedByAnotherArgument,
        params string[] alsoAccepts)
    {
        // Removals run after extension, so a claimed key is dropped even if alsoAccepts listed it.
        var keys = new HashSet<string>(Extend(alsoAccepts), StringComparer.OrdinalIgnoreCase);
        foreach (var claimed in claimedByAnotherArgument)
            keys.Remove(claimed);
        return keys.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The named feature, trimmed — or <see langword="null"/> when the argument
    /// does not name one. The caller decides what absence means.
    /// </summary>
    public static string? Read(JsonElement value)
    {
        // Blank or whitespace-only identifiers read as absent rather than as an empty name.
        string? name = JsonScalarReader.ReadIdentifier(value);
        return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }
}
