namespace Vellafen.FeatureEngine.DesignReasoning;

/// <summary>A named engineering grade with the property the analyser reads — its yield strength.</summary>
/// <remarks>
/// <para>
/// Yield strength is the gate between a safe part and a bent one, so the analyser wants a real value for
/// whatever the part is actually made of rather than a constant that was true for one alloy and misleading
/// for everything else. Values are nominal room-temperature figures.
/// </para>
/// </remarks>
public sealed record MaterialGrade(string Name, string Category, double YieldMPa, double UltimateMPa,
    double ElasticModulusGPa, double DensityKgM3)
{
    /// <summary>Shear yield by the von Mises estimate, <c>0.577 · σ_y</c>.</summary>
    public double ShearYieldMPa => 0.577 * YieldMPa;
}

/// <summary>The engineering-material reference the analyser reads: yield, modulus and density for the grade the model says the part is made of.</summary>
/// <remarks>
/// Grades are nominal room-temperature values. The name a SolidWorks material string is matched against is the
/// only contract; an unrecognised material falls back to the 1045 default, because silently analysing in the
/// wrong material is worse than analysing in a conservative one.
/// </remarks>
public static class MaterialLibrary
{
    /// <summary>How close a grade's density must be to the value read off a model for it to count as agreeing (3 per cent).</summary>
    public const double DensityMatchFraction = 0.03;

    private static readonly IReadOnlyList<MaterialGrade> Grades =
    [
        new("Structural steel S235", "steel", 235, 360, 210, 7850),
        new("Structural steel S355", "steel", 355, 490, 210, 7850),
        new("Mild steel AISI 1018", "steel", 370, 440, 205, 7870),
        new("Medium carbon AISI 1045", "steel", 530, 625, 205, 7870),
        new("Alloy steel AISI 4140 (QT)", "steel", 655, 950, 210, 7850),
        new("Stainless 304", "stainless", 215, 505, 193, 8000),
        new("Stainless 316", "stainless", 240, 550, 193, 8000),
        new("Aluminum 6061-T6", "aluminum", 276, 310, 69, 2700),
        new("Aluminum 7075-T6", "aluminum", 503, 572, 71, 2810),
        new("Titanium Ti-6Al-4V", "titanium", 880, 950, 114, 4430),
        new("Cast iron (grey, class 40)", "cast_iron", 293, 293, 100, 7200),
        new("Structural steel ASTM A36", "steel", 250, 400, 200, 7850),
        new("Alloy steel AISI 4340 (QT)", "steel", 710, 1110, 205, 7850),
        new("Stainless 316L", "stainless", 170, 485, 193, 8000),
        new("Stainless 17-4 PH (H900)", "stainless", 1170, 1310, 197, 7800),
        new("Aluminum 2024-T3", "aluminum", 345, 483, 73, 2780),
        new("Aluminum 5052-H32", "aluminum", 193, 228, 70, 2680),
        new("Titanium grade 2 (CP)", "titanium", 275, 345, 105, 4510),
        new("Inconel 718 (aged)", "superalloy", 1035, 1275, 200, 8190),
        new("Inconel 625", "superalloy", 414, 827, 208, 8440),
        new("Hastelloy X", "superalloy", 345, 755, 205, 8220),
        new("Monel 400", "superalloy", 240, 550, 179, 8800),
        new("Brass C360 (free cutting)", "brass", 310, 400, 97, 8500),
        new("Bronze C932 (bearing)", "bronze", 125, 240, 100, 8930),
        new("Copper C110 (ETP, hard)", "copper", 310, 345, 117, 8940),
        new("Magnesium AZ31B", "magnesium", 200, 260, 45, 1770),
        new("PEEK (unfilled)", "polymer", 100, 100, 4, 1300),
        new("Nylon 6/6 (dry)", "polymer", 82, 82, 3, 1140),
        new("Acetal POM (Delrin)", "polymer", 70, 70, 3, 1410),
        new("Polycarbonate", "polymer", 62, 66, 2, 1200),
        new("ABS", "polymer", 43, 43, 2, 1040),
        new("PTFE", "polymer", 23, 28, 1, 2200),
    ];

    /// <summary>The whole library, in the order it is written.</summary>
    public static IReadOnlyList<MaterialGrade> All { get; } = Grades;

    // Shortest word, among those holding a digit, that counts as a grade token.
    private const int ShortestGradeToken = 3;

    /// <summary>The grade tokens named above.</summary>
    private static readonly IReadOnlySet<string> GradeTokens =
        Grades.SelectMany(grade => TokensOf(grade.Name)).ToHashSet(StringComparer.Ordinal).ToReadOnlySet();

