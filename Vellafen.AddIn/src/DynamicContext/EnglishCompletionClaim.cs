using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// A finished past-tense mutation verb asserts that the work exists now.
    /// Deliberately test- and tense-shaped, not a domain vocabulary: present
    /// promises, options, refusals, approval requests, negations, and questions
    /// remain allowed because they do not claim fulfillment.
    /// </summary>
    internal static class EnglishCompletionClaim
    {
        private const string PlainCompletionVerb =
            @"added|created|built|rebuilt|inserted|placed|positioned|repositioned|moved|mated|"
            + @"constrained|aligned|attached|joined|merged|combined|knitted|assembled|"
            + @"extruded|revolved|lofted|swept|shelled|hollowed|thickened|thinned|"
            + @"filleted|chamfered|drafted|ribbed|patterned|mirrored|drilled|bored|tapped|"
            + @"counterbored|countersunk|trimmed|scaled|resized|lengthened|shortened|"
            + @"widened|narrowed|deepened|raised|lowered|enlarged|reduced|increased|"
            + @"decreased|tapered|stiffened|reinforced|deleted|removed|suppressed|"
            + @"unsuppressed|replaced|renamed|edited|modified|updated|changed|adjusted|"
            + @"applied|assigned|saved|exported|imported|generated|sketched|dimensioned|"
            + @"converted|wrapped";

        /// <summary>
        /// These verbs stay out of the plain list because "a through cut" is a noun phrase; they
        /// need an object or the end of a clause after them.
        /// </summary>
        private const string NounLikeCompletionVerb = @"cut|split";

        // `cut/split` double as nouns, so they count only when an object,
        // punctuation or the end of the segment follows them.
        private const string ClaimObjectAhead =
            @"(?=\s+(?:a|an|the|this|that|these|those|it|them|through|"
            + @"into|in|out|away|off|to|from|\d)\b|\s*[.,;:!]|\s*$)";

        /// <summary>
        /// The (?!-) lookahead stops hyphenated compounds such as "added-value" or "cut-out" from
        /// counting as claims.
        /// </summary>
        private const string CompletionVerb =
            $"(?:(?:{PlainCompletionVerb})\\b(?!-)|"
            + $@"(?:{NounLikeCompletionVerb})\b(?!-){ClaimObjectAhead})";

        // Adverbs that may sit before the verb, and state verbs that assert a
        // current fact when paired with `now` ("the model now has ...").
        private const string ClaimAdverbs =
            @"(?:(?:just|now|already|then|also|finally|successfully)\s+)*";
        private const string StateVerb =
            @"is|are|was|were|has|have|carries|carry|measures|measure|"
            + @"holds|hold|contains|contain|reads|read|sits|sit|stands|"
            + @"stand|runs|run|spans|span";

        // How far before the verb a disowning word is looked for.
        private const int DisownedClaimWindow = 40;

        private static readonly RegexOptions Opt =
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

        // Canonical wording is "- done: <what changed>". Accept the
        // common dash/colon variants.
        private static readonly Regex ReportedCompletion = new Regex(
            @"^(?:[-*+•]\s*|\d+[.)]\s*)?(?:\*\*)?\s*(?:done\s*[:,—–-]+\s*)?(?:\*\*)?\s*"
            + ClaimAdverbs
            + CompletionVerb,
            Opt);

        // A finished claim can follow an earlier request: “Position the
        // shell bodies via mates and built three drawing views.” The
        // leading coordination marker is required.
        private static readonly Regex CoordinatedCompletion = new Regex(
            @"(?<=\b(?:and|then)\s{1,4})" + ClaimAdverbs + CompletionVerb,
            Opt);

        // First-person completion reports: "I've just removed all eight
        // extras...", "we have built...", "I had built it". Explicit
        // auxiliaries keep estimates such as "I can now build 100 widgets"
        // unclaimed.
        private static readonly Regex FirstPersonCompletion = new Regex(
            @"\b(?:i|we)(?:'ve|'d)?(?:\s+(?:have|had))?\s+" + ClaimAdverbs
            + CompletionVerb,
            Opt);

        // Passive completion: "the rim has just been filled", "the hole was
        // drilled". Auxiliary-anchored so the present ("gets filled") and the
        // future ("will be filled") stay unclaimed.
        private static readonly Regex PassiveCompletion = new Regex(
            @"\b(?:has|have)\s+" + ClaimAdverbs + @"been\s+" + ClaimAdverbs
            + CompletionVerb
            + @"|\b(?:was|were)\s+" + ClaimAdverbs + CompletionVerb,
            Opt);

        /// <summary>
        /// CoordinatedCompletion is deliberately absent here. It only counts once one of these
        /// patterns has already matched in the same segment.
        /// </summary>
        private static readonly Regex[] CompletionPatterns =
        {
            ReportedCompletion,
            FirstPersonCompletion,
            PassiveCompletion,
        };

        // Each sentence or line is its own claim surface.
        private static readonly Regex ClaimSegmentSplit = new Regex(
            @"(?<=[.!?;:])\s+|\r?\n+",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Finds the first segment of the answer that claims finished work.
        /// </summary>
        internal static bool Detect(string answerText, out string claim)
        {
            // claim is set first, so it is empty on every false return.
            claim = string.Empty;
            if (string.IsNullOrWhiteSpace(answerText))
                return false;

            // The split keeps the delimiter on the preceding sentence, so a trailing '?' is still
            // there for the question test.
            foreach (var segment in ClaimSegmentSplit.Split(answerText))
            {
                var trimmed = segment.Trim();
                // A hypothetical or a question claims nothing.
                if (trimmed.Length == 0
                    || trimmed.EndsWith('?')
                    || HypotheticalOpener.IsMatch(trimmed))
                {
                    continue;
                }

                // Only the first claiming segment is reported; later ones are not examined.
                if (AnyCompletionSurvives(trimmed))
                {
                    claim = trimmed;
                    return true;
                }
            }

            return false;
        }

        private static bool AnyCompletionSurvives(string segment)
        {
            var verbMatches = CompletionPatterns
                .SelectMany(pattern => pattern.Matches(segment))
                .ToList();

            // A standing state assertion carries the same claim: "the model
            // now has the through cut" reports fulfillment without a
            // completion verb.
            return (verbMatches.Count > 0
                    && verbMatches.Concat(CoordinatedCompletion.Matches(segment)).Any(match => ClaimStands(segment, match)))
                || AnyStateAfterThisTurnSurvives(segment);
        }

        private static bool AnyStateAfterThisTurnSurvives(string segment)
        {
            // A mechanics subject at the start vetoes every state match in the segment, not only
            // the first.
            if (NonModelClaimSubject.IsMatch(segment))
                return false;

            return StateAfterThisTurn.Matches(segment)
                .Any(match => !ClaimIsDisowned(segment, match.Index));
        }

        private static bool ClaimStands(string segment, Match match)
        {
            // The object check looks only at text after the verb: "updated the plan" is not a
            // claim about the model.
            return !ClaimIsDisowned(segment, match.Index)
                && !NonModelClaimObject.IsMatch(segment.Substring(match.Index + match.Length));
        }

        private static bool ClaimIsDisowned(string segment, int verbIndex)
        {
            // A verb at index 0 has nothing before it, so it can never be disowned.
            if (verbIndex <= 0)
                return false;

            // A 40-character window: in "we did not, in the end, add" the word "not" falls inside
            // it.
            var start = Math.Max(0, verbIndex - DisownedClaimWindow);
            return DisownedBeforeClaim.IsMatch(segment.Substring(start, verbIndex - start));
        }

        // "now is/has" (or "is/has now") binds a CURRENT fact.
        private static readonly Regex StateAfterThisTurn = new Regex(
            @"\bnow\s+(?:" + StateVerb + @")\b|\b(?:" + StateVerb + @")\s+now\b",
            Opt);

        // A clause ABOUT the agent's own mechanics asserts nothing about
        // the model: "the plan now has 3 steps".
        private static readonly Regex NonModelClaimSubject = new Regex(
            @"^\s*(?:[-*+•]\s*|\d+[.)]\s*)?(?:\*\*)?\s*(?:the|this|that|your|my|its|a|an|one|another)?\s*(?:plan|steps?|checklist|summary|answer|response|reply|approach|estimate|calculation)\b",
            Opt);

        // Hypotheticals must not claim: a segment opened by a conditional
        // proposes rather than reports.
        private static readonly Regex HypotheticalOpener = new Regex(
            @"^(?:if|unless|assuming|suppose)\b",
            Opt);

        private static readonly Regex NonModelClaimObject = new Regex(
            @"^\s*(?:the|this|that|your|my|its|a|an|one|another)?\s*"
            + @"(?:plan|steps?|checklist|summary|answer|response|reply|approach|estimate|calculation)\b",
            Opt);

        // A negation or an earlier-origin word a few words before the verb
        // disowns the claim.
        private static readonly Regex DisownedBeforeClaim = new Regex(
            @"\b(?:not|never|no|none|nothing|neither|nor|cannot|can't|couldn't|didn't|doesn't|wasn't|weren't|isn't|aren't|won't|unable|failed|without|instead|previously|originally|earlier|pre-?existing|already\s+had)\b(?:\s+\w+){0,3}[\s,;:—–-]*$",
            Opt);
    }
}
