using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Counts a company's reference drawings for each convention, and decides which reported
/// values are conventions at all.
///
/// <para>Carrying a key is not support. A convention is worth checking against only when
/// distinct drawings say the same thing, so the fingerprint of each drawing feeds the
/// agreement measure.</para>
///
/// <para>The part type is matched exactly, on the canonical type a drawing was learned
/// under: a part is checked against the company's drawings of that part, except for
/// sheet-wide conventions, which every drawing contributes to.</para>
/// </summary>
public static class ConventionSupport
{
    /// <summary>
    /// How many drawings must repeat a value before it is a convention at all.
    ///
    /// <para>One drawing is one example. The value reported on it is not necessarily what the
    /// company does on its other parts, so a value below this is not shared.</para>
    /// </summary>
    public const int SharedBy = 2;

    private const string StandardKey = "standard";

    private const string TitleBlockFieldsKey = "titleblock.fields";

    private const string NoteKeyPrefix = "note.";

    private const string SheetScaleKey = "sheet.scale";

    private const string BendNoteFormatKey = "bend_note.format";

    /// <summary>
    /// Measures the agreement of a group of fingerprints: by distinct fingerprint, falling
    /// back to the observations only when none was recorded.
    /// </summary>
    public static int Agreement(IEnumerable<string> fingerprints, int observations)
    {
        var distinct = fingerprints
            .Where(fingerprint => !string.IsNullOrWhiteSpace(fingerprint))
            .Distinct(StringComparer.Ordinal)
            .Count();
        // When no drawing carried a fingerprint, the raw observation count stands in; three
        // observations with blank fingerprints give 3, while three with the same fingerprint give
        // 1.
        return distinct > 0 ? distinct : observations;
    }

    /// <summary>
    /// Groups the reference's observed values by whether they name the same convention.
    /// <paramref name="sameValue"/> is the family's equivalence — an exact comparison for most
    /// conventions, a wording tolerance for note and title-block text.
    ///
    /// <para>A value's support is the number of distinct drawings backing any of its
    /// spellings, so one drawing repeating a value counts it once.</para>
    /// </summary>
    public static IReadOnlyList<ValueSupport> PerValue(
        IEnumerable<(string Value, string? Fingerprint)> observations,
        Func<string, string, bool> sameValue)
    {
        var groups = new List<(string Value, HashSet<string> Fingerprints)>();
        foreach (var (value, fingerprint) in observations)
        {
            // Each value joins the first group whose key satisfies sameValue, compared against
            // that group's first spelling; the first spelling seen becomes the reported value, so
            // input order decides which wording is kept.
            var index = groups.FindIndex(group => sameValue(group.Value, value));
            if (index < 0)
            {
                groups.Add((value, new HashSet<string>(StringComparer.Ordinal)));
                index = groups.Count - 1;
            }

            // Blank fingerprints add no support, so a group can exist with zero drawings behind it
            // and is then never shared.
            if (!string.IsNullOrWhiteSpace(fingerprint))
            {
                groups[index].Fingerprints.Add(fingerprint!);
            }
        }

        return groups
            .Select(group => new ValueSupport(group.Value, group.Fingerprints.ToReadOnlySet()))
            .ToList();
    }

    /// <summary>
    /// Every convention the company repeats on drawings of the reviewed part type, each with
    /// the number of distinct drawings that share it.
    ///
    /// <para>Covers the standard, units, projection, decimals, paper, title block, notes,
    /// revision table, scale, required views, flat pattern, bill of materials, bend note and
    /// hole callout form. <see cref="ConventionSet.Shared"/> is what the check quotes.</para>
    ///
    /// <para>Drawings of other part types contribute only to sheet-wide conventions.</para>
    /// </summary>
    public static ConventionSet Of(CompanyDrawingStandard? standard, string? reviewedType)
    {
        // A null standard and a standard with no source drawings both give Unavailable, so the
        // review reports it cannot run rather than that nothing is shared.
        if (standard?.SourcePatterns is not { Count: > 0 })
        {
            return ConventionSet.Unavailable;
        }

        // Matched exactly, on one canonical type, so that similar type names are not
        // conflated.
        var type = DrawingPartTypes.Normalize(reviewedType)!;
        var sheets = standard.SourcePatterns;
        // This is the denominator reported with type-specific conventions; sheet-wide ones use
        // every drawing instead.
        var ofThatType = sheets.Count(pattern => DrawingPartTypes.Normalize(pattern.PartType) == type);

        // Drawings of another part type still feed sheet-wide families, so paper or units are
        // learned from all drawings while notes and views come only from the reviewed type.
        var evidence = sheets
            .SelectMany(pattern => Observations(pattern)
                .Where(observation =>
                    ConventionFamilies.IsSheetWide(observation.Family) ||
                    DrawingPartTypes.Normalize(pattern.PartType) == type)
                .Select(observation => (observation.Family, observation.Value, Fingerprint: FingerprintOf(pattern))))
            .ToList();

        var values = new List<ConventionValue>();
        foreach (var family in ConventionFamilies.Order)
        {
            // Sheet-wide conventions are decided against every drawing the company has,
            // whatever part each one is for; everything else is decided among the drawings
            // of the part type in hand.
            var reference = ConventionFamilies.IsSheetWide(family) ? sheets.Count : ofThatType;
            var observedHere = evidence.Where(observation => observation.Family == family);
            // Support is the count of distinct fingerprints in the group, so a drawing stating the
            // same note twice adds one.
            values.AddRange(PerValue(
                    observedHere.Select(observation => (observation.Value, observation.Fingerprint)),
                    SameValueIn(family))
                .Select(support => new ConventionValue(family, support.Value, support.Fingerprints.Count, reference)));
        }

        return ConventionSet.Of(values);
    }

