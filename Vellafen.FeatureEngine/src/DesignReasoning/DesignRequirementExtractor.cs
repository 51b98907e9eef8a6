using System.Globalization;
using System.Text.RegularExpressions;

namespace Vellafen.FeatureEngine.DesignReasoning
{
    /// <summary>
    /// Extracts a structured design requirement from a free-text prompt using deterministic
    /// regex and a controlled vocabulary - no model, no network, no path. The prompt is a
    /// directional constraint, so dropping a quantity here silently changes the result: the
    /// extraction must be conservative, reporting nothing rather than guessing.
    /// <para>
    /// The vocabulary is domain words and units, never a model name, and never a number: a
    /// number belongs to the prompt.
    /// </para>
    /// </summary>
    public static class DesignRequirementExtractor
    {
        private static readonly RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Compiled;
        private static readonly Regex MassKg = new(@"(\d+(?:\.\d+)?)\s*(?:kg|kilograms?|kgs)\b", Opt);
        /// <summary>
        /// The lookahead keeps a torque figure from being read as a force: "40 N·m", "40 N.m", "40
        /// N-m", "40 N/m" and "40 N m" fail here, while "40 N" and "40 newtons" match.
        /// </summary>
        private static readonly Regex ForceN = new(@"(\d+(?:\.\d+)?)\s*(?:n|newtons?)\b(?![·.\-/\s]?m\b)", Opt);
        private static readonly Regex Rpm = new(@"(\d+(?:\.\d+)?)\s*rpm\b", Opt);
        /// <summary>
        /// Accepts "6 axis", "6-axis", "6th axis", "6 DOF" and "6 degrees of freedom"; only the
        /// leading integer is captured.
        /// </summary>
        private static readonly Regex AxisCnt = new(@"(\d+)(?:st|nd|rd|th)?\s*[- ]?\s*(?:axis|axes|dof|degrees?\s+of\s+freedom)\b", Opt);
        /// <summary>
        /// Two alternatives: keyword before the number (groups 1 and 2) or number before the
        /// keyword (groups 3 and 4). The lazy \D{0,12}? lets up to twelve non-digits sit between
        /// them, so a stray digit in that gap breaks the match.
        /// </summary>
        private static readonly Regex ReachLen = new(
            @"(?:reach|arm|lever|length|span|long|extend[s]?)\D{0,12}?(\d+(?:\.\d+)?)\s*(mm|cm|m)\b|(\d+(?:\.\d+)?)\s*(mm|cm|m)\b\D{0,12}?(?:reach|arm|lever|long)",
            Opt);

        // Domain vocabulary: what kind of thing is being designed, read off the prompt's words
        // rather than off any one named input. Every entry is a noun a mechanical designer uses.
        private static readonly (string Noun, string[] Words)[] DomainVocab =
        {
            ("robotic arm", new[] { "robotic arm", "robot arm", "manipulator", "6th axis", "sixth axis", "robot axis" }),
            ("gripper", new[] { "gripper", "grip", "gripping", "end effector", "end-effector", "clamp", "jaw" }),
            ("conveyor", new[] { "conveyor", "belt" }),
            ("gearbox", new[] { "gearbox", "gear box", "reducer", "gear reduction" }),
            ("bearing", new[] { "bearing", "pivot", "journal" }),
            ("shaft", new[] { "shaft", "axle", "spindle" }),
            ("bracket", new[] { "bracket", "mount", "mounting" }),
            ("frame", new[] { "frame", "chassis", "structure", "base plate", "baseplate" }),
            ("fixture", new[] { "fixture", "jig" }),
            ("flange", new[] { "flange", "coupling" }),
        };

        private static readonly string[] MaterialWords = { "aluminum", "aluminium", "stainless", "titanium", "steel", "cast iron" };

