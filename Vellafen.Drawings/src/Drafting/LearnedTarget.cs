using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// What a learned habit refers to — a component, a feature or a feature type — read from the
/// habit rules' JSON either as an object carrying those fields or as a bare component name.
/// </summary>
public readonly record struct LearnedTarget(
    string? Component,
    string? Feature,
    string? FeatureType,
    string? Resolves = null)
{
    /// <summary>Whether the target names anything at all.</summary>
    public bool Names => Component is { Length: > 0 } || Feature is { Length: > 0 } || FeatureType is { Length: > 0 };

    /// <summary>
    /// Whether the target is the part itself: a named component that resolves as a component.
    /// </summary>
    public bool NamesThePart => Component is { Length: > 0 } && string.Equals(Resolves, "component", StringComparison.Ordinal);

    /// <summary>
    /// When several names are set, the component is preferred over the feature, and the feature
    /// over the feature type.
    /// </summary>
    public string Describe() => Component ?? Feature ?? FeatureType ?? "nothing";

    public static LearnedTarget Read(JsonNode? node) => node switch
    {
        JsonObject target => new LearnedTarget(RuleValue.Text(target["component"]),
            RuleValue.Text(target["feature"]), RuleValue.Text(target["featureType"]), RuleValue.Text(target["resolves"])),
        JsonValue name when name.TryGetValue<string>(out var text) => new LearnedTarget(text, null, null, "component"),
        _ => default,
    };
}
