using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

public sealed record RequestedAssembly
{
    [JsonPropertyName("partScope")]
    public string? PartScope { get; init; }

    [JsonPropertyName("namedParts")]
    public List<string>? NamedParts { get; init; }

    [JsonPropertyName("partTypes")]
    public List<string>? PartTypes { get; init; }

    [JsonPropertyName("excludePurchasedHardware")]
    public bool? ExcludePurchasedHardware { get; init; }

    [JsonPropertyName("scopeSaid")]
    public string? ScopeSaid { get; init; }

    /// <summary>
    /// True only when the user narrowed which parts get drawn: any scope but assembly_only, a
    /// non-empty name or type list, or excluding purchased hardware set to true. An empty list and
    /// a false exclusion count as no choice.
    /// </summary>
    [JsonIgnore]
    public bool ChoosesParts =>
        (PartScope is not null && !AssemblyPartScopes.Is(PartScope, AssemblyPartScopes.AssemblyOnly))
        || NamedParts is { Count: > 0 }
        || PartTypes is { Count: > 0 }
        || ExcludePurchasedHardware == true;

    /// <summary>
    /// Clears every part-choosing field together, ScopeSaid included, so no stray said-words
    /// outlive the choice they backed. Bom, BomSaid, Balloons and Exploded are kept.
    /// </summary>
    public RequestedAssembly WithoutThePartChoice() =>
        this with
        {
            PartScope = null,
            NamedParts = null,
            PartTypes = null,
            ExcludePurchasedHardware = null,
            ScopeSaid = null,
        };

    /// <summary>
    /// Only BomSaid is passed through UserWords.Heard with the user's words; Bom itself is left as
    /// given.
    /// </summary>
    public RequestedAssembly HeardIn(string? userWords) => this with
    {
        BomSaid = UserWords.Heard(BomSaid, userWords),
    };

    [JsonPropertyName("bom")]
    public string? Bom { get; init; }

    /// <summary>The part of the user's words naming the BOM kind, exactly.</summary>
    [JsonPropertyName("bomSaid")]
    public string? BomSaid { get; init; }

    [JsonPropertyName("balloons")]
    public bool? Balloons { get; init; }

    [JsonPropertyName("exploded")]
    public bool? Exploded { get; init; }
}

public static class SectionAxes
{
    public const string Horizontal = "horizontal";
    public const string Vertical = "vertical";

    public static readonly IReadOnlyList<string> All = [Horizontal, Vertical];

    /// <summary>
    /// Three-way result: true for vertical, false for horizontal, null for a null axis or any other
    /// word. Surrounding spaces and letter case are ignored, so " Vertical " gives true.
    /// </summary>
    public static bool? IsVertical(string? axis) =>
        axis is null
            ? null
            : string.Equals(axis.Trim(), Vertical, StringComparison.OrdinalIgnoreCase)
                ? true
                : string.Equals(axis.Trim(), Horizontal, StringComparison.OrdinalIgnoreCase)
                    ? false
                    : null;
}

/// <summary>
/// The material condition modifier in a feature control frame: <c>mmc</c> for
/// maximum material condition, <c>lmc</c> for least material condition, and
/// <c>rfs</c> for regardless of feature size.
/// </summary>
public static class MaterialConditions
{
    public const string Mmc = "mmc";
    public const string Lmc = "lmc";
    public const string Rfs = "rfs";

    public static readonly IReadOnlyList<string> All = [Mmc, Lmc, Rfs];
}

/// <summary>
/// What of the model the user asked to be drawn.
/// </summary>
public static class AssemblyPartScopes
{
    public const string AssemblyOnly = "assembly_only";
    public const string AssemblyAndAllParts = "assembly_and_all_parts";
    public const string NamedParts = "named_parts";
    public const string Referenced = "referenced";

    public static readonly IReadOnlyList<string> All =
        [AssemblyOnly, AssemblyAndAllParts, NamedParts, Referenced];

    /// <summary>
    /// Trims the value and compares without case, so "Named_Parts " matches NamedParts; a null
    /// value never matches.
    /// </summary>
    public static bool Is(string? value, string expected) =>
        value is not null && string.Equals(value.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a scope asks for any part's own drawing.
    /// </summary>
    public static bool DrawsParts(string? scope) =>
        Is(scope, AssemblyAndAllParts) || Is(scope, NamedParts) || Is(scope, Referenced);
}

/// <summary>
/// Names of the geometric characteristics, as written on the feature control frame.
/// </summary>
public static class GeometricCharacteristics
{
    public const string Position = "position";
    public const string Flatness = "flatness";
    public const string Straightness = "straightness";
    public const string Circularity = "circularity";
    public const string Cylindricity = "cylindricity";
    public const string Perpendicularity = "perpendicularity";
    public const string Parallelism = "parallelism";
    public const string Angularity = "angularity";
    public const string Concentricity = "concentricity";
    public const string Symmetry = "symmetry";
    public const string ProfileOfALine = "profile_of_a_line";
    public const string ProfileOfASurface = "profile_of_a_surface";
    public const string CircularRunout = "circular_runout";
    public const string TotalRunout = "total_runout";

    public static readonly IReadOnlyList<string> All =
    [
        Position, Flatness, Straightness, Circularity, Cylindricity,
        Perpendicularity, Parallelism, Angularity, Concentricity, Symmetry,
        ProfileOfALine, ProfileOfASurface, CircularRunout, TotalRunout,
    ];

    /// <summary>
    /// Known only if the trimmed value equals one of All, ignoring case; null is never known.
    /// </summary>
    public static bool IsKnown(string? value) =>
        value is not null && All.Any(c =>
            string.Equals(c, value.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// What kind of bill of material the user asked for, where they said one:
/// <c>none</c> when they asked for no parts list at all, <c>parts_only</c> for one
/// with no assembly rows, otherwise the indented or top-level rows of
/// <see cref="BomKinds"/>. Left out, the tool sends no <c>bom</c>, and the
/// drawing's reference decides instead.
///
/// <para>
/// The kind is the user's to name: the agent must never choose one.
/// </para>
/// </summary>
public static class BomKinds
{
    /// <summary>
    /// Same text as the JSON name of RequestedAssembly.BomSaid.
    /// </summary>
    public const string Said = "bomSaid";

    public const string Means =
        "The parts-list kind the user named, or none when they asked for no parts list. Leave it out when the kind is your own choice: the reference or the standard decides it.";

    /// <summary>
    /// Per this text, a kind in bom is not applied without the user's words in bomSaid.
    /// </summary>
    public const string SaidMeans =
        "The user's own words, copied exactly in their language, that named the "
        + "parts-list kind: 'with an indented BOM', 'top-level parts list only'. "
        + "Without these words a kind in `bom` is not applied.";

    public const string None = "none";
    public const string PartsOnly = "parts_only";
    public const string TopLevel = "top_level";
    public const string Indented = "indented";

    public static readonly IReadOnlyList<string> All = [None, PartsOnly, TopLevel, Indented];

    public static bool Is(string? value, string expected) =>
        value is not null && string.Equals(value.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>The words for an asked-for parts-list kind.</summary>
    public static string Words(string? kind) =>
        Is(kind, PartsOnly) ? "parts-only" : Is(kind, Indented) ? Indented : "top-level";
}
