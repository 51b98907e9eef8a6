/*
 * Classifies a chat request into a RequestIntentKind purely by pattern tests over per-language
 * vocabularies, with no model call. Each RequestVocabulary is compiled once into a Lexicon of
 * regexes: spaced scripts get word-boundary patterns, while scripts whose words run together get
 * bare alternations and substring tests. Classify checks in a fixed order (question, a whole
 * object named with a making verb, a stated dimension or feature term) and otherwise falls back on
 * whether the chat has an open task. The class also maps kinds to and from snake_case tokens and
 * answers predicates about what a kind implies.
 */
using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.Concepts;









public static class RequestIntent
{
    private static readonly char[] QuestionMarks = { '?', '？' };
    private const RegexOptions Opt = RegexOptions.Compiled | RegexOptions.CultureInvariant;
    private const int MaxGapBeforeTheObject = 80;
    private const int MaxObjectChars = 80;










    /// <summary>
    /// Matches a number with an optional decimal point or comma, then optional spaces or hyphens,
    /// then a unit: "10 mm", "2,5-cm" and "30°" all match. It also matches tokens such as m8 or
    /// m6x1.25. Input is lowercased first, so only lowercase units can match.
    /// </summary>
    private static readonly Regex StatedDimension = new(
        @"\d+(?:[.,]\d+)?[\s-]*(?:mm\b|cm\b|m\b|in\b|inch|ft\b|deg\b|°|""|毫米|厘米|公分|ミリ|センチ|度)" +
        @"|\bm\d+(?:x\d+(?:\.\d+)?)?\b",
        Opt);

    private static readonly IReadOnlyList<Lexicon> Lexicons = RequestVocabularies.All
        .Select(Lexicon.Compile).ToArray();









    public static RequestIntentKind Classify(string? request, bool chatHasOpenTask)
    {
        // Lowercasing here is why every lexicon pattern only needs lowercase terms.
        var text = (request ?? string.Empty).Trim().ToLowerInvariant();
        if (text.Length == 0)
            return chatHasOpenTask ? RequestIntentKind.Continuation : RequestIntentKind.Conversation;

        // Order matters here. A question that also uses a design term, such as "can you design a
        // bracket?", is not returned as Question and goes on to the object and feature checks.
        // text[^1] is safe because the length is known to be nonzero.
        if (ReadsAsAQuestion(text) && !AsksForADesign(text))
            return RequestIntentKind.Question;
        // A whole-object match wins over a dimension or feature match, so a brief that also gives
        // sizes still classifies as ObjectBrief.
        if (Lexicons.Any(lexicon => lexicon.NamesAWholeObject(text)))
            return RequestIntentKind.ObjectBrief;
        if (StatedDimension.IsMatch(text) || Lexicons.Any(lexicon => lexicon.NamesAFeature(text)))
            return RequestIntentKind.FeatureEdit;
        return chatHasOpenTask ? RequestIntentKind.Continuation : RequestIntentKind.Conversation;
    }












    /// <summary>
    /// True for every kind except Question and Conversation, including Continuation and SketchOnly.
    /// </summary>
    public static bool AsksToBuild(RequestIntentKind kind)
        => kind is not (RequestIntentKind.Question or RequestIntentKind.Conversation);








    public static bool StartsAWholeObject(RequestIntentKind kind)
        => kind is RequestIntentKind.ObjectBrief or RequestIntentKind.NamedAssemblyBrief or RequestIntentKind.OpenBrief;






    public static bool StartsANewTask(RequestIntentKind kind)
        => StartsAWholeObject(kind) || kind == RequestIntentKind.FeatureEdit;












    /// <summary>
    /// ObjectBrief and OpenBrief always leave the form open. Conversation does so only while the
    /// form is not settled.
    /// </summary>
    public static bool LeavesTheFormOpen(RequestIntentKind kind, bool settled)
        => kind is RequestIntentKind.ObjectBrief or RequestIntentKind.OpenBrief ||
            (!settled && kind == RequestIntentKind.Conversation);





