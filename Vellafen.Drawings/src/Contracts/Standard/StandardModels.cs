using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// Document preference keys the detailing options page records and may replay: the key is
/// <c>page:option</c>. Only keys whose option part starts with a detailing, units or line-font prefix
/// are replayed onto a drawing.
/// </summary>
public static class DocumentPreferenceKeys
{
    // The separator between page and option.
    public const char KindSeparator = ':';
    // The '@'-started part of a key is an option filter.
    public const char OptionSeparator = '@';

    /// <summary>
    /// The option prefixes that replay may apply.
    /// </summary>
    private static readonly string[] ReplayedPrefixes = ["swDetailing", "swUnits", "swLineFont"];

    /// <summary>Whether a preference key's option part starts with a prefix that replay may apply.</summary>
    public static bool IsReplayed(string key)
    {
        // The prefix must start immediately after the first colon; a key without a colon is never
        // replayed.
        ArgumentNullException.ThrowIfNull(key);
        var colon = key.IndexOf(KindSeparator);
        // Prefix matching is case-sensitive, so "swdetailing..." is not replayed.
        return colon >= 0 && ReplayedPrefixes.Any(prefix => key.AsSpan(colon + 1).StartsWith(prefix, StringComparison.Ordinal));
    }
}

/// <summary>The choices offered when a drawing has no reference standard.</summary>
public static class DrawingStandardAskOptions
{
    /// <summary>Supply a reference drawing for the type.</summary>
    public const string UploadReference = "upload_reference";

    /// <summary>Go on without a standard.</summary>
    public const string Skip = "skip";

    /// <summary>The built-in defaults that need no file.</summary>
    public static readonly IReadOnlyList<string> BuiltInFamilies = ["builtin:asme", "builtin:iso"];

    /// <summary>Every choice offered for a missing reference.</summary>
    public static readonly IReadOnlyList<string> ForMissingReference =
        [UploadReference, .. BuiltInFamilies];
}

/// <summary>
/// A learning candidate: the reference file (<see cref="ModelFileName"/>), plus the artifact's metadata,
/// which is display only.
/// </summary>
public sealed class ReferenceCandidate
{
    /// <summary>The reference file name, e.g. Bend-Reference.SLDPRT.</summary>
    [JsonPropertyName("modelFileName")]
    public string ModelFileName { get; set; }

    /// <summary>
    /// Artifact id, display name and fingerprint default to empty rather than null, so they always
    /// serialise as strings.
    /// </summary>
    [JsonPropertyName("artifactId")]
    public string ArtifactId { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; set; } = "";

    /// <summary>The candidate's sheet; omitted from JSON when absent.</summary>
    [JsonPropertyName("sheet")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LearnedSheet Sheet { get; set; }

    /// <summary>
    /// Copies the candidate with its sheet replaced.
    /// </summary>
    public ReferenceCandidate OnSheet(LearnedSheet sheet)
    {
        // This is a shallow copy, so the original keeps its sheet and any reference-typed members
        // are shared.
        var copy = (ReferenceCandidate)MemberwiseClone();
        copy.Sheet = sheet;
        return copy;
    }

    /// <summary>Copies the candidate with another reference file name and the same metadata.</summary>
    public ReferenceCandidate WithModelFileName(string modelFileName)
    {
        // This is also shallow, so Sheet is shared with the original.
        var copy = (ReferenceCandidate)MemberwiseClone();
        copy.ModelFileName = modelFileName;
        return copy;
    }
}

/// <summary>
/// Asked when no reference standard exists for the model's part type.
/// </summary>
public sealed class DrawingStandardAsk
{
    /// <summary>
    /// This property has no default and stays null until set.
    /// </summary>
    [JsonPropertyName("modelFileName")]
    public string ModelFileName { get; set; }

    [JsonPropertyName("referencesNeedingParts")]
    public int ReferencesNeedingParts { get; set; }

