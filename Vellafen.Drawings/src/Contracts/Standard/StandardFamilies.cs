using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// The two standard families VELLAFEN ships with built-in defaults for.
/// Everything that names a family goes through here; nothing else
/// spells a family's letters or reads one out of a sentence.
/// </summary>
public static class StandardFamilies
{
    public const string Asme = "asme";
    /// <summary>
    /// Canonical matching ignores case, so "ISO" is accepted, but ProjectionOf compares ordinally
    /// and expects this lower-case spelling.
    /// </summary>
    public const string Iso = "iso";
    /// <summary>
    /// A default is a family name, so a built-in default spells as "builtin:asme".
    /// </summary>
    public const string Default = Asme;
    /// <summary>
    /// These are projection values, not families; OfProjection maps first to iso and third to asme.
    /// </summary>
    public const string FirstAngle = "first";
    public const string ThirdAngle = "third";

    /// <summary>The family names VELLAFEN has built-in defaults for.</summary>
    public static readonly IReadOnlyList<string> All = [Asme, Iso];

    /// <summary>
    /// Case-insensitive, so "Asme" counts as known; Require then returns the lower-case spelling.
    /// </summary>
    public static bool Known(string? family) => Canonical(family) is not null;

    /// <summary>The lower-case spelling a value names, in any case; null when it names no known family.</summary>
    public static string? Canonical(string? family) =>
        All.FirstOrDefault(known => string.Equals(known, family, StringComparison.OrdinalIgnoreCase));

    /// <summary>The spelling a value is written under; a caller passes something it established is a family.</summary>
    public static string Require(string? family) =>
        Canonical(family) ?? throw new ArgumentException($"'{family}' is not a family VELLAFEN has built-in defaults for.", nameof(family));

    /// <summary>
    /// The family a drafting-standard announcement names (RE21): an ASME or ANSI name is the US family's,
    /// anything else the metric family's; an empty announcement names none.
    /// </summary>
    public static string? OfDraftingStandard(string? draftingStandard)
    {
        // Upper-casing first makes the later ordinal Contains match "asme y14.5m" as well as
        // "ASME".
        var value = (draftingStandard ?? "").Trim().ToUpperInvariant();
        if (value.Length == 0) return null;
        // Any non-empty text without an ASME name is treated as ISO, so "DIN" or "JIS" yields iso.
        return AsmeNames.Any(name => value.Contains(name, StringComparison.Ordinal)) ? Asme : Iso;
    }

    /// <summary>
    /// The family a document's own length unit names (RE21): inch and foot units are the US family's, and any
    /// other unit is read as the metric family's.
    /// </summary>
    public static string? OfLinearUnit(string? linearUnit)
    {
        var value = (linearUnit ?? "").Trim().ToUpperInvariant();
        if (value.Length == 0) return null;
        // Only exact unit names count after trimming; "inch (in)" matches nothing in the list and
        // becomes iso.
        return InchUnits.Contains(value, StringComparer.Ordinal) ? Asme : Iso;
    }

    /// <summary>The family a projection convention names (RE21): third angle is the US family's, first angle the metric's.</summary>
    public static string? OfProjection(string? projection) => projection switch
    {
        FirstAngle => Iso,
        ThirdAngle => Asme,
        _ => null
    };

    /// <summary>The projection convention a family obeys; ISO drafting is first angle.</summary>
    public static string ProjectionOf(string family) =>
        string.Equals(family, Iso, StringComparison.Ordinal) ? FirstAngle : ThirdAngle;

    /// <summary>
    /// Substring matching means a value like "ANSI/ISO" counts as asme, because the ASME names are
    /// checked first.
    /// </summary>
    private static readonly string[] AsmeNames = ["ASME", "ANSI", "Y14.5"];
    private static readonly string[] InchUnits = ["INCH", "INCHES", "IN", "FEET", "FOOT", "FT", "IPS"];
}