    /// <summary>The reviewed drawing's filled title-block fields, normalized the way the reference's are.</summary>
    public static IEnumerable<string> FilledTitleBlockFields(ExtractedDrawingPattern pattern)
    {
        return LearnedValues.Usable(pattern.FilledTitleBlockFields ?? new List<string>())
            .Select(field => TitleBlockFieldNormalizer.NormalizeFieldName(field))
            .OfType<string>();
    }

    /// <summary>
    /// The equivalence a family's duplicates are judged by: notes by similarity, title-block
    /// entries by canonical key, everything else exactly, ignoring case.
    /// </summary>
    public static Func<string, string, bool> SameValueIn(string family)
    {
        // Notes match at 0.90 similarity, so slightly reworded notes pool their drawings;
        // title-block entries match by canonical key; everything else matches exactly, ignoring
        // case.
        return family switch
        {
            "note" => (a, b) => NoteSimilarity.AreSame(a, b, 0.90),
            "titleblock_field" or "titleblock_field_filled" =>
                // Title-block entries agree when their canonical keys are equal.
                (a, b) => TitleBlockFieldNormalizer.CanonicalFieldKey(a)
                          == TitleBlockFieldNormalizer.CanonicalFieldKey(b),
            _ => (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// The name the company reports a length unit by. The reference names it with the
    /// part's unit code (swMM, swFEETINCHES, ...), which is not a unit anyone wrote on the
    /// drawing. Codes not known here are passed through trimmed.
    /// </summary>
    public static string UnitName(string swName)
    {
        // The comparison ignores case and surrounding spaces, so " swmm " gives "mm".
        return swName.Trim().ToUpperInvariant() switch
        {
            "SWMM" => "mm",
            "SWCM" => "cm",
            "SWMETER" => "m",
            "SWINCHES" => "in",
            "SWFEET" => "ft",
            "SWFEETINCHES" => "ft-in",
            "SWMIL" => "mil",
            "SWUIN" => "uin",
            "SWMICRON" => "micron",
            "SWNANOMETER" => "nm",
            "SWANGSTROM" => "angstrom",
            _ => swName.Trim(),
        };
    }

    /// <summary>The fingerprint a drawing's conventions agree by, falling back to its opaque reference.</summary>
    private static string? FingerprintOf(ExtractedDrawingPattern pattern)
    {
        // A drawing without a fingerprint is counted by its reference, so two copies of one
        // drawing with different references count as two.
        return string.IsNullOrWhiteSpace(pattern.Fingerprint) ? pattern.Reference : pattern.Fingerprint;
    }

    /// <summary>The observations one drawing carries for each convention, in family order within the drawing.</summary>
    private static IEnumerable<(string Family, string Value)> Observations(ExtractedDrawingPattern pattern)
    {
        var items = pattern.Items ?? new List<ExtractedItem>();

        // Standard statements below confidence 0.6 are dropped; the rest are upper-cased so that
        // spellings differing only in case group together.
        foreach (var value in items
                     .Where(item => Is(item.Key, StandardKey) && item.Confidence >= 0.6)
                     .SelectMany(item => LearnedValues.Usable(item.StatedValues)))
        {
            yield return ("drafting_standard", Clean(value).ToUpperInvariant());
        }

        if (pattern.Metadata?.LinearUnit is { Length: > 0 } unit)
        {
            // The reference records the part's length unit by its unit-system code; it is
            // rendered as a unit name so the reference and the part are compared in one
            // vocabulary.
            yield return ("units", UnitName(unit));
        }

        if (pattern.Metadata?.Projection is { Length: > 0 } projection)
        {
            yield return ("projection", projection);
        }

        if (pattern.Metadata?.LinearDecimals is { } decimals)
        {
            yield return ("decimals", decimals.ToString(CultureInfo.InvariantCulture));
        }

        if (pattern.Layout?.SheetSizeClass is { Length: > 0 } size)
        {
            // Orientation is appended after a space and trimmed, so a missing orientation leaves
            // just the size class, e.g. "A3".
            yield return ("paper", (size + " " + pattern.Layout.Orientation).Trim());
        }

        foreach (var field in items
                     .Where(item => Is(item.Key, TitleBlockFieldsKey))
                     .SelectMany(item => LearnedValues.Usable(item.StatedValues))
                     .Select(field => TitleBlockFieldNormalizer.NormalizeFieldName(field))
                     .OfType<string>())
        {
            yield return ("titleblock_field", field);
        }

        // The title-block fields the drawing actually fills in, as a family of their own.
        foreach (var field in FilledTitleBlockFields(pattern))
        {
            yield return ("titleblock_field_filled", field);
        }

        foreach (var note in items
                     .Where(IsASharedNote)
                     .SelectMany(item => LearnedValues.Usable(item.StatedValues)))
        {
            yield return ("note", Clean(note));
        }

        if (CarriesARevisionTable(pattern, items))
        {
            yield return ("revision_table", "present");
        }

        // Only the first stated scale is read, and only its ratio part; "Scale 1 : 2" yields "1:2"
        // once whitespace is removed.
        if (FirstValue(items, SheetScaleKey) is { } scale
            && ScaleRatio.Match(scale) is { Success: true } ratio)
        {
            yield return ("scale", Regex.Replace(ratio.Value, @"\s+", ""));
        }

        // One or several of these: required views may be stated as separate items or as a
        // list on one item.
        foreach (var required in items
                     .Where(item => ViewsOfAPartTypeKey.IsMatch(item.Key ?? ""))
                     .SelectMany(item => LearnedValues.Usable(item.StatedValues)))
        {
            yield return ("required_view", Clean(required).ToLowerInvariant());
        }

        // The obligation to show the flat pattern, read from the items that name it.
        if (items.Any(item => FlatPatternKeys.Any(key => Is(item.Key, key))))
        {
            yield return ("flat_pattern", "present");
        }

        // Whether the drawing carries a bill-of-materials table.
        if (pattern.Layout?.BomTableColumns is { Count: > 0 })
        {
            yield return ("bom", "present");
        }

        // What a bend is called varies as much as its value, so the bend note's format is a
        // convention of its own.
        if (FirstValue(items, BendNoteFormatKey) is { } bendNote)
        {
            yield return ("bend_note", bendNote);
        }

        // The form the company writes hole callouts in, from the first key that states one.
        if (HoleCalloutKeys.Select(key => FirstValue(items, key))
                .OfType<string>().FirstOrDefault() is { } holeCallout)
        {
            yield return ("hole_callout_form", holeCallout);
        }
    }

    private static readonly string[] HoleCalloutKeys = { "callout.hole", "callout.hole.format" };

    private static readonly string[] FlatPatternKeys = { "flat_pattern.policy", "flat_pattern.label" };

    /// <summary>An item is a shared note unless it is about one part or one view alone.</summary>
    private static bool IsASharedNote(ExtractedItem item)
    {
        // Any note key containing part_specific or view_specific is excluded, wherever the scope
        // appears in the key.
        return (item.Key ?? "").StartsWith(NoteKeyPrefix, StringComparison.OrdinalIgnoreCase)
               && !NoteScopesNotShared.Any(scope =>
                   (item.Key ?? "").Contains(scope, StringComparison.OrdinalIgnoreCase));
    }

    private static readonly string[] NoteScopesNotShared = { "part_specific", "view_specific" };

    /// <summary>
    /// Whether the drawing carries a revision table, from the columns the drawing pattern
    /// stored or, failing that, the revision-presence items.
    /// </summary>
    private static bool CarriesARevisionTable(ExtractedDrawingPattern pattern, IEnumerable<ExtractedItem> items)
    {
        if (pattern.Layout?.RevisionTableColumns is { Count: > 0 })
        {
            return true;
        }

        // Values are joined and searched as substrings, so wording such as "has" anywhere in any
        // stated value counts as presence.
        return items.Any(item =>
            RevisionPresenceKey.IsMatch(item.Key ?? "")
            && StatesPresence.IsMatch(string.Join(" ", item.StatedValues)));
    }

    private static readonly Regex RevisionPresenceKey =
        new(@"^tables?\.revision\.presen", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex StatesPresence =
        new("present|yes|true|carries|has", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex ViewsOfAPartTypeKey =
        new(@"^views\.(sheet_metal|machined|weldment|assembly|formed_tube|casting)$",
                RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>The first usable value stated for a key, in pattern order.</summary>
    private static string? FirstValue(IEnumerable<ExtractedItem> items, string key)
    {
        return items
            .Where(item => Is(item.Key, key))
            .SelectMany(item => LearnedValues.Usable(item.StatedValues))
            .Select(value => Clean(value))
            .FirstOrDefault();
    }

    private static bool Is(string? key, string expected)
    {
        return string.Equals(key?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
    }

    private static string Clean(string value)
    {
        // Markup tags are replaced with a space before whitespace is collapsed, so tagged text
        // keeps word breaks: "a<b>c" gives "a c".
        return Regex.Replace(Regex.Replace(value, "<[^>]+>", " "), @"\s+", " ").Trim();
    }

    /// <summary>The drawing scale in its canonical written form.</summary>
    private static readonly Regex ScaleRatio = new(@"\d+(?:[.,]\d+)?\s*:\s*\d+(?:[.,]\d+)?", RegexOptions.Compiled);
}
