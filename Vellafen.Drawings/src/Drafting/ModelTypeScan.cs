using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Drafting;

/// <summary>What the feature tree holds, read from the open document: the walk of its
/// features, its configurations, its components and the document's own declarations about
/// itself.</summary>
public sealed class ModelTypeScan
{
    [JsonPropertyName("model")]
    public string Model { get; set; } = "";
    [JsonPropertyName("docType")]
    public string DocType { get; set; } = "part";
    [JsonPropertyName("features")]
    public FeatureWalk Features { get; set; } = new();
    [JsonPropertyName("configurations")]
    public List<string> Configurations { get; set; } = new();
    /// <summary>The document's own word for what it is (<c>IModelDoc2::IsWeldment</c>).</summary>
    [JsonPropertyName("isWeldment")]
    public bool? IsWeldment { get; set; }
    /// <summary>Whether the walk of the assembly's components stopped at its cap.</summary>
    [JsonPropertyName("componentsReachedCap")]
    public bool ComponentsReachedCap { get; set; }
    /// <summary>Whether the document holds a <c>Sheet Metal</c> folder. False is a known
    /// answer; unread is null.</summary>
    [JsonPropertyName("sheetMetalFolder")]
    public bool? SheetMetalFolder { get; set; }
    /// <summary>Whether the document holds a flat pattern. False is a known answer; unread is
    /// null.</summary>
    [JsonPropertyName("flatPatternFolder")]
    public bool? FlatPatternFolder { get; set; }

    /// <summary>Whether the part is made from a sheet: true when a sheet metal feature, the
    /// sheet metal folder or a flat pattern says so; false only when the features were read
    /// whole and both folders are known absent; otherwise null. The features are read whole
    /// when nothing went unread, the walk did not reach its cap and it named at least one
    /// feature type.</summary>
    [JsonIgnore]
    public bool? HoldsAFlatPattern
    {
        get
        {
            // Any single positive sign settles the answer, even when the walk was partial or
            // stopped at its cap.
            if (SheetMetalFolder is true || FlatPatternFolder is true ||
                Features.TypeNames.Any(ModelFeatureTypes.IsSheetMetal))
            {
                return true;
            }

            // A missing folder means nothing unless the whole tree was read; a null folder, a
            // capped walk or anything unread leaves the answer unknown.
            return ReadWhole && SheetMetalFolder is false && FlatPatternFolder is false
                ? false
                : null;
        }
    }

    /// <summary>
    /// A walk that named no feature types counts as unread rather than as an empty tree, so an
    /// empty scan never yields false.
    /// </summary>
    private bool ReadWhole =>
        Unread.Count == 0 && Features.Unread.Count == 0 &&
        !Features.ReachedCap && Features.TypeNames.Count > 0;

    /// <summary>What could not be read, surfaced rather than hidden.</summary>
    [JsonPropertyName("unread")]
    public List<string> Unread { get; set; } = new();

    /// <summary>Every component of an assembly, read at walk time.</summary>
    [JsonPropertyName("components")]
    public List<ComponentTypeScan> Components { get; set; } = new();
}

/// <summary>One component's own declarations — what its own tree holds; fields are null where
/// its part could not be opened, and say so in <see cref="Unread"/>.</summary>
public sealed class ComponentTypeScan
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    /// <summary>The document's own word for what it is — a <c>.SLDPRT</c> that is a weldment.</summary>
    [JsonPropertyName("isWeldment")]
    public bool? IsWeldment { get; set; }
    /// <summary>In Lightweight display state: its model space has no data.</summary>
    [JsonPropertyName("lightweight")]
    public bool Lightweight { get; set; }
    [JsonPropertyName("features")]
    public FeatureWalk? Features { get; set; }
    [JsonPropertyName("unread")]
    public List<string> Unread { get; set; } = new();
}

/// <summary>What one walk of a feature tree read.</summary>
public sealed class FeatureWalk
{
    [JsonPropertyName("weldBeads")]
    public int WeldBeads { get; set; }
    /// <summary>Whether the walk stopped at its cap.</summary>
    [JsonPropertyName("reachedCap")]
    public bool ReachedCap { get; set; }
    [JsonPropertyName("mirrorSource")]
    public string? MirrorSource { get; set; }
    /// <summary>The type names of the features walked.</summary>
    [JsonPropertyName("typeNames")]
    public List<string> TypeNames { get; set; } = new();
    [JsonPropertyName("unread")]
    public List<string> Unread { get; set; } = new();
}