    [JsonPropertyName("chatScoped")]
    public bool ChatScoped { get; set; }

    /// <summary>
    /// Asks are constructed with this default code.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = "RC-NO-REFERENCE-OF-TYPE";

    [JsonPropertyName("standardId")]
    public string StandardId { get; set; } = "";

    [JsonPropertyName("partType")]
    public string PartType { get; set; } = "";

    /// <summary>
    /// Every model the ask was raised for (<see cref="ForEveryModelOfItsType"/>).
    /// </summary>
    [JsonPropertyName("modelFileNames")]
    public List<string> ModelFileNames { get; set; } = [];

    [JsonPropertyName("evidence")]
    public List<string> Evidence { get; set; } = [];

    [JsonPropertyName("options")]
    public List<string> Options { get; set; } = [];

    /// <summary>Known part types, for the upload form.</summary>
    [JsonPropertyName("knownPartTypes")]
    public List<string> KnownPartTypes { get; set; } = [];

    /// <summary>
    /// The preferred option, set by <see cref="Prefer"/>; omitted from JSON when absent.
    /// </summary>
    [JsonPropertyName("preferred")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Preferred { get; set; }

    /// <summary>Whether the ask offers an option verbatim.</summary>
    public bool Offers(string value) => value is not null && Options.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Prefers the built-in default of the picked family when the ask offers it; otherwise clears the preference.
    /// </summary>
    public void Prefer(string pickedFamily) =>
        Preferred = pickedFamily is { } family &&
            TypeDefaults.BuiltIn(family) is { } builtIn && Offers(builtIn) ? builtIn : null;

    /// <summary>
    /// A copy of the ask covering the given models, with the skip option added.
    /// </summary>
    public DrawingStandardAsk ForEveryModelOfItsType(IReadOnlyList<string> modelFileNames)
    {
        // The lists are rebuilt, so the copy's ModelFileNames and Options do not alias the
        // original's. Candidates, Unlearned, Evidence and KnownPartTypes stay shared with it.
        ArgumentNullException.ThrowIfNull(modelFileNames);
        // Skip is appended without a duplicate check, so calling this on a copy that already has
        // it adds a second skip.
        var ask = (DrawingStandardAsk)MemberwiseClone();
        ask.ModelFileNames = [.. modelFileNames];
        ask.Options = [.. Options.Append(DrawingStandardAskOptions.Skip)];
        return ask;
    }

    /// <summary>
    /// The reference candidates available for the type.
    /// </summary>
    [JsonPropertyName("candidates")]
    public List<ReferenceCandidate> Candidates { get; set; } = [];

    /// <summary>
    /// Candidates that could not be learned.
    /// </summary>
    [JsonPropertyName("unlearned")]
    public List<ReferenceCandidate> Unlearned { get; set; } = [];
}

/// <summary>
/// The host's settled standard for creating a drawing.
/// </summary>
/// <param name="PartType">The part type of the drawing.</param>
/// <param name="Family">A built-in default (<see cref="DrawingStandardAskOptions.BuiltInFamilies"/>), or <c>skip</c>.</param>
/// <param name="ReferenceId">The reference file being picked, if any.</param>
public sealed record DrawingStandardAnswer(string PartType, string Family, string ReferenceId = null);

/// <summary>
/// What a learning prompt hands a config so it can pick a reference file.
/// </summary>
public sealed record ReferenceHint(string OpenModelFileName, string MirrorSourceFileName)
{
    /// <summary>The base name of the active part window's file, e.g. Bend-Reference.SLDPRT.</summary>
    public string OpenModelFileName { get; init; } = OpenModelFileName;

    /// <summary>
    /// The base name of the mirrored source file, or null when there is none.
    /// </summary>
    public string MirrorSourceFileName { get; init; } = MirrorSourceFileName;

    /// <summary>
    /// The casts pick the positional constructor; both names are null.
    /// </summary>
    public static readonly ReferenceHint None = new((string)null, (string)null);
}