    public static bool TryParseToken(string? token, out RequestIntentKind kind)
    {
        foreach (var candidate in Enum.GetValues<RequestIntentKind>())
        {
            if (string.Equals(Token(candidate), token?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                kind = candidate;
                return true;
            }
        }
        kind = RequestIntentKind.Conversation;
        return false;
    }

    public static string Token(this RequestIntentKind kind) => kind switch
    {
        RequestIntentKind.Question => "question",
        RequestIntentKind.Continuation => "continuation",
        RequestIntentKind.FeatureEdit => "feature_edit",
        RequestIntentKind.ObjectBrief => "object_brief",
        RequestIntentKind.NamedAssemblyBrief => "named_assembly_brief",
        RequestIntentKind.OpenBrief => "open_brief",
        RequestIntentKind.RepresentationSelectionRequest => "representation_selection_request",
        RequestIntentKind.SketchOnly => "sketch_only",
        _ => "conversation",
    };

    /// <summary>
    /// Counts an ASCII or full-width question mark as the last character, or an interrogative from
    /// any lexicon. Spaced scripts require that interrogative at the very start; run-together
    /// scripts accept it anywhere.
    /// </summary>
    private static bool ReadsAsAQuestion(string text)
        => QuestionMarks.Contains(text[^1]) || Lexicons.Any(lexicon => lexicon.CarriesAnInterrogative(text));

    private static bool AsksForADesign(string text)
        => Lexicons.Any(lexicon => lexicon.AsksForADesign(text));







    private sealed class Lexicon
    {
        private const char Elision = '\'';
        private const string ObjectGroup = "object";

        private readonly RequestVocabulary _vocabulary;
        private readonly Regex _interrogative;
        private readonly Regex _designIntent;
        private readonly IReadOnlyList<Regex> _madeObjects;
        private readonly Regex? _spacedFeature;

        private Lexicon(RequestVocabulary vocabulary, Regex interrogative, Regex designIntent,
            IReadOnlyList<Regex> madeObjects, Regex? spacedFeature)
        {
            _vocabulary = vocabulary;
            _interrogative = interrogative;
            _designIntent = designIntent;
            _madeObjects = madeObjects;
            _spacedFeature = spacedFeature;
        }

        /// <summary>
        /// In the spaced branch, the design-intent pattern rejects a design term directly after a
        /// subordinator and one whitespace character. The feature pattern uses (?&lt;![\w']) and
        /// (?![\w']) rather than \b, so a term joined to an apostrophe does not match.
        /// </summary>
        public static Lexicon Compile(RequestVocabulary vocabulary)
        {
            if (vocabulary.Script != ScriptStyle.WordsRunTogether)
            {
                return new Lexicon(
                    vocabulary,

                    new Regex("^(?:" + AnyOf(vocabulary.Interrogatives) + @")\b", Opt),
                    new Regex($@"(?<!\b(?:{AnyOf(vocabulary.Subordinators)})\s)" +
                              $@"\b(?:{AnyOf(vocabulary.DesignTerms)}){Optional(vocabulary.Inflections)}\b", Opt),
                    SpacedObjects(vocabulary),
                    new Regex(@"(?<![\w'])(?:" + AnyOf(vocabulary.FeatureTerms) + @")(?![\w'])", Opt));
            }

            return new Lexicon(
                vocabulary,
                new Regex(AnyOf(vocabulary.Interrogatives), Opt),
                new Regex(AnyOf(vocabulary.DesignTerms), Opt),
                RunTogetherObjects(vocabulary),
                null);
        }

        public bool CarriesAnInterrogative(string text) => _interrogative.IsMatch(text);

        public bool AsksForADesign(string text) => _designIntent.IsMatch(text);

        /// <summary>
        /// Every match from every object pattern is cut to its head, and a head counts only when it
        /// is non-empty and not itself a feature term. A verb plus marker followed by a feature
        /// word therefore does not make a whole object.
        /// </summary>
        public bool NamesAWholeObject(string text)
            => _madeObjects.SelectMany(pattern => pattern.Matches(text))
                .Select(match => HeadOf(match.Groups[ObjectGroup].Value))
                .Any(head => head.Length > 0 && !NamesAFeature(head));





        public bool NamesAFeature(string text)
            => _spacedFeature is not null
                ? _spacedFeature.IsMatch(text)
                : _vocabulary.FeatureTerms.Any(term => text.Contains(term, StringComparison.Ordinal));








        /// <summary>
        /// For run-together scripts, keeps the text after the latest occurrence of any modifier
        /// joiner, or the whole phrase when none occurs. For spaced scripts, keeps the words before
        /// the first phrase break; with "with" as a break, "bracket with two holes" gives
        /// "bracket".
        /// </summary>
        private string HeadOf(string objectPhrase)
        {
            var phrase = objectPhrase.Trim();
            if (_vocabulary.Script == ScriptStyle.WordsRunTogether)
            {
                var after = _vocabulary.ModifierJoiners
                    .Select(mark =>
                    {
                        var at = phrase.LastIndexOf(mark, StringComparison.Ordinal);
                        return at < 0 ? 0 : at + mark.Length;
                    })
                    .DefaultIfEmpty(0)
                    .Max();
                return phrase[after..].Trim();
            }

            var head = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .TakeWhile(word => !_vocabulary.PhraseBreaks.Contains(word, StringComparer.Ordinal));
            return string.Join(' ', head);
        }


        /// <summary>
        /// The verb-first pattern allows a lazy gap of up to 80 characters that cannot cross . ? !
        /// ;, then an object marker, then up to 80 object characters taken greedily until
        /// punctuation.
        /// </summary>
        private static IReadOnlyList<Regex> SpacedObjects(RequestVocabulary vocabulary)
        {
            var making = $@"\b(?:{AnyOf(vocabulary.MakingVerbs)}){Optional(vocabulary.Inflections)}\b";


            var objectMarker = @"(?<![\w'])(?:" + MarkerAlternatives(vocabulary.ObjectMarkers) + ")";

            var objectAfterVerb = new Regex(
                $"{making}[^.?!;]{{0,{MaxGapBeforeTheObject}}}?{objectMarker}" +
                $"(?<{ObjectGroup}>[^.,;:!?]{{1,{MaxObjectChars}}})", Opt);
            if (vocabulary.Order != ObjectOrder.VerbBeforeOrAfterObject)
                return new[] { objectAfterVerb };







            // Here the object text is lazy, so it stops at the first whitespace that is followed
            // by a making verb.
            var verbAfterObject = new Regex(
                $"{objectMarker}(?<{ObjectGroup}>[^.,;:!?]{{1,{MaxObjectChars}}}?)\\s+{making}", Opt);
            return new[] { objectAfterVerb, verbAfterObject };
        }



        /// <summary>
        /// With no word boundaries available, object characters are anything except ASCII or
        /// full-width punctuation and whitespace. The gap allowed is 8 characters between verb and
        /// marker, and 10 between marker and verb.
        /// </summary>
        private static IReadOnlyList<Regex> RunTogetherObjects(RequestVocabulary vocabulary)
        {
            var making = "(?:" + AnyOf(vocabulary.MakingVerbs) + ")";
            var objectMarker = "(?:" + AnyOf(vocabulary.ObjectMarkers) + ")";
            var objectCharacter = "[^，。！？、；,.!?;\\s]";

            Regex objectAfterVerb()
            {
                return new Regex($"{making}.{{0,8}}?{objectMarker}" +
                                 $"(?<{ObjectGroup}>{objectCharacter}{{1,{MaxObjectChars}}})", Opt);
            }

            // Only ObjectThenVerb vocabularies get the object-first pattern; every other order
            // gets the verb-first one.
            if (vocabulary.Order == ObjectOrder.ObjectThenVerb)
                return new[]
                {
                    new Regex($"(?<{ObjectGroup}>{objectCharacter}{{1,{MaxObjectChars}}})" + objectMarker +
                              $".{{0,{10}}}?{making}", Opt),
                };
            return new[] { objectAfterVerb() };
        }


        /// <summary>
        /// A marker ending in an apostrophe may run straight into the object with zero or more
        /// spaces. Every other marker needs at least one whitespace character after it.
        /// </summary>
        private static string MarkerAlternatives(IReadOnlyList<string> markers)
        {
            var elided = markers.Where(marker => marker.EndsWith(Elision)).ToList();
            var spaced = markers.Except(elided).ToList();
            return elided.Count == 0
                ? @"(?:" + AnyOf(spaced) + @")\s+"
                : @"(?:" + AnyOf(spaced) + @")\s+|(?:" + AnyOf(elided) + @")\s*";
        }


        /// <summary>
        /// Terms are sorted longest first so the alternation prefers the longer of two overlapping
        /// terms ("screw hole" over "screw"), and each term is regex-escaped.
        /// </summary>
        private static string AnyOf(IReadOnlyList<string> terms)
            => string.Join("|", terms.OrderByDescending(term => term.Length).Select(Regex.Escape));




        /// <summary>
        /// With no inflections this adds nothing; otherwise it adds an optional group that a term
        /// may end with.
        /// </summary>
        private static string Optional(IReadOnlyList<string> terms)
            => terms.Count == 0 ? string.Empty : @"(?:" + AnyOf(terms) + @")?";
    }
}
