using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vellafen.FeatureEngine.DesignReasoning;

namespace Vellafen.AddIn.Core.DynamicContext;

// Section by typography, not by word; the sentence is the clause.
internal static class AnswerClaimReader
{
    /// <summary>
    /// The upper bound keeps the later cast of a count to long in range.
    /// </summary>
    private const int MaximumCountableInteger = int.MaxValue;

    // A lead is read back from the subject word's own end: the
    // characters between that word and the claimed number.
    private const int SubjectLeadWindow = 80;

    // How far an axis letter may stand from its length.
    private const int AxisWindow = 24;

    /// <summary>
    /// Plain space is absent on purpose; spaced groups are read by TryReadAsciiGroups.
    /// </summary>
    private static readonly char[] GroupSpaces = ['\u00A0', '\u202F', '\u2009'];

    // Every space these texts use, for lexing runs.
    private static readonly char[] SpaceCharacters =
        [' ', '\u00A0', '\u202F', '\u2009'];
    /// <summary>
    /// Both cases of x are listed so that "58 X 130" links as well.
    /// </summary>
    private static readonly char[] DimensionSeparators = ['x', 'X', '×', '*'];
    private static readonly char[] MoneySymbols = ['$', '£', '€', '¥', '₹'];
    private static readonly char[] AxisLetters = ['X', 'Y', 'Z'];

    private static readonly char[] ClauseSeparators = [',', ';', '，', '、', '；'];
    private static readonly char[] SentenceEnders =
        ['.', '!', '?', '\n', '\r', '。', '！', '？'];
    private static readonly char[] CaptureStops =
        [',', ';', ':', '.', '!', '?', '(', ')', '\n', '\r',
         '。', '、', '，', '！', '？'];

    /// <summary>
    /// Codes are matched whole and without regard to case, so "usd" and "USD" both mark money.
    /// </summary>
    private static readonly HashSet<string> MoneyCodes = new(
        new[] { "usd", "eur", "gbp", "jpy", "cny", "chf", "cad" },
        System.StringComparer.OrdinalIgnoreCase);

    private static readonly ClaimTopic[] NamedSubjects =
        [ClaimTopic.SolidBody, ClaimTopic.UniquePart, ClaimTopic.ComponentInstance];
    private static readonly ClaimTopic[] GenericSubjects = [ClaimTopic.Part];
    private static readonly ClaimTopic[] NounPhraseTopics =
        [ClaimTopic.CountModifier, ClaimTopic.CountLink, ClaimTopic.SolidBody,
         ClaimTopic.UniquePart, ClaimTopic.ComponentInstance, ClaimTopic.Part];
    private static readonly ClaimTopic[] LinkTopics =
        [ClaimTopic.CountModifier, ClaimTopic.CountLink];
    private static readonly ClaimTopic[] ModifierTopics =
        [ClaimTopic.SolidModifier, ClaimTopic.CountModifier, ClaimTopic.CountLink];

    private const int DimensionTripleLength = 3;

    private const int LongestUnitToken = 12;
    private const int GroupedDigits = 3;
    private const int LongestGroupedLead = 3;
    private const int SubjectNounWindow = 40;
    private const int MaterialCaptureLength = 32;
    private const char MicroSign = '\u00B5';

    /// <summary>
    /// Entry point. Null, empty or all-whitespace text gives the empty result. Otherwise every
    /// number is lexed once, and each reader below works over that one token list and one sentence
    /// split.
    /// </summary>
    internal static AnswerClaims Read(string? answerText)
    {
        var text = answerText ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return AnswerClaims.Empty;
        }

        var sentences = Sentences(text);
        var tokens = Lex(text);

        var triples = ReadTriples(text, tokens, out var spent);
        var scalars = new List<ClaimedQuantity>();
        var techline = new List<double>();
        var anySeparatorChoice = false;
        foreach (var token in tokens)
        {
            // A currency symbol before the number or a currency code
            // after it marks the answer as talking about money.
            if (PrecededByMoneySymbol(text, token) ||
                FollowedByMoneyCode(text, token))
            {
                // The flag is only ever set, never cleared: one money mention anywhere marks the
                // whole answer. This test runs before the unit check, so numbers without a unit
                // count too.
                anySeparatorChoice = true;
            }

            if (token.Unit is not { } unit)
            {
                continue;
            }

            var sentence = SentenceOf(sentences, token.Start);

            // A number stated per item is not a claim about the model.
            if (Mentions(text, sentence, ClaimTopic.PerItem))
            {
                continue;
            }

            if (unit.Dimension == ClaimDimension.Mass)
            {
                // A unit that is also a prose word counts as a mass only when the sentence also
                // speaks of mass.
                if (token.UnitIsAmbiguous && !Mentions(text, sentence, ClaimTopic.Mass))
                {
                    continue;
                }

                foreach (var value in token.Values)
                {
                    // Every reading of an ambiguous number is claimed as a mass. "1.234 kg" yields
                    // both 1234 and 1.234, scaled to the canonical unit.
                    scalars.Add(new ClaimedQuantity(
                        value * unit.ToCanonical, token.Text));
                }

                continue;
            }

            // A length outside a mass claim is kept here only in a sentence about a bolt circle,
            // and only its first reading is used.
            if (!Mentions(text, sentence, ClaimTopic.BoltCircle))
            {
                continue;
            }

            techline.Add(token.Values[0] * unit.ToCanonical);
        }