        /// <summary>Parses the quantities and the domain out of <paramref name="text"/>.</summary>
        /// <remarks>Every value absent from the prompt stays <c>null</c>: the caller must see that
        /// a quantity was not requested, not receive a default that pretends otherwise.</remarks>
        public static ExtractedRequirement Extract(string text)
        {
            // A null prompt is treated as empty, so every regex simply fails and every quantity
            // stays null.
            text ??= "";
            // Only the first match of each pattern counts; a later, different figure for the same
            // quantity is ignored.
            double? mass = FirstDouble(MassKg, text);
            double? force = FirstDouble(ForceN, text);
            double? rpm = FirstDouble(Rpm, text);
            int? axes = FirstInt(AxisCnt, text);
            double? reachMm = ExtractReachMm(text);
            string? material = ExtractMaterialHint(text);

            var nouns = new List<string>();
            foreach ((string noun, string[] words) in DomainVocab)
            {
                // This is a plain substring test, so "grip" also hits inside "gripper" and one
                // word can add several nouns; a noun is added at most once because the loop visits
                // each vocabulary entry once.
                if (words.Any(word => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    nouns.Add(noun);
                }
            }

            return new ExtractedRequirement
            {
                PayloadKg = mass,
                ForceN = force,
                ReachMm = reachMm,
                Rpm = rpm,
                AxisCount = axes,
                MaterialHint = material,
                DomainNouns = nouns
            };
        }

        private static double? ExtractReachMm(string text)
        {
            Match reach = ReachLen.Match(text);
            if (!reach.Success)
            {
                return null;
            }

            // Exactly one alternative of ReachLen matched, so the number and unit come from groups
            // 1 and 2, or else from 3 and 4.
            string numberText = reach.Groups[1].Success ? reach.Groups[1].Value : reach.Groups[3].Value;
            string unit = (reach.Groups[2].Success ? reach.Groups[2].Value : reach.Groups[4].Value).ToLowerInvariant();
            if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return null;
            }

            // Anything that is neither "m" nor "cm" can only be "mm" given the regex, so it passes
            // through unchanged; "35 cm" becomes 350.
            return unit switch
            {
                "m" => Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(value),
                "cm" => value * 10.0,
                _ => value
            };
        }

        /// <summary>
        /// A grade number named in the prompt ("6061") beats a generic word ("aluminum"); a
        /// shorter number only counts as a grade when a generic material word is also present.
        /// </summary>
        private static string? ExtractMaterialHint(string text)
        {
            bool genericPresent = MaterialWords.Any(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            // Grades are scanned in MaterialLibrary.All order and the first matching token wins.
            foreach (MaterialGrade grade in MaterialLibrary.All)
            {
                foreach ((string token, int length) in GradeTokens(grade.Name))
                {
                    // A grade number of four or more digits counts on its own; a three-digit one
                    // ("304") is accepted only beside a generic material word, so a stray "304" in
                    // a dimension is not taken for a grade. Word boundaries stop "6061" matching
                    // inside "60612".
                    if ((length >= 4 || genericPresent) && Regex.IsMatch(
                        text, @"\b" + Regex.Escape(token) + @"\b", RegexOptions.IgnoreCase))
                    {
                        return token;
                    }
                }
            }

            // With no grade found, the first generic word in MaterialWords order is returned, so
            // "stainless steel" yields "stainless" because it comes before "steel".
            foreach (string word in MaterialWords)
            {
                if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return word;
                }
            }

            return null;
        }

        private static IEnumerable<(string Text, int Length)> GradeTokens(string name)
        {
            // Every run of three or more digits in the grade name is a candidate token, and its
            // length feeds the four-digit rule.
            foreach (Match run in Regex.Matches(name, @"\d{3,}"))
            {
                yield return (run.Value, run.Value.Length);
            }
        }

        private static double? FirstDouble(Regex rx, string text)
        {
            Match m = rx.Match(text);
            // Invariant culture makes "2.5" parse the same on every machine; a number that fails
            // to parse gives null rather than zero.
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                ? v
                : null;
        }

        private static int? FirstInt(Regex rx, string text)
        {
            Match m = rx.Match(text);
            return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                ? v
                : null;
        }
    }
}
