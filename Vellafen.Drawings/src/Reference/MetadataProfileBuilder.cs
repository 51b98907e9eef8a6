using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Turns what a reference drawing says about itself into a <see cref="MetadataProfile"/>:
/// the unit and decimals a mass is labelled in, the projection, general tolerances.
///
/// The profile only records style that the source drawing actually exemplifies; any other field
/// is left to its default.
/// </summary>
public static class MetadataProfileBuilder
{
    /// <summary>
    /// A mass label is weight, wt or mass, followed by up to 20 non-digit characters on the same
    /// line, then the value, with an optional unit after it. For example, "Weight: 12.30 lbs" gives
    /// the label "Weight: ", the value "12.30" and the trailing unit "lbs".
    /// </summary>
    private static readonly Regex MassPattern = new(
        @"(?<label>\b(?:weight|wt|mass)\b[^0-9\n]{0,20})(?<value>\d+(?:\.\d+)?)\s*(?<trailing>lbs?|kg|g)?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex UnitInLabel = new(
        @"\b(lbs?|kg|g)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A mass carried as a live property-link, not text. The template survives so the source's value
    /// is swapped in when a drawing requires one.
    /// </summary>
    private static readonly Regex MassLinkPattern = new(
        @"SW-Mass@[^\n]*?\.(?:sldprt|sldasm|slddrw)\b|SW-Mass@\S*|\$PRPSHEET?:\s*""[^""\n]*(?:mass|weight)[^""\n]*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex MassKeyword = new(
        @"\b(?:weight|wt|mass)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The lookarounds reject a digit/digit pair that touches another digit or slash, so "3/4/5"
    /// yields nothing. A plain "1/16" yields numerator 1 and denominator 16.
    /// </summary>
    private static readonly Regex FractionPattern = new(
        @"(?<![\d/])(\d{1,2})/(\d{1,2})(?![\d/])", RegexOptions.Compiled);

    /// <summary>
    /// Whether a note is a mass note, either as frozen text or as a live property-link.
    /// </summary>
    private static bool IsMassNote(string text)
        => !string.IsNullOrWhiteSpace(text)
            && (MassPattern.IsMatch(text) || ParseLinkedMass(text) != null);

    public static MetadataProfile? FromStructure(DrawingStructure structure)
    {
        if (structure == null) return null;

        // A single drawing starts at 0.8 confidence, and its variability stays Unknown until Merge
        // compares several.
        var profile = new MetadataProfile
        {
            SourceCount = 1,
            Confidence = 0.8,
            Variability = "Unknown"
        };

        // Units straight out of SolidWorks.
        var units = structure.Units;
        if (units != null)
        {
            profile.LinearUnit = units.LinearUnit;
            profile.LinearDecimals = units.LinearDecimals;
            profile.AngularDecimals = units.AngularDecimals;
            profile.UnitSystem = units.UnitSystem;
        }

        profile.Projection = Supplied.Text(structure.ProjectionGuess);

        // Missing notes are treated as none, so the tolerance readers and mass parsing still run.
        var notes = structure.Notes ?? new List<string>();

        profile.GeneralTolerances = GeneralToleranceReader.Limits(notes);
        profile.GeometricTolerancingStandard = GeneralToleranceReader.DraftingStandard(notes);

        // Frozen text first. A drawing whose mass is either frozen text or a property-link, and
        // reading only the frozen form took the minority for the whole group -- which left the rule
        // nothing to write into precisely where the place already carried a live link.
        var notesMass = notes.Select(ParseMass).FirstOrDefault(m => m != null)
                   ?? notes.Select(ParseLinkedMass).FirstOrDefault(m => m != null);

        // The title block is the second place a drawing records its mass: weight: 12.3 lbs.
        // Accepted only when the label says mass outright -- a model number parses to this shape
        // just as readily, and a decimals default of 0 from one misrounded every figure after it.
        var fromCell = (structure.TitleBlock ?? new Dictionary<string, string>())
            .Where(kv => kv.Key.IndexOf("weight", StringComparison.OrdinalIgnoreCase) >= 0
                         || kv.Key.IndexOf("mass", StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(kv => ParseMass($"{kv.Key}: {kv.Value}"))
            .FirstOrDefault(m => m != null);

        var mass = notesMass ?? fromCell;
        if (mass is not null)
        {
            profile.MassUnit = mass.Unit;
            profile.MassDecimals = mass.Decimals;
            profile.MassLabelTemplate = mass.LabelTemplate;
            // The destination records which source won. Notes take precedence over the title block
            // when both carry a mass.
            profile.MassDestination = notesMass is not null ? "note" : "cell";

            // Colour and position are only taken from notes. A mass read from a cell has no note
            // placement to copy.
            if (notesMass is not null)
            {
                // WHERE the exemplar's note sits, normalised to its own sheet.
                var massNotes = (structure.NotePlacements ?? []).Where(p => IsMassNote(p.Text)).ToList();

                // The colour of the first mass note that has one is used, even if an earlier mass
                // note has none.
                profile.MassNoteColor = massNotes.Where(p => p.Color.HasValue).Select(p => p.Color).FirstOrDefault();
                profile.MassNotePosition = NormalizedOnItsSheet(
                    massNotes.Select(p => p.Position).FirstOrDefault(p => p is { Length: >= 2 }),
                    structure);
            }
        }

        var fromTitleBlock = (structure.TitleBlock ?? new Dictionary<string, string>()).Any(kv =>
            kv.Key.Contains("material", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(kv.Value));

        var fromNote = (structure.NotePlacements ?? []).Any(n =>
            (n.Text ?? "").TrimStart().StartsWith("MATERIAL", StringComparison.OrdinalIgnoreCase));

        // MaterialRequired is only ever set to true here. Its absence stays null rather than
        // false, so Merge can tell "not stated" apart from "stated".
        if (fromTitleBlock || fromNote)
            profile.MaterialRequired = true;

        // Fraction denominators (digits/digits) anywhere in a dimension text, so the 16ths in
        // "±.125 / 1/16" count too, not only dimension texts whose value is entirely a fraction.
        var denominators = (structure.DimensionPlacements ?? new List<DimensionPlacement>())
            .Select(d => d.Text ?? "")
            .Concat((structure.Views ?? new List<DrawingViewInfo>()).SelectMany(v => v.DimensionTexts ?? new List<string>()))
            .Where(t => t.Length > 0)
            .SelectMany(t => FractionPattern.Matches(t).Cast<Match>())
            .Select(m => int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
            .Where(d => d is 2 or 4 or 8 or 16 or 32 or 64)
            .ToList();

        // FractionDenominator is the finest denominator seen, so 1/4 and 1/16 together give 16.
        if (denominators.Count > 0)
        {
            profile.UsesFractions = true;
            profile.FractionDenominator = denominators.Max();
        }

        // A profile carrying none of these is evidence of nothing and must not gate anything downstream.
        if (profile.MassUnit == null && profile.MaterialRequired == null && profile.LinearUnit == null
            && profile.UsesFractions == null && profile.Projection == null)
            return null;

        return profile;
    }

    /// <summary>
    /// One mass reading: its unit, its decimals and the label text it was stamped from.
    /// </summary>
    public sealed class MassEvidence
    {
        public string Unit { get; init; } = "";
        public int? Decimals { get; init; }
        public string LabelTemplate { get; init; } = "";
    }

    /// <summary>
    /// Reads a mass note's property-link, returning its unit and the label template around it.
    /// The link sits inside the note text, so the label before it is kept.
    /// </summary>
    public static MassEvidence? ParseLinkedMass(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Only the first line carrying a link is read, and later links are ignored.
        var link = text.Split('\n').FirstOrDefault(l => MassLinkPattern.IsMatch(l));
        if (link == null) return null;

        var match = MassLinkPattern.Match(link);
        var label = link[..match.Index];
        // The link must be preceded on its line by a mass keyword. A link on its own does not
        // count as a mass note.
        if (!MassKeyword.IsMatch(label)) return null;

        var unit = MassDisplay.NormalizeUnit(UnitInLabel.Match(label).Value);
        // The unit can only come from the label here, since the link's value is not text. A label
        // without one yields nothing.
        if (unit == null) return null;

        // The template keeps the label and whatever follows the link around the value.
        var template = (label + "{value}" + link[(match.Index + match.Length)..]).Trim();

        return new MassEvidence { Unit = unit, LabelTemplate = template };
    }

    public static MassEvidence? ParseMass(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var match = MassPattern.Match(text);
        if (!match.Success)
            return null;

        // A unit written after the number takes precedence. Otherwise a unit inside the label, as
        // in "Mass (kg): 4.2", is used.
        var unit = match.Groups["trailing"].Success && match.Groups["trailing"].Value.Length > 0
            ? match.Groups["trailing"].Value
            : UnitInLabel.Match(match.Groups["label"].Value).Value;

        unit = MassDisplay.NormalizeUnit(unit);
        // A mass with no recognisable unit is not evidence of anything, so it yields no reading.
        if (unit == null)
            return null;

        var value = match.Groups["value"].Value;
        var dot = value.IndexOf('.');
        // The decimals come from the written digits: "12.30" gives 2 and "12" gives 0. Trailing
        // zeros therefore count as style.
        var decimals = dot < 0 ? 0 : value.Length - dot - 1;

        // Template keeps the original label wording, trailing/inline matches the source style.
        var firstLine = text.Split('\n').First(l => MassPattern.IsMatch(l)).Trim();
        // Only the first match on the first matching line is replaced, with a count of 1. Text
        // around it is kept, so the template reproduces the source's wording with {value} in place
        // of the number.
        var template = MassPattern.Replace(firstLine, mm =>
            mm.Groups["label"].Value + "{value}" + (mm.Groups["trailing"].Success && mm.Groups["trailing"].Value.Length > 0
                ? " " + mm.Groups["trailing"].Value
                : ""), 1);

        return new MassEvidence { Unit = unit, Decimals = decimals, LabelTemplate = template };
    }

    /// <summary>Fractions of the sheet a mass note's position represents, or null when the sheet size
    /// can't be read -- in which case there is no position to transfer at all.</summary>
    private static double[]? NormalizedOnItsSheet(double[]? positionMetres, DrawingStructure structure)
    {
        if (positionMetres is not { Length: >= 2 }) return null;

        var sheets = structure.Sheets ?? new List<DrawingSheetInfo>();
        var first = sheets.FirstOrDefault();
        var width = first?.WidthMeters ?? 0;
        var height = first?.HeightMeters ?? 0;
        // A zero or missing size would make the division meaningless, so no position is produced.
        if (width <= 1e-6 || height <= 1e-6) return null;

        // Only normalised against the size when every sheet shares it -- otherwise which sheet the
        // position refers to is unknown, and a position that can't be placed is worse than none.
        if (!LayoutPolicyBuilder.EverySheetSharesOneSize(sheets, width, height)) return null;

        // Coordinates become fractions of the sheet, rounded to 4 places. For example, 0.21 m
        // across a 0.42 m wide sheet gives 0.5.
        return new[] { Math.Round(positionMetres[0] / width, 4), Math.Round(positionMetres[1] / height, 4) };
    }

    /// <summary>
    /// The profile a set of reference drawings agree on, or <c>null</c> when no reference
    /// established one.
    ///
    /// Confidence is the share of members agreeing on the mass unit; variability says whether
    /// every member agreed on it.
    /// </summary>
    public static MetadataProfile? Merge(IEnumerable<MetadataProfile> profiles)
    {
        // Null entries and a null sequence are both treated as absent members.
        var members = (profiles ?? Enumerable.Empty<MetadataProfile>()).Where(p => p != null).ToList();
        if (members.Count == 0)
            return null;

        // Each field is merged from the members that STATE it, rather than tested for everyone.
        // One drawing missing its title-block data must not empty the merged profile when the
        // others agree outright. A profile that states a material is evidence about material
        // whatever the other members had to say.
        var merged = new MetadataProfile
        {
            MassUnit = Majority(members.Select(p => p.MassUnit)),
            MassDecimals = MajorityValue(members.Select(p => p.MassDecimals)),
            MassLabelTemplate = Majority(members.Select(p => p.MassLabelTemplate)),
            MassDestination = Majority(members.Select(p => p.MassDestination)),
            MassNoteColor = MajorityValue(members.Select(p => p.MassNoteColor)),
            MassNotePosition = MedianPosition(members.Select(p => p.MassNotePosition)),

            // At least one member saying it is required.
            MaterialRequired = members.Any(p => p.MaterialRequired == true) ? true : null,

            LinearUnit = Majority(members.Select(p => p.LinearUnit)),
            Projection = Majority(members.Select(p => p.Projection)),
            LinearDecimals = MajorityValue(members.Select(p => p.LinearDecimals)),
            AngularDecimals = MajorityValue(members.Select(p => p.AngularDecimals)),
            UnitSystem = Majority(members.Select(p => p.UnitSystem)),

            GeneralTolerances = MajorityTolerances(members),
            GeometricTolerancingStandard = Majority(members.Select(p => p.GeometricTolerancingStandard)),
            UsesFractions = members.Any(p => p.UsesFractions == true) ? true : null,
            FractionDenominator = members.Where(p => p.FractionDenominator != null)
                                         .Select(p => p.FractionDenominator!.Value)
                                         .DefaultIfEmpty().Max() is var d && d > 0 ? d : null,

            SourceCount = members.Count
        };

        // Confidence is the unit's agreement, nothing more. The other fields keep their own
        // majorities, but those counts are not the ground on which the unit is audited.
        var unit = merged.MassUnit;
        // Support is the share of members whose own unit matches the merged one, ignoring case.
        // With 3 of 4 on "kg" it is 0.75 and the profile is Variable; with 4 of 4 it is 1.0 and
        // Fixed.
        var unitCount = unit == null ? 0 : members.Count(p => string.Equals(p.MassUnit, unit, StringComparison.OrdinalIgnoreCase));
        var unitSupport = unit == null ? 0.5 : (double)unitCount / members.Count;
        // Confidence never drops below 0.5, even when no member states a unit or support is lower.
        merged.Confidence = Math.Round(Math.Max(0.5, unitSupport), 2);
        // A single member can show no agreement either way, so it stays Unknown whatever its unit.
        merged.Variability = members.Count <= 1 ? "Unknown" : unitSupport >= 0.999 ? "Fixed" : "Variable";
        return merged;
    }

    /// <summary>
    /// The median of each coordinate over the members that carry a position.
    /// </summary>
    private static double[]? MedianPosition(IEnumerable<double[]?> positions)
    {
        // Members with no usable position neither vote nor pull the median toward zero.
        var points = positions.Where(p => p is { Length: >= 2 }).Select(p => p!).ToList();
        if (points.Count == 0) return null;
        return new[] { Median(points.Select(p => p[0])), Median(points.Select(p => p[1])) };
    }

    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.OrderBy(v => v).ToList();
        // With an even count the two middle values are averaged, so 0.2 and 0.4 give 0.3.
        return ordered.Count % 2 == 1 ? ordered[ordered.Count / 2] : (ordered[ordered.Count / 2 - 1] + ordered[ordered.Count / 2]) / 2;
    }

    /// <summary>
    /// General-tolerance limits over the members that READ one, by majority per label, so a
    /// drawing that simply lacks a label must not veto the limits agreed by the drawings that read it.
    /// </summary>
    private static Dictionary<string, string>? MajorityTolerances(IReadOnlyList<MetadataProfile> profiles)
    {
        // Members whose tolerances are null or empty take no part in the merge.
        var members = profiles.Where(p => p.GeneralTolerances is { Count: > 0 }).ToList();
        if (members.Count == 0) return null;

        var labels = members.SelectMany(p => p.GeneralTolerances!.Keys).Distinct(StringComparer.OrdinalIgnoreCase);

        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var label in labels)
        {
            // Only members that read this label vote on it, so a member lacking it cannot outvote
            // the others.
            var supporting = members.Where(p => p.GeneralTolerances!.ContainsKey(label)).ToList();

            var value = Majority(supporting.Select(p => p.GeneralTolerances![label]));

            // A label whose winning value is blank is left out rather than stored empty.
            if (!string.IsNullOrWhiteSpace(value)) merged[label] = value!;
        }

        return merged.Count > 0 ? merged : null;
    }

    /// <summary>
    /// On a tie, the value seen first among the tied groups wins, because OrderByDescending is a
    /// stable sort. Blank values never vote.
    /// </summary>
    private static string? Majority(IEnumerable<string?> values)
        => values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .GroupBy(v => v!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key;

    /// <summary>
    /// As with Majority, a tie goes to the earliest value, and nulls never vote.
    /// </summary>
    private static int? MajorityValue(IEnumerable<int?> values)
        => values
            .Where(v => v.HasValue)
            .GroupBy(v => v!.Value)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key;
}