    /// <summary>Whether a material string names a grade or a family this library knows.</summary>
    public static bool NamesAMaterial(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // A word counts if it is exactly a grade token, or if it has no digits and names a family
        // on its own, magnesium and the superalloys included; the words with no digits, taken
        // together, may also name a two-word family such as cast iron. Digit-bearing words that are
        // not exact tokens are ignored, so "1045x" does not count.
        var plain = string.Join(" ", WordsOf(text).Where(word => !word.Any(char.IsDigit)));
        return WordsOf(text).Any(word => GradeTokens.Contains(word)
            || !word.Any(char.IsDigit) && (TryClassify(word, out _)
                || FamilyMatch(word) is { Category: "magnesium" or "superalloy" }))
            || TryClassify(plain, out _);
    }

    /// <summary>The default grade, medium carbon AISI 1045.</summary>
    public static MaterialGrade Default => Grades.First(g => g.Name.Contains("1045"));

    /// <summary>Matches the model's material string against a known grade; the <see cref="Default"/> when it names none.</summary>
    public static MaterialGrade Resolve(string? hint) => TryResolve(hint, out var grade) ? grade : Default;

    /// <summary>Matches the model's material string against a known grade, by any token of its name; <c>false</c> when it names none and the <see cref="Default"/> applies.</summary>
    public static bool TryResolve(string? hint, out MaterialGrade grade)
    {
        // Set before any return so the out value is never unassigned; it is also the result on
        // every false path.
        grade = Default;
        if (string.IsNullOrWhiteSpace(hint))
        {
            // Blank or missing text counts as resolved: true with the default. Only non-blank text
            // that names nothing returns false.
            return true; // nothing modelled — the default grade
        }

        var h = hint.Trim().ToLowerInvariant();
        // The grade with the longest token inside the text wins and list order breaks ties, so
        // reordering the list can change which grade a string resolves to. The match is a
        // substring test, so "aisi1045x" still finds "1045".
        var named = NamedGrade(h);
        if (named is not null)
        {
            grade = named;
            return true;
        }

        // Family words are tried only after every grade token has failed, so "aluminum 7075" lands
        // on 7075-T6, not on the family's 6061.
        var family = FamilyMatch(h);
        if (family is not null)
        {
            grade = family;
            return true;
        }

        return false;
    }

    // The grade whose longest token occurs in the text; list order breaks ties.
    private static MaterialGrade? NamedGrade(string h) =>
        Grades.Where(g => TokensOf(g.Name).Any(t => h.Contains(t)))
            .OrderByDescending(g => TokensOf(g.Name).Where(t => h.Contains(t)).Max(t => t.Length))
            .FirstOrDefault();

    // What no grade's token named: the common words people actually type for a material, cut to a
    // representative grade of that family. A name that names none of these returns null.
    private static MaterialGrade? FamilyMatch(string h)
    {
        // The branches are ordered, and the first substring hit wins. "stainless steel" stops at
        // stainless before the bare "steel" test at the end, and "cast iron" stops at iron.
        if (h.Contains("alumin"))
        {
            return Grades.First(g => g.Name.Contains("6061"));
        }

        if (h.Contains("stainless") || h.Contains("inox"))
        {
            return Grades.First(g => g.Name.Contains("Stainless 304"));
        }

        if (h.Contains("titan"))
        {
            return Grades.First(g => g.Category == "titanium");
        }

        if (h.Contains("iron"))
        {
            return Grades.First(g => g.Name.Contains("Cast iron"));
        }

        if (h.Contains("inconel") || h.Contains("superalloy"))
        {
            return Grades.First(g => g.Name.Contains("Inconel 718"));
        }

        if (h.Contains("hastelloy"))
        {
            return Grades.First(g => g.Name.Contains("Hastelloy"));
        }

        if (h.Contains("monel"))
        {
            return Grades.First(g => g.Name.Contains("Monel"));
        }

        if (h.Contains("brass"))
        {
            return Grades.First(g => g.Category == "brass");
        }

        if (h.Contains("bronze"))
        {
            return Grades.First(g => g.Category == "bronze");
        }

        if (h.Contains("copper"))
        {
            return Grades.First(g => g.Category == "copper");
        }

        if (h.Contains("magnes"))
        {
            return Grades.First(g => g.Category == "magnesium");
        }

        if (h.Contains("peek"))
        {
            return Grades.First(g => g.Name.Contains("PEEK"));
        }

        if (h.Contains("nylon") || h.Contains("polyamide"))
        {
            return Grades.First(g => g.Name.Contains("Nylon"));
        }

        if (h.Contains("acetal") || h.Contains("delrin") || h.Contains("pom"))
        {
            return Grades.First(g => g.Name.Contains("Acetal"));
        }

        if (h.Contains("polycarb"))
        {
            return Grades.First(g => g.Name.Contains("Polycarbonate"));
        }

        if (h.Contains("ptfe") || h.Contains("teflon"))
        {
            return Grades.First(g => g.Name.Contains("PTFE"));
        }

        // A plain substring test here, unlike the whole-word test in TryClassify.
        if (h.Contains("abs"))
        {
            return Grades.First(g => g.Name == "ABS");
        }

        return h.Contains("steel") ? Default : null; // bare "Steel" — the default, a steel grade too; anything else names none
    }

