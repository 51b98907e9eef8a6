using System.Buffers;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// The artifact-id shape that crosses a trust boundary as a plain string.
///
/// A type's default lives in a JSON file the user can edit (RE35), and the id it carries can reach a
/// path segment, so it is checked before use: <c>art_</c> followed by 1 to 64 lowercase letters,
/// digits or underscores.
/// </summary>
public static class ArtifactIds
{
    /// <summary>
    /// The prefix is case-sensitive; "ART_x" is rejected.
    /// </summary>
    public const string Prefix = "art_";

    /// <summary>
    /// Counts suffix characters only, so a full id is at most 68 characters long.
    /// </summary>
    public const int MaxSuffixChars = 64;

    /// <summary>
    /// Lower-case ASCII letters, digits and underscore only, so no dot or slash can reach a path
    /// segment.
    /// </summary>
    private static readonly SearchValues<char> SuffixChars = SearchValues.Create("0123456789abcdefghijklmnopqrstuvwxyz_");

    /// <summary>The shape contract: the prefix and a bounded suffix of the allowed characters.</summary>
    public static bool IsSafe(string? id) =>
        id is { } value
        && value.StartsWith(ArtifactIds.Prefix, StringComparison.Ordinal)
        && value.Length - ArtifactIds.Prefix.Length is > 0 and <= ArtifactIds.MaxSuffixChars
        && value.AsSpan(ArtifactIds.Prefix.Length).IndexOfAnyExcept(ArtifactIds.SuffixChars) < 0;
}

/// <summary>
/// The wire spellings a default's own file carries (SC1b): ask, a built-in family, or a remembered
/// reference to an artifact.
/// </summary>
public static class TypeDefaults
{
    /// <summary>
    /// These spellings are matched ordinally, so "Ask" or "BUILTIN:ASME" are not Fixed.
    /// </summary>
    public const string Ask = "ask";
    /// <summary>
    /// Both prefixes include their colon, so the family or id is everything after it.
    /// </summary>
    public const string BuiltInPrefix = "builtin:";
    public const string BuiltInAsme = "builtin:asme";
    public const string BuiltInIso = "builtin:iso";
    public const string ReferencePrefix = "reference:";

    /// <summary>
    /// Reference spellings are left out on purpose, since they carry an id and are checked by
    /// ReferenceIdOf.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Ask,
        BuiltInAsme,
        BuiltInIso
    ];

    /// <summary>
    /// Require turns "ISO" into "iso" and throws for an unknown family.
    /// </summary>
    public static string BuiltIn(string family) => TypeDefaults.BuiltInPrefix + StandardFamilies.Require(family);

    /// <summary>True for a spelling that names no artifact: ask or a built-in family.</summary>
    public static bool Fixed(string? value) => value is not null && All.Contains(value, StringComparer.Ordinal);

    /// <summary>True for a fixed spelling or a well-formed remembered reference.</summary>
    public static bool Known(string? value) => Fixed(value) || ReferenceIdOf(value) is not null;

    /// <summary>The spelling that remembers an artifact; the id must be a safe artifact id.</summary>
    public static string Reference(string artifactId) =>
        ArtifactIds.IsSafe(artifactId)
            ? TypeDefaults.ReferencePrefix + artifactId
            : throw new ArgumentException("A remembered reference names a VELLAFEN artifact id.", nameof(artifactId));

    /// <summary>The artifact id a remembered reference names; null when the value is not one.</summary>
    public static string? ReferenceIdOf(string? value) =>
        value is not null
        && value.StartsWith(TypeDefaults.ReferencePrefix, StringComparison.Ordinal)
        && ArtifactIds.IsSafe(value[TypeDefaults.ReferencePrefix.Length..])
            ? value[TypeDefaults.ReferencePrefix.Length..]
            : null;

    /// <summary>The family a built-in spelling names; null when the value is not one.</summary>
    public static string? FamilyOf(string? value) =>
        value is not null
        && value.StartsWith(TypeDefaults.BuiltInPrefix, StringComparison.Ordinal)
        && StandardFamilies.Known(value[TypeDefaults.BuiltInPrefix.Length..])
            ? value[TypeDefaults.BuiltInPrefix.Length..]
            : null;
}
