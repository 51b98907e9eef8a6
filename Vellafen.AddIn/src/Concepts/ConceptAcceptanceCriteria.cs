/*
 * Reads acceptance criteria from two kinds of text with one shared set of regular expressions: a
 * user's brief (OfTheRequest) and a concept's title, summary and key specifications
 * (ParseConcept). ObjectNamedIn gives a fallback word reading of a request as an ObjectToBuild.
 * Masses and envelopes are taken only from numbers with units and are converted to kilograms and
 * millimetres. Alloys come from designation patterns, and sculpted form, part count, one-part-file
 * and parametric flags come from keyword patterns. A concept whose declaration is stated is taken
 * from that declaration alone, with its text left unread. Every criterion from a brief is marked
 * FromTheRequest.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// The acceptance criteria a build is held to, read from what the user asked for and from the
/// concept they picked: mass, material, envelope, how many parts, a sculpted form, driving
/// parameters. A number or a designation counts only when the words state it; nothing is inferred
/// from a keyword alone.
/// </summary>
public static class ConceptAcceptanceCriteria
{
    /// <summary>
    /// Shared by every pattern below: matching ignores case and uses the invariant culture.
    /// </summary>
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>The band a stated mass without its own tolerance is held to.</summary>
    private const double DefaultMassTolerance = 0.1;

    /// <summary>
    /// An optional ceiling word, or a ≤ or &lt; sign, makes the value a maximum. The value may use
    /// a comma or a dot, and an optional ±n% or +/-n% sets the tolerance. For example, 'under 2.5
    /// kg' is read as a ceiling of 2.5 kg, and '800 g ±5%' as a mass of 0.8 kg held to 0.05.
    /// </summary>
    private static readonly Regex MassPattern = new(
        @"(?<ceiling>\b(?:at\s+most|no\s+more\s+than|not\s+more\s+than|less\s+than|under|below|max(?:imum)?|up\s+to|lighter\s+than)\s*|[≤<]\s*)?" +
        @"(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>kg|kilograms?|g|grams?)\b" +
        @"(?:\s*(?:±|\+/-)\s*(?<tolerance>\d+(?:[.,]\d+)?)\s*%)?", Opt);

    /// <summary>
    /// Two or three dimensions joined by x, × or *, followed by a unit. Only the trailing unit is
    /// captured and decides the conversion; units written after the first two numbers are consumed
    /// but ignored. A leading ~, ≈ or about-word marks the envelope approximate.
    /// </summary>
    private static readonly Regex EnvelopePattern = new(
        @"(?<approx>~|≈|\b(?:about|approx(?:imately)?|roughly|around)\s+)?" +
        @"(?<a>\d+(?:[.,]\d+)?)\s*(?:mm|cm|m|in)?\s*[x×*]\s*(?<b>\d+(?:[.,]\d+)?)\s*(?:mm|cm|m|in)?" +
        @"(?:\s*[x×*]\s*(?<c>\d+(?:[.,]\d+)?))?\s*(?<unit>mm|cm|m|in|inch(?:es)?)\b", Opt);

    /// <summary>
    /// Three alternatives: Ti-6Al-4V with optional hyphens; a 200–499 stainless number with
    /// optional L after AISI, SAE, SS or stainless; or a four-digit grade from 1000 to 7999 with an
    /// optional -T temper. The grade is refused when a unit follows it, so '2000 mm' is not read as
    /// a grade.
    /// </summary>
    private static readonly Regex DesignationPattern = new(
        @"\bTi-?6Al-?4V\b" +
        @"|\b(?:AISI|SAE|SS|stainless(?:\s+steel)?)\s*(?<stainless>[2-4]\d{2}L?)\b" +
        @"|\b(?<grade>[1-7]\d{3})(?<temper>-T\d{1,4})?\b(?!\s*(?:mm|cm|m|in|kg|g|°)\b)", Opt);

    private static readonly Regex SculptedWords = new(
        @"\b(?:sculpted|organic|ergonomic|curved|tapered|tapering|streamlined|faired|aerodynamic|flowing|contoured|lofted)\b", Opt);

    private static readonly Regex ParametricWords = new(
        @"\b(?:parametric|adjustable|configurable|parameteri[sz]ed|driven\s+by\s+(?:variables|parameters|equations))\b", Opt);

    private static readonly Regex OnePartFileWords = new(
        @"\b(?:one|single)\s+part(?:\s+file)?\b|\bmulti-?body\b", Opt);

    /// <summary>
    /// The count is either digits or a number word up to ten, directly before parts, pieces,
    /// components or bodies.
    /// </summary>
    private static readonly Regex PartsCount = new(
        @"\b(?<count>\d+|two|three|four|five|six|seven|eight|nine|ten)\s+(?:separate\s+|distinct\s+|individual\s+)?(?:parts|pieces|components|bodies)\b", Opt);

    /// <summary>
    /// Each word sits at the index equal to its value, so Array.IndexOf in PartsIn yields the
    /// number itself.
    /// </summary>
    private static readonly string[] NumberWords = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };

    /// <summary>
    /// The criteria a brief states, read by the host. <paramref name="briefAsks"/> is the reading
    /// of the object the brief asks for; a turn that is not a brief states none.
    /// </summary>
    public static IReadOnlyList<ConceptCriterion> OfTheRequest(string? brief, ObjectToBuild briefAsks, RequestIntentKind intent)
    {
        // A blank brief, or a turn of any other intent, states no criteria.
        if (string.IsNullOrWhiteSpace(brief)
            || intent is not (RequestIntentKind.OpenBrief or RequestIntentKind.ObjectBrief or RequestIntentKind.NamedAssemblyBrief))
            return [];

        var source = brief!.Trim();
        var criteria = new List<ConceptCriterion>();
        criteria.AddRange(MassesIn(source));
        // A ceiling written in the brief wins; the reading's ceiling is added only when the text
        // gave none.
        if (!criteria.Any(c => c is ConceptCriterion.MassCeiling) && briefAsks.MassCeilingKg is { } ceiling)
            criteria.Add(new ConceptCriterion.MassCeiling(source, ceiling));
        if (Materials(source) is { } material)
            criteria.Add(material);
        criteria.AddRange(EnvelopesIn(source, approximateByDefault: false));
        // Only more than one separate part makes a multi-part criterion; its route is a single
        // part file when the reading asked for one, else an assembly.
        if (briefAsks.SeparateParts > 1)
            criteria.Add(new ConceptCriterion.MultiBody(source, briefAsks.SeparateParts, source,
                briefAsks.OnePartFile ? MultiPartRoute.OnePartFile : MultiPartRoute.Assembly));
        if (briefAsks.Sculpted)
            criteria.Add(new ConceptCriterion.Sculpted(source, source));
        if (briefAsks.Parametric)
            criteria.Add(new ConceptCriterion.Editable(source, 1));
        // The with-expression yields a copy of each record with FromTheRequest set.
        return criteria.Select(criterion => criterion with { FromTheRequest = true }).ToList();
    }

    /// <summary>
    /// The criteria a concept promises: its declared facts when it states them, else what its key
    /// specifications, title and summary say in numbers and designations.
    /// </summary>
    public static IReadOnlyList<ConceptCriterion> ParseConcept(
        string? title, string? summary, IEnumerable<string>? keySpecs, ConceptDeclaration declaration)
    {
        // Every criterion names the trimmed title as its source, or 'the concept' when the title
        // is blank.
        var source = string.IsNullOrWhiteSpace(title) ? "the concept" : title!.Trim();
        var criteria = new List<ConceptCriterion>();
        // A stated declaration is used exclusively; none of the text below is read for it.
        if (declaration is { Stated: true })
        {
            // Only a positive declared mass counts, held to the default 10% band.
            if (declaration.MassKg is { } massKg and > 0)
                criteria.Add(new ConceptCriterion.Mass(source, massKg, DefaultMassTolerance));
            if (ConceptCriterion.Material.Naming(source, declaration.Materials.Select(m => m.Designation)
                    .Where(d => !string.IsNullOrWhiteSpace(d))) is { } declared)
                criteria.Add(declared);
            // A declared envelope needs at least two dimensions, all positive, and is always
            // treated as approximate.
            if (declaration.EnvelopeMm.Count >= 2 && declaration.EnvelopeMm.All(d => d > 0))
                criteria.Add(new ConceptCriterion.Envelope(source, declaration.EnvelopeMm.ToList(), IsApproximate: true));
            if (declaration.IsMultiPart)
                criteria.Add(new ConceptCriterion.MultiBody(source, declaration.PartCount, declaration.Structure, declaration.Route));
            if (declaration.IsSculpted)
                criteria.Add(new ConceptCriterion.Sculpted(source, source));
            if (declaration.Parametric)
                criteria.Add(new ConceptCriterion.Editable(source, 1));
            return criteria;
        }

        // Masses and envelopes are read line by line, each naming its own spec line as source. A
        // concept's envelopes are approximate whatever the wording.
        var lines = (keySpecs ?? []).Where(spec => !string.IsNullOrWhiteSpace(spec)).Select(spec => spec.Trim()).ToList();
        foreach (var line in lines)
        {
            criteria.AddRange(MassesIn(line));
            criteria.AddRange(EnvelopesIn(line, approximateByDefault: true));
        }
        // Material, sculpted and parametric words are searched across title, summary and specs
        // joined by spaces, and the material is re-sourced to the title.
        var text = string.Join(" ", new[] { title, summary }.Concat(lines).Where(t => !string.IsNullOrWhiteSpace(t)));
        if (Materials(text) is { } material)
            criteria.Add(material with { Source = source });
        if (SculptedWords.IsMatch(text))
            criteria.Add(new ConceptCriterion.Sculpted(source, source));
        if (ParametricWords.IsMatch(text))
            criteria.Add(new ConceptCriterion.Editable(source, 1));
        return criteria;
    }

    /// <summary>The host's word reading of what a request asks to build, used when the model's reading failed.</summary>
    public static ObjectToBuild ObjectNamedIn(string? request)
    {
        // A blank request reads as ObjectToBuild.Unstated.
        if (string.IsNullOrWhiteSpace(request))
            return ObjectToBuild.Unstated;
        var text = request!;
        // Only the first ceiling in the text sets MassCeilingKg; a plain stated mass sets none.
        return new ObjectToBuild(
            UnbuildableForm: CapabilityBoundaries.FormInTheWords(text),
            Sculpted: SculptedWords.IsMatch(text),
            SeparateParts: PartsIn(text),
            OnePartFile: OnePartFileWords.IsMatch(text),
            Parametric: ParametricWords.IsMatch(text),
            MassCeilingKg: MassesIn(text).OfType<ConceptCriterion.MassCeiling>().Select(c => (double?)c.MaxKg).FirstOrDefault());
    }

    /// <summary>The specific alloy grade a material name carries ("6061-T6", "316L", "Ti-6Al-4V"), or null when it names none.</summary>
    public static string? ReadAlloyDesignation(string? materialName)
    {
        if (string.IsNullOrWhiteSpace(materialName))
            return null;
        var match = DesignationPattern.Match(materialName);
        return match.Success ? Designation(match) : null;
    }

    private static IEnumerable<ConceptCriterion> MassesIn(string source)
    {
        foreach (Match match in MassPattern.Matches(source))
        {
            // Number returns 0 for an unparseable value, and any non-positive value is skipped.
            var value = Number(match.Groups["value"].Value);
            if (value <= 0)
                continue;
            var unit = match.Groups["unit"].Value.ToLowerInvariant();
            // Any unit starting with k is kilograms; grams are divided by 1000, so '450 g' gives
            // 0.45 kg.
            var kg = unit.StartsWith("k", StringComparison.Ordinal) ? value : value / 1000.0;
            // A non-blank ceiling word or sign makes this a ceiling, and any tolerance in the same
            // match is then ignored.
            if (match.Groups["ceiling"].Success && match.Groups["ceiling"].Value.Trim().Length > 0)
            {
                yield return new ConceptCriterion.MassCeiling(source, kg);
                continue;
            }
            // A stated '±5%' becomes 0.05; without one the default 0.1 applies.
            var tolerance = match.Groups["tolerance"].Success ? Number(match.Groups["tolerance"].Value) / 100.0 : DefaultMassTolerance;
            yield return new ConceptCriterion.Mass(source, kg, tolerance);
        }
    }

    private static IEnumerable<ConceptCriterion> EnvelopesIn(string source, bool approximateByDefault)
    {
        foreach (Match match in EnvelopePattern.Matches(source))
        {
            // Every other unit the pattern allows ('in', 'inch', 'inches') is taken as inches, so
            // '4 x 2 in' becomes 101.6 by 50.8.
            var toMm = match.Groups["unit"].Value.ToLowerInvariant() switch
            {
                "cm" => 10.0,
                "m" => 1000.0,
                "mm" => 1.0,
                _ => 25.4,
            };
            // The third dimension is kept only when matched. Values are rounded to three decimals
            // after conversion.
            var dims = new[] { match.Groups["a"], match.Groups["b"], match.Groups["c"] }
                .Where(group => group.Success)
                .Select(group => Math.Round(Number(group.Value) * toMm, 3))
                .ToList();
            // A zero dimension drops the whole match rather than producing a partial envelope.
            if (dims.Any(d => d <= 0))
                continue;
            yield return new ConceptCriterion.Envelope(source, dims, approximateByDefault || match.Groups["approx"].Success);
        }
    }

    /// <summary>
    /// Every designation found in the text, in order of appearance, is handed to Material.Naming.
    /// </summary>
    private static ConceptCriterion.Material? Materials(string source) =>
        ConceptCriterion.Material.Naming(source, DesignationPattern.Matches(source).Cast<Match>().Select(Designation));

    private static string Designation(Match match)
    {
        // A stainless number is uppercased, so '316l' becomes '316L'.
        if (match.Groups["stainless"].Success)
            return match.Groups["stainless"].Value.ToUpperInvariant();
        // The grade keeps its digits and the temper is uppercased, so '6061-t6' becomes '6061-T6'.
        if (match.Groups["grade"].Success)
            return match.Groups["grade"].Value + match.Groups["temper"].Value.ToUpperInvariant();
        // When neither group matched, the titanium alternative did; it is returned in one fixed
        // spelling whatever hyphens or case the text used.
        return "Ti-6Al-4V";
    }

    private static int PartsIn(string text)
    {
        // Only the first count phrase in the text is used.
        var match = PartsCount.Match(text);
        if (!match.Success)
            return 0;
        var count = match.Groups["count"].Value.ToLowerInvariant();
        // Digits parse directly and a word maps through its index, so 'three pieces' gives 3.
        return int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : Array.IndexOf(NumberWords, count);
    }

    private static double Number(string text) =>
        double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
