using System.Collections.ObjectModel;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Recognises JSON operand keys that identify a profile or a tool body. Single source for the
/// spellings accepted by capability advertisement and boolean profile classification.
/// </summary>
public static class SketchProfileReference
{
    /// <summary>
    /// Includes the bare "name" key; lookups ignore case.
    /// </summary>
    internal static readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "sketchName", "sketch_name", "sketchname", "sketch", "name",
        "profile", "profileName", "profile_name"
    };

    /// <summary>Allocation-free membership probe for validation dispatch hot paths.</summary>
    public static bool IsKey(string key) => Keys.Contains(key);

    /// <summary>
    /// A copy taken once at type load, so later changes to Keys will not show up here.
    /// </summary>
    public static IReadOnlyCollection<string> EntityInputAliases { get; } = new ReadOnlyCollection<string>(Keys.ToArray());
}
