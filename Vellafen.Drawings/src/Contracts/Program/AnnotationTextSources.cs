using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Program;

// Where an attached annotation text's content comes from.
public static class AnnotationTextSources
{
    public const string ComponentName = "component_name";
    public const string ComponentDescription = "component_description";
    public const string CutListDescription = "cutlist_description";
    public const string CustomProperty = "custom_property";
    public const string FeatureName = "feature_name";
    public const string Literal = "literal";

    public static readonly IReadOnlyList<string> All =
    [
        ComponentName, ComponentDescription, CutListDescription, CustomProperty, FeatureName, Literal
    ];

    // The accepted spelling the caller's value names, or null when it is none.
    // Case and spaces never re-bind a name.
    public static string Canonical(string source)
    {
        // " Component Name " canonicalizes to "component_name"; a null source becomes empty and so
        // returns null.
        var name = (source ?? "").Trim().ToLowerInvariant().Replace(' ', '_');

        return All.Contains(name, StringComparer.Ordinal) ? name : null;
    }

    // Whether the source is read from the model rather than written by the caller: any accepted
    // source except a literal.
    public static bool NamesTheModelsOwnPart(string source) =>
        Canonical(source) is not null and not Literal;

    // Whether the source is read out of a description, a cutlist column, or a custom property,
    // rather than from a name in the model tree.
    public static bool ReadsAPropertyOfIt(string source) =>
        Canonical(source) is ComponentDescription or CutListDescription or CustomProperty;
}