        return new AnswerClaims(
            scalars,
            triples
                .Where(t => DescribesThisModel(
                    text, SentenceOf(sentences, t.At), t.At))
                .Select(t => t.Mm)
                .ToList(),
            ReadAxisLengths(text, tokens, sentences),
            techline,
            ReadClearances(text, tokens, sentences, spent),
            ReadCounts(text, tokens, sentences, spent),
            ReadMaterials(text, tokens, sentences),
            anySeparatorChoice);
    }

    // A box or axis length counts only when an envelope word leads
    // it and the sentence does not disown the model.
    private static bool DescribesThisModel(
        string text, TextSpan sentence, int claimAt)
    {
        // Both conditions must hold: a disowning clause overrules an envelope word.
        return
            !Disowned(text, sentence) &&
            LeadsTheClaim(text, sentence, claimAt, ClaimTopic.Envelope);
    }

    // A clause about another model, or about every instance, is not
    // about this model.
    private static bool Disowned(string text, TextSpan sentence)
    {
        return
            Mentions(text, sentence, ClaimTopic.NotThisModel) ||
            Mentions(text, sentence, ClaimTopic.PerItem);
    }

    private static bool LeadsTheClaim(
        string text, TextSpan sentence, int claimAt, ClaimTopic topic)
    {
        return AnswerClaimVocabulary.Hits(In(text, sentence), topic)
            .Any(hit =>
            {
                // Measured from the word's end to the number.
                var lead = claimAt - (sentence.Start + hit.End);
                return lead >= 0 && lead <= SubjectLeadWindow;
            });
    }

    private static bool Mentions(
        string text, TextSpan span, ClaimTopic topic)
    {
        return AnswerClaimVocabulary.Mentions(In(text, span), topic);
    }

    private static string In(string text, TextSpan span)
    {
        // A zero-length span yields "" without calling Substring.
        return span.Length > 0
            ? text.Substring(span.Start, span.End - span.Start)
            : string.Empty;
    }

    // Sentences are sections: a clause by its own typography, and
    // the end of the text closes the last one.
    private static IReadOnlyList<TextSpan> Sentences(string text)
    {
        var sections = new List<TextSpan>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (!SentenceEnders.Contains(text[i]))
            {
                continue;
            }

            // A dot straight before a non-space stays inside the sentence, which also keeps
            // decimals like "3.5" from splitting it.
            if (text[i] == '.' && i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]))
            {
                // "1.VEL_79_180" and "ring).1.X" are model names, not
                // sentences: a dot ends a clause at a breathing space.
                continue;
            }

            sections.Add(new TextSpan(start, i + 1));
            start = i + 1;
        }

        if (start < text.Length)
        {
            sections.Add(new TextSpan(start, text.Length));
        }

        return sections;
    }

    private static TextSpan SentenceOf(
        IReadOnlyList<TextSpan> sentences, int at)
    {
        foreach (var sentence in sentences)
        {
            if (sentence.Covers(at))
            {
                return sentence;
            }
        }

        // An offset outside every sentence gets an empty span. In() then yields "", so no topic is
        // ever mentioned for it.
        return new TextSpan(at, at);
    }

    // A number and the word beside it are one token.
    private static List<NumberToken> Lex(string text)
    {
        var tokens = new List<NumberToken>();
        var i = 0;
        while (i < text.Length)
        {
            if (!char.IsAsciiDigit(text[i]))
            {
                i++;
                continue;
            }

            var start = i;
            var numberEnd = ScanNumber(text, start);
            // Only the narrow and no-break spaces are removed here. Plain spaces never enter the
            // raw text, because ScanNumber stops at them.
            var raw = WithoutGroupSpaces(text[start..numberEnd]);
            var candidates = ParseCandidates(raw);
            var plainInteger = raw.All(char.IsAsciiDigit);
            if (TryReadAsciiGroups(
                    text, start, numberEnd, out var groupedEnd, out var grouped))
            {
                numberEnd = groupedEnd;
                candidates = grouped;
                // A number joined across plain spaces is never a plain integer, so "38 224" never
                // becomes a count.
                plainInteger = false;
            }

            if (candidates.Count == 0)
            {
                i = numberEnd;
                continue;
            }

            var unit = TryReadUnit(text, numberEnd);
            var unitEnd = unit?.End ?? numberEnd;
            tokens.Add(new NumberToken(
                start, numberEnd, unitEnd, candidates, plainInteger,
                unit?.Unit, unit?.Ambiguous ?? false,
                text[start..unitEnd].Trim()));

            i = numberEnd;
        }

        return tokens;
    }

    private static int ScanNumber(string text, int start)
    {
        var end = start;
        while (end < text.Length)
        {
            if (char.IsAsciiDigit(text[end]))
            {
                end++;
                continue;
            }

            // A decimal mark or group space continues the number
            // only when a digit follows it.
            if (IsInsideANumber(text[end]) &&
                end + 1 < text.Length && char.IsAsciiDigit(text[end + 1]))
            {
                end++;
                continue;
            }

            break;
        }

        return end;
    }

    // `38 224` written with plain spaces between three-digit groups
    // is one grouped number; the last group alone is kept as a
    // second reading.
    private static bool TryReadAsciiGroups(
        string text, int start, int end,
        out int groupedEnd, out IReadOnlyList<double> values)
    {
        groupedEnd = end;
        values = [];
        var lead = text[start..end];
        if (lead.Length > LongestGroupedLead ||
            !lead.All(char.IsAsciiDigit))
        {
            return false;
        }

        var raw = lead;
        var last = lead;
        var at = end;
        // Each pass consumes one plain space and exactly three digits. The lead before the first
        // group is at most three digits, so "1234 567" is not grouped.
        for (; IsAsciiGroupAt(text, at); at += GroupedDigits + 1)
        {
            last = text[(at + 1)..(at + 1 + GroupedDigits)];
            raw += last;
        }

        // No group followed the lead, so the number stays as ScanNumber read it.
        if (at == end)
        {
            return false;
        }

        var fraction = string.Empty;
        if (at + 1 < text.Length &&
            text[at] is ',' or '.' &&
            char.IsAsciiDigit(text[at + 1]))
        {
            var fractionEnd = at + 1;
            while (fractionEnd < text.Length &&
                   char.IsAsciiDigit(text[fractionEnd]))
            {
                fractionEnd++;
            }

            fraction = "." + text[(at + 1)..fractionEnd];
            at = fractionEnd;
        }

        groupedEnd = at;
        // The full grouped reading comes first and the last group alone second: "38 224" gives
        // 38224 and then 224, and "1 234.5" gives 1234.5 and then 234.5.
        values = Parse(raw + fraction).Concat(Parse(last + fraction)).ToList();
        return values.Count > 0;
    }

    private static bool IsAsciiGroupAt(string text, int at)
    {
        if (at + 1 + GroupedDigits > text.Length ||
            text[at] != ' ')
        {
            return false;
        }

        for (var i = 1; i <= GroupedDigits; i++)
        {
            if (!char.IsAsciiDigit(text[at + i]))
            {
                return false;
            }
        }

        var after = at + 1 + GroupedDigits;
        // A fourth digit right after the group means it is not a group: "12 3456" stays two
        // numbers.
        return after == text.Length || !char.IsAsciiDigit(text[after]);
    }

    private static bool IsInsideANumber(char c)
    {
        return c is ',' or '.' or '\u00A0' or '\u202F' or '\u2009';
    }

    // `1 234` and `1 234,5` are ONE number: the group spaces go.
    private static string WithoutGroupSpaces(string raw)
    {
        return raw.IndexOfAny(GroupSpaces) < 0
            ? raw
            : new string(raw.Where(c => Array.IndexOf(GroupSpaces, c) < 0).ToArray());
    }

    private static IReadOnlyList<double> ParseCandidates(string raw)
    {
        var dots = raw.Count(c => c == '.');
        var commas = raw.Count(c => c == ',');
        if (dots == 0 && commas == 0)
        {
            return Single(raw);
        }

        // Both marks are present, so the later one is the decimal: "1.234,5" gives 1234.5 and
        // "1,234.5" gives 1234.5.
        if (dots > 0 && commas > 0)
        {
            // The one written last is the decimal mark.
            return Single(Normalize(raw, raw.LastIndexOf('.') > raw.LastIndexOf(',') ? '.' : ','));
        }

        var mark = dots > 0 ? '.' : ',';
        var marks = dots > 0 ? dots : commas;
        // "1,234,567" or "1.234.567" gives 1234567 with no fraction.
        if (marks > 1)
        {
            // One separator, repeated, is a grouping mark in either
            // language.
            return Single(raw.Replace(mark.ToString(), string.Empty));
        }

        // This is the count of digits after the single mark. "44.241" has 3 after a lead of 2, so
        // it is ambiguous. "1.2345" has 4 and "1234.567" has a lead of 4, so each of those has
        // only one reading.
        var fractionLength = raw.Length - raw.IndexOf(mark) - 1;
        if (fractionLength != 3 || raw.IndexOf(mark) > 3)
        {
            // A fraction is not three digits and a lead is not a
            // group; neither mark is capable of meaning anything else.
            return Single(Normalize(raw, mark));
        }

        // Exactly three digits after exactly one separator: either a
        // grouped number (`1.234`) or a fraction (`44.241`) - and
        // nothing in the text says which, so both readings are
        // returned.
        return Parse(raw.Replace(mark.ToString(), string.Empty))
            .Concat(Parse(Normalize(raw, mark)))
            .ToList();
    }

    private static string Normalize(string raw, char decimalMark)
    {
        // The other mark is dropped as grouping, then the decimal mark becomes '.' for the
        // invariant-culture parse. For example, "1.234,5" with ',' becomes "1234.5".
        return raw.Replace(decimalMark == '.' ? "," : ".", string.Empty)
            .Replace(decimalMark, '.');
    }

    private static IReadOnlyList<double> Single(string normalized)
    {
        return Parse(normalized).ToList();
    }

    private static IEnumerable<double> Parse(string normalized)
    {
        if (double.TryParse(
                normalized,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value))
        {
            yield return value;
        }
    }

    private static UnitMatch? TryReadUnit(string text, int from)
    {
        var at = SkipSpaces(text, from);
        if (at >= text.Length)
        {
            return null;
        }

        // The quote mark is read only when nothing measuring something else follows it. The quote
        // itself is the unit's end.
        if (text[at] == '"')
        {
            // A value followed by a quote is a length in inches.
            if (!MeasuresSomethingElse(text, at + 1))
            {
                return new UnitMatch(AnswerClaimUnits.InchMark, at + 1, false);
            }

            return null;
        }

        var end = at;
        while (end < text.Length &&
               end - at < LongestUnitToken &&
               (char.IsLetter(text[end]) || text[end] == MicroSign))
        {
            end++;
        }

        if (end == at)
        {
            return null;
        }

        if (!TryReadUnitToken(text, at, ref end, out var unit))
        {
            return null;
        }

        if (MeasuresSomethingElse(text, end))
        {
            return null;
        }

        // This applies only to units flagged as prose words, and only when an ASCII word follows
        // after spaces.
        var ambiguous = unit.AmbiguousWithProse && FollowedByAWord(text, end);

        // A unit symbol that is also a prose word, followed by a
        // word, is prose - except for mass, which keeps it marked as
        // ambiguous.
        return ambiguous && unit.Dimension != ClaimDimension.Mass
            ? null
            : new UnitMatch(unit, end, ambiguous);
    }

    // A unit symbol may run straight on into kana ("mmの"); when the
    // whole run is no unit, it retreats to the symbol before the
    // kana.
    private static bool TryReadUnitToken(
        string text, int at, ref int end, out ClaimUnit unit)
    {
        if (AnswerClaimUnits.TryRead(text[at..end], out unit))
        {
            return true;
        }

        // A run that starts with an ASCII letter and holds no kana is not retreated.
        if (char.IsAsciiLetter(text[at]) && !text[at..end].Any(IsGrammaticalTail))
        {
            // Without kana in the run there is no symbol to retreat to.
            return false;
        }

        // The search goes from the longest prefix down, so "mmの" retreats to "mm" before any
        // shorter symbol. A prefix is tried only where kana starts.
        for (var i = end - 1; i > at; i--)
        {
            if (IsGrammaticalTail(text[i]) &&
                AnswerClaimUnits.TryRead(text[at..i], out unit))
            {
                end = i;
                return true;
            }
        }

        return false;
    }

    // Hiragana particles written straight after a unit.
    private static bool IsGrammaticalTail(char at)
    {
        return at is >= Hiragana.First and <= Hiragana.Last;
    }

    private static bool MeasuresSomethingElse(string text, int end)
    {
        return end < text.Length &&
               (text[end] == '/' || char.IsNumber(text[end]) || text[end] == '^');
    }

    private static bool FollowedByAWord(string text, int end)
    {
        var at = SkipSpaces(text, end);
        return at < text.Length && char.IsAsciiLetter(text[at]);
    }

    private static int SkipSpaces(string text, int from)
    {
        var at = from;
        while (at < text.Length && SpaceCharacters.Contains(text[at]))
        {
            at++;
        }

        return at;
    }

    private static IReadOnlyList<PositionedTriple> ReadTriples(
        string text, IReadOnlyList<NumberToken> tokens, out HashSet<int> spent)
    {
        spent = [];
        var triples = new List<PositionedTriple>();
        // Every window of three consecutive tokens is tried. Four linked numbers therefore give
        // two overlapping triples.
        for (var i = 0; i + DimensionTripleLength - 1 < tokens.Count; i++)
        {
            if (!LinkedByDimensionSeparator(text, tokens, i))
            {
                continue;
            }

            if (!TryScaleRun(
                    [tokens[i], tokens[i + 1], tokens[i + 2]], out var triple))
            {
                continue;
            }

            triples.Add(new PositionedTriple(tokens[i].Start, triple));
            for (var k = 0; k < DimensionTripleLength; k++)
            {
                spent.Add(i + k);
            }
        }

        return triples;
    }

    private static bool LinkedByDimensionSeparator(
        string text, IReadOnlyList<NumberToken> tokens, int i)
    {
        for (var k = 0; k < DimensionTripleLength - 1; k++)
        {
            if (!IsDimensionLink(
                    text, tokens[i + k].UnitEnd, tokens[i + k + 1].Start))
            {
                return false;
            }
        }

        return true;
    }

    // "58 x 130 x 10 mm" - exactly one separator, with only spaces
    // around it, between one number (or its unit) and the next.
    private static bool IsDimensionLink(string text, int from, int to)
    {
        // A separator must lie between the tokens; touching or overlapping spans never link.
        if (to <= from)
        {
            return false;
        }

        var separators = 0;
        for (var i = from; i < to; i++)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c) || SpaceCharacters.Contains(c))
            {
                continue;
            }

            if (!DimensionSeparators.Contains(c) || ++separators > 1)
            {
                return false;
            }
        }

        return separators == 1;
    }

    // A triple is a box only when a length unit rules it; a member
    // without a unit of its own takes the run's last length unit.
    private static bool TryScaleRun(
        IReadOnlyList<NumberToken> run, out IReadOnlyList<double> triple)
    {
        triple = [];
        // One mass unit anywhere in the run rejects the whole triple.
        if (run.Any(t => t.Unit is { } u &&
                         u.Dimension == ClaimDimension.Mass))
        {
            // A box names nothing that carries a mass.
            return false;
        }

        var runScale = run.Select(t => t.Unit)
            .OfType<ClaimUnit>()
            .Where(u => u.Dimension == ClaimDimension.Length)
            .ToList();
        if (runScale.Count == 0)
        {
            return false;
        }

        // Attached units are authoritative: "0.12 mm x 450.0 mm"
        // multiplies each lead by its own unit, not by the closing
        // one.
        var scale = runScale[^1].ToCanonical;
        triple = run
            .Select(t => t.Values[0] * (t.Unit?.ToCanonical ?? scale))
            .ToList();
        // A zero or negative side rejects the triple.
        return triple.All(v => v > 0);
    }

    private static IReadOnlyList<ClaimedAxisLength> ReadAxisLengths(
        string text,
        IReadOnlyList<NumberToken> tokens,
        IReadOnlyList<TextSpan> sentences)
    {
        var claimed = new List<ClaimedAxisLength>();
        foreach (var sentence in sentences)
        {
            for (var at = sentence.Start; at < sentence.End; at++)
            {
                if (!AxisLetters.Contains(text[at]) ||
                    !IsEdge(text, at - 1) || !IsEdge(text, at + 1) ||
                    // "3.875-16.UN" is a thread designation, not an
                    // axis: its letter separates two numbers.
                    SeparatesTwoNumbers(text, at))
                {
                    continue;
                }

                if (LengthNear(text, tokens, sentence, at) is not
                    { } length)
                {
                    continue;
                }

                if (!DescribesThisModel(text, sentence, length.At))
                {
                    continue;
                }

                claimed.Add(new ClaimedAxisLength(
                    text[at], length.Mm));
            }
        }

        return claimed;
    }

    private static bool IsEdge(string text, int at)
    {
        return at < 0 || at >= text.Length || !char.IsLetterOrDigit(text[at]);
    }

    private static bool SeparatesTwoNumbers(string text, int at)
    {
        var before = at - 1;
        while (before >= 0 && SpaceCharacters.Contains(text[before]))
        {
            before--;
        }

        var after = SkipSpaces(text, at + 1);
        return before >= 0 && char.IsAsciiDigit(text[before]) &&
               after < text.Length && char.IsAsciiDigit(text[after]);
    }

    // The nearest length behind the axis letter, else the nearest
    // after it, within the window and without crossing a clause.
    private static PositionedLength? LengthNear(
        string text, IReadOnlyList<NumberToken> tokens,
        TextSpan sentence, int axisAt)
    {
        // The default struct has a null Unit, so checking Unit is how "none found" is detected.
        var behind = tokens.LastOrDefault(t =>
            t.Unit is { } u && u.Dimension == ClaimDimension.Length &&
            t.Start >= sentence.Start && t.UnitEnd <= axisAt &&
            axisAt - t.UnitEnd <= AxisWindow &&
            !CrossesAClause(text, t.UnitEnd, axisAt));
        if (behind.Unit is { } behindUnit)
        {
            return new PositionedLength(
                behind.Start, behind.Values[0] * behindUnit.ToCanonical);
        }

        var ahead = tokens.FirstOrDefault(t =>
            t.Unit is { } u && u.Dimension == ClaimDimension.Length &&
            t.Start > axisAt && t.UnitEnd <= sentence.End &&
            t.Start - axisAt <= AxisWindow &&
            !CrossesAClause(text, axisAt + 1, t.Start));
        if (ahead.Unit is not { } aheadUnit)
        {
            return null;
        }

        return new PositionedLength(
            ahead.Start, ahead.Values[0] * aheadUnit.ToCanonical);
    }

    private static bool CrossesAClause(string text, int from, int to)
    {
        for (var i = from; i < to; i++)
        {
            if (ClauseSeparators.Contains(text[i]))
            {
                return true;
            }
        }

        return false;
    }

    // Spent on a triple is spent: "58 x 130 x 10 mm" is the box,
    // and "130" is not read again as a clearance.
    private static IReadOnlyList<double> ReadClearances(
        string text, IReadOnlyList<NumberToken> tokens,
        IReadOnlyList<TextSpan> sentences, HashSet<int> spentOnATriple)
    {
        var values = new List<double>();
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (spentOnATriple.Contains(i) || token.Unit is not { } unit ||
                unit.Dimension != ClaimDimension.Length || token.UnitIsAmbiguous)
            {
                continue;
            }

            var sentence = SentenceOf(sentences, token.Start);
            if (Disowned(text, sentence) ||
                !Mentions(text, sentence, ClaimTopic.Clearance))
            {
                continue;
            }

            var value = token.Values[0] * unit.ToCanonical;
            if (value >= 0)
            {
                values.Add(value);
            }
        }

        return values;
    }

    private static IReadOnlyList<ClaimedCount> ReadCounts(
        string text, IReadOnlyList<NumberToken> tokens,
        IReadOnlyList<TextSpan> sentences, HashSet<int> spentOnATriple)
    {
        var counts = new List<ClaimedCount>();
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (spentOnATriple.Contains(i) || token.Unit is not null ||
                !IsCountable(text, token))
            {
                continue;
            }

            var sentence = SentenceOf(sentences, token.Start);

            // The words about THIS number: the ones behind it and the
            // ones after it, inside the sentence and within its own
            // window. Every distance below is measured within that
            // window, so the result never depends on how much of the
            // text sits around it.
            var beforeStart = Math.Max(
                Math.Max(sentence.Start, token.Start - SubjectNounWindow),
                EndOfPreviousToken(tokens, i));
            var before = new TextSpan(beforeStart, token.Start);
            var after = new TextSpan(
                token.NumberEnd,
                Math.Min(
                    Math.Min(sentence.End,
                             token.NumberEnd + SubjectNounWindow),
                    StartOfNextToken(tokens, i, text)));

            if (SubjectOf(In(text, before), In(text, after)) is { } topic)
            {
                // IsCountable has already bounded the value by MaximumCountableInteger, so the
                // cast to long cannot overflow.
                counts.Add(new ClaimedCount(topic, (long)token.Values[0]));
            }
        }

        counts.AddRange(SingularBodyClaims(text, sentences));
        return counts;
    }

    private static int EndOfPreviousToken(
        IReadOnlyList<NumberToken> tokens, int i)
    {
        return i == 0 ? 0 : tokens[i - 1].UnitEnd;
    }

    private static int StartOfNextToken(
        IReadOnlyList<NumberToken> tokens, int i, string text)
    {
        return i + 1 < tokens.Count ? tokens[i + 1].Start : text.Length;
    }

    // A count is matched to a word only when the two leave nothing
    // but each other and joining text.
    private static ClaimTopic? SubjectOf(string before, string after)
    {
        var head = NounPhraseAhead(after);
        // A named thing straight after the number is the subject by
        // itself.
        if (NearestAfter(head, NamedSubjects) is { } named)
        {
            // Words of PerItem right after the subject phrase withdraw the count, so "4 bolts per
            // flange" is no claim.
            return PerItemFollows(after, head.Length) ? null : named;
        }

        if (NearestAfter(head, GenericSubjects) is { } generic)
        {
            return PerItemFollows(after, head.Length) ? null : generic;
        }

        // A head noun of its own after the number bars the subject
        // behind it.
        return HeadNounFollows(after, head.Length)
            ? null
            : SubjectBehind(before);
    }

    // The run of noun-phrase words (and joining text) right after
    // the number.
    private static string NounPhraseAhead(string after)
    {
        var spoken = Covered(after, NounPhraseTopics);
        var take = 0;
        while (take < after.Length && (spoken[take] || IsGlue(after[take])))
        {
            take++;
        }

        return after[..take];
    }

    private static bool HeadNounFollows(string after, int at)
    {
        return at < after.Length && char.IsLetter(after[at]);
    }

    // THIS count's state is asserted; a body's state elsewhere in
    // the clause is that body's own, and is read for it in turn.
    private static bool PerItemFollows(string after, int at)
    {
        return at < after.Length &&
               AnswerClaimVocabulary
                   .Hits(after[at..], ClaimTopic.PerItem)
                   .Any(hit => hit.Start == 0);
    }

    private static ClaimTopic? SubjectBehind(string before)
    {
        var spoken = Covered(before, LinkTopics);
        ClaimTopic? topic = null;
        var lead = int.MaxValue;
        foreach (var named in NamedSubjects.Concat(GenericSubjects))
        {
            foreach (var hit in AnswerClaimVocabulary.Hits(before, named))
            {
                if (!GlueOnly(before, spoken, hit.End))
                {
                    continue;
                }

                // The smallest gap to the number wins. On a tie, the earlier topic in
                // NamedSubjects, then GenericSubjects, keeps it, because the comparison is strict.
                var distance = before.Length - hit.End;
                if (distance < lead)
                {
                    lead = distance;
                    topic = named;
                }
            }
        }

        return topic;
    }

    // Only joining text between a word and the number.
    private static bool GlueOnly(string window, bool[] covered, int from)
    {
        for (var i = from; i < window.Length; i++)
        {
            if (!covered[i] && !IsGlue(window[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsGlue(char c)
    {
        return char.IsWhiteSpace(c) || SpaceCharacters.Contains(c) || c == '-';
    }

    private static bool[] Covered(
        string window, IReadOnlyList<ClaimTopic> topics)
    {
        var covered = new bool[window.Length];
        foreach (var topic in topics)
        {
            foreach (var hit in AnswerClaimVocabulary.Hits(window, topic))
            {
                // A hit's word CONTINUES past its phrase: "coil" inside
                // "coils" covers the whole word.
                var end = hit.End;
                while (end < window.Length && char.IsAsciiLetter(window[end]))
                {
                    end++;
                }

                for (var i = hit.Start; i < end; i++)
                {
                    covered[i] = true;
                }
            }
        }

        return covered;
    }

    // Of the subjects spoken, the one that stands next to the number.
    private static ClaimTopic? NearestAfter(
        string after, IReadOnlyList<ClaimTopic> topics)
    {
        ClaimTopic? topic = null;
        var lead = int.MaxValue;
        foreach (var named in topics)
        {
            foreach (var hit in AnswerClaimVocabulary.Hits(after, named))
            {
                // The earliest start wins. Ties keep the topic listed first.
                if (hit.Start < lead)
                {
                    lead = hit.Start;
                    topic = named;
                }
            }
        }

        return topic;
    }

    // "One rotor ring" is one body the sentence names outright -
    // no instance number, no plurality vocabulary.
    private static IEnumerable<ClaimedCount> SingularBodyClaims(
        string text, IReadOnlyList<TextSpan> sentences)
    {
        foreach (var sentence in sentences)
        {
            // Prose about every instance of a feature names nothing
            // countable.
            if (Mentions(text, sentence, ClaimTopic.PerItem))
            {
                continue;
            }

            var span = In(text, sentence);
            foreach (var noun in AnswerClaimVocabulary.Hits(
                span, ClaimTopic.SolidBody))
            {
                var modifiers = AnswerClaimVocabulary
                    .Hits(span, ClaimTopic.Singular)
                    .Where(m => m.End <= noun.Start)
                    .ToList();
                if (modifiers.Count == 0)
                {
                    // No marker at all: not a claim this vocabulary
                    // can make.
                    continue;
                }

                // The marker nearest the noun bounds the gap checked below.
                var windowStart = modifiers.Max(m => m.End);
                if (!OnlyModifiers(span[windowStart..noun.Start]))
                {
                    // Prose between the marker and the noun is about
                    // the body, not an instance count.
                    continue;
                }

                // One claim is yielded per body noun, so a sentence naming two single bodies
                // yields two counts of 1.
                yield return new ClaimedCount(ClaimTopic.SolidBody, 1);
            }
        }
    }

    private static bool OnlyModifiers(string between)
    {
        var covered = Covered(between, ModifierTopics);
        for (var i = 0; i < between.Length; i++)
        {
            if (!covered[i] && char.IsLetterOrDigit(between[i]))
            {
                return false;
            }
        }

        return true;
    }

    // The capture follows the material word and stops at
    // punctuation; a number with a unit stops it too.
    private static IReadOnlyList<ClaimedMaterial> ReadMaterials(
        string text, IReadOnlyList<NumberToken> tokens,
        IReadOnlyList<TextSpan> sentences)
    {
        var claimed = new List<ClaimedMaterial>();
        foreach (var sentence in sentences)
        {
            foreach (var hit in AnswerClaimVocabulary.Hits(
                         In(text, sentence), ClaimTopic.Material))
            {
                var capture = CaptureAfter(
                    text, sentence.Start + hit.End, sentence, tokens);

                if (capture.Length == 0 ||
                    !MaterialLibrary.TryClassify(
                        WithoutQuantities(capture), out var family))
                {
                    continue;
                }

                // Each family is claimed once; the first capture found for it is kept.
                if (!claimed.Any(m => string.Equals(
                        m.Family, family, StringComparison.Ordinal)))
                {
                    claimed.Add(new ClaimedMaterial(capture, family));
                }
            }
        }

        return claimed;
    }

    private static string CaptureAfter(
        string text, int from, TextSpan sentence,
        IReadOnlyList<NumberToken> tokens)
    {
        var at = from;
        // Punctuation and spaces after the material word are skipped, but only within the capture
        // length and the sentence.
        var skipLimit = Math.Min(sentence.End, from + MaterialCaptureLength);
        while (at < skipLimit && !char.IsLetterOrDigit(text[at]))
        {
            at++;
        }

        // A capture is at most MaterialCaptureLength characters after its first letter or digit.
        var limit = Math.Min(sentence.End, at + MaterialCaptureLength);
        var end = at;
        while (end < limit && !CaptureStops.Contains(text[end]))
        {
            end++;
        }

        var quantity = tokens.FirstOrDefault(t =>
            t.Unit is not null && t.Start >= at && t.Start < end);
        // The default struct has a null Unit, so this is true only when a quantity was found
        // inside the capture.
        if (quantity.Unit is not null)
        {
            end = quantity.Start;
        }

        return end > at ? text[at..end].Trim() : string.Empty;
    }

    // Digits standing alone are dropped; digits tied to a letter,
    // directly or by '-' or '/', stay part of the name.
    private static string WithoutQuantities(string capture)
    {
        var cleaned = new StringBuilder();
        var at = 0;
        while (at < capture.Length)
        {
            if (!char.IsAsciiDigit(capture[at]))
            {
                cleaned.Append(capture[at++]);
                continue;
            }

            var end = at;
            while (end < capture.Length && char.IsAsciiDigit(capture[end]))
            {
                end++;
            }

            if (BondsToAName(capture, at - 1, -1) ||
                BondsToAName(capture, end, 1))
            {
                cleaned.Append(capture[at..end]);
            }

            at = end;
        }

        var stripped = cleaned.ToString();
        // If stripping leaves no letter or digit, the raw capture is classified instead.
        return stripped.Any(char.IsLetterOrDigit) ? stripped : capture;
    }

    private static bool BondsToAName(
        string capture, int at, int step)
    {
        var tie = at;
        if (tie >= 0 && tie < capture.Length && capture[tie] is '-' or '/')
        {
            tie += step;
        }

        return tie >= 0 && tie < capture.Length && char.IsAsciiLetter(capture[tie]);
    }

    // A count is discrete: a plain integer without a unit.
    private static bool IsCountable(string text, NumberToken token)
    {
        if (!token.IsPlainInteger ||
            token.Values[0] > MaximumCountableInteger)
        {
            return false;
        }

        // Identifiers are not answers: "part2", "#2".
        var before = token.Start - 1;
        // A '-' before the digit also excludes negative numbers and the second half of ranges.
        if (before >= 0 &&
            (char.IsAsciiLetter(text[before]) || text[before] is '#' or '-' or '.' or '/'))
        {
            return false;
        }

        // Percentages, ranges, ratios, times and angles are not
        // counts.
        var after = token.NumberEnd;
        return after >= text.Length || text[after] is not
            ('%' or '-' or '/' or ':' or '°');
    }

    // The symbol directly before the number: "£10,000" and the
    // spaced "$ 2 359" are money.
    private static bool PrecededByMoneySymbol(string text, NumberToken token)
    {
        var at = token.Start - 1;
        while (at >= 0 && SpaceCharacters.Contains(text[at]))
        {
            at--;
        }

        return at >= 0 && MoneySymbols.Contains(text[at]);
    }

    private static bool FollowedByMoneyCode(string text, NumberToken token)
    {
        var at = SkipSpaces(text, token.NumberEnd);
        var end = at;
        while (end < text.Length && char.IsAsciiLetter(text[end]))
        {
            end++;
        }

        return end > at && MoneyCodes.Contains(text[at..end]);
    }

    /// <summary>
    /// The span is half-open: End is excluded, as Covers shows.
    /// </summary>
    private readonly record struct TextSpan(int Start, int End)
    {
        internal int Length => End - Start;

        internal bool Covers(int at)
        {
            return at >= Start && at < End;
        }
    }

    private readonly record struct NumberToken(
        int Start,
        int NumberEnd,
        int UnitEnd,
        IReadOnlyList<double> Values,
        bool IsPlainInteger,
        ClaimUnit? Unit,
        // Set when the unit is also a prose word and a word follows it.
        bool UnitIsAmbiguous,
        string Text);

    private readonly record struct UnitMatch(
        ClaimUnit Unit, int End, bool Ambiguous);

    private readonly record struct PositionedTriple(int At, IReadOnlyList<double> Mm);

    private readonly record struct PositionedLength(int At, double Mm);

    private static class Hiragana
    {
        /// <summary>
        /// The Hiragana block runs from U+3041 to U+309F inclusive.
        /// </summary>
        internal const char First = '\u3041';
        internal const char Last = '\u309F';
    }
}