    /// <summary>The family a material string names, as the word the design heuristics branch on (<c>steel</c>, <c>stainless</c>, <c>aluminum</c>, <c>titanium</c>, <c>cast_iron</c>, <c>brass</c>, <c>bronze</c>, <c>copper</c>, <c>polymer</c>) — or <c>false</c> when it names none, so the caller keeps its screening default.</summary>
    /// <remarks>
    /// A named grade's own tokens are tried first; otherwise the family is read from common material words.
    /// </remarks>
    public static bool TryClassify(string hint, out string category)
    {
        category = string.Empty;
        if (string.IsNullOrWhiteSpace(hint))
        {
            return false;
        }

        var h = hint.Trim().ToLowerInvariant();
        // This uses the same longest-token rule as TryResolve, so both methods agree on any
        // string that names a grade.
        var named = NamedGrade(h);
        if (named is not null)
        {
            category = named.Category;
            return true;
        }

        // The order of these tests decides overlaps: stainless is checked before steel, so
        // "stainless steel" is stainless and not steel. Superalloy, magnesium and the bare word
        // "iron" have no branch here, though FamilyMatch accepts them.
        category = h.Contains("stainless") || h.Contains("inox") ? "stainless"
            : h.Contains("alumin") ? "aluminum"
            : h.Contains("titan") ? "titanium"
            : h.Contains("cast iron") || h.Contains("grey iron") || h.Contains("gray iron") ? "cast_iron"
            : h.Contains("brass") ? "brass"
            : h.Contains("bronze") ? "bronze"
            : h.Contains("copper") ? "copper"
            : h.Contains("nylon") || h.Contains("polycarbonate") || h.Contains("polypropylene") || h.Contains("acetal")
              || h.Contains("plastic") || HasWord(h, "abs") || HasWord(h, "pom") || HasWord(h, "peek") || HasWord(h, "ptfe") ? "polymer"
            : h.Contains("steel") ? "steel" : string.Empty;
        return category.Length > 0;
    }

    /// <summary>The family a density unambiguously says, or <c>false</c> when grades of more than one family (or none) agree with it, which the caller leaves the neutral default to say.</summary>
    /// <remarks>
    /// A grade agrees when its density lies within <see cref="DensityMatchFraction"/> of the value read off the model.
    /// Only when every agreeing grade shares one family is that family named; <c>8,000</c> for instance sits within
    /// the window of steels, stainless grades and a superalloy alike, so it declines.
    /// </remarks>
    public static bool TryClassifyDensity(double kilogramsPerCubicMetre, out string category)
    {
        // The window scales with each grade's own density, not the input. For 2700: 6061 spans
        // 2619–2781, 2024 spans 2696.6–2863.4, 5052 spans 2599.6–2760.4, and 7075 starts at
        // 2725.7. All the agreeing grades are aluminum, so the family is named.
        var agreeing = Grades
            .Where(grade => Math.Abs(grade.DensityKgM3 - kilogramsPerCubicMetre) <= grade.DensityKgM3 * DensityMatchFraction)
            .Select(grade => grade.Category)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // No agreeing grade, or grades from two or more families, both give an empty category and
        // false. Zero or negative densities agree with no grade.
        category = agreeing.Count == 1 ? agreeing[0] : string.Empty;
        return category.Length > 0;
    }

    // Whole-word presence, so "pom" is not inside "megapom" and "abs" does not match "absolute".
    private static bool HasWord(string haystack, string word)
    {
        // The search restarts one character past each hit rather than past its end, so a rejected
        // hit never hides a later, bounded occurrence.
        for (var start = haystack.IndexOf(word, StringComparison.Ordinal); start >= 0; start = haystack.IndexOf(word, start + 1, StringComparison.Ordinal))
        {
            // Only letters and digits count as word characters. Punctuation, spaces and the string
            // ends are all boundaries, so "abs-m30" matches "abs".
            var boundaryBefore = start == 0 || !char.IsLetterOrDigit(haystack[start - 1]);
            var end = start + word.Length;
            var boundaryAfter = end >= haystack.Length || !char.IsLetterOrDigit(haystack[end]);
            if (boundaryBefore && boundaryAfter)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only words of three or more characters that contain a digit become tokens. "Aluminum
    /// 6061-T6" gives "6061" but not "t6", and "Ti-6Al-4V" gives "6al" but not "4v", which keeps
    /// very short tokens from matching almost anything.
    /// </summary>
    private static IEnumerable<string> TokensOf(string name) =>
        WordsOf(name).Where(word => word.Length >= ShortestGradeToken && word.Any(char.IsDigit));

    // Lower-cased runs of letters and digits; every other character separates words.
    private static IEnumerable<string> WordsOf(string text)
    {
        var current = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                // Consecutive separators produce no empty words.
                if (current.Length > 0)
                {
                    yield return current.ToString();
                }

                current.Clear();
            }
        }

        // The last word has no separator after it, so it is emitted here.
        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

}
