using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.WebSearch
{
    /// <summary>
    /// Answer citations, resolved in the add-in — the same code for every model.
    ///
    /// The assistant is asked for bracketed ordinals only (<see cref="WebSearchTooling"/>); this
    /// class is the single place an address-shaped string in an answer is judged, and the panel
    /// payload it builds comes from the retrieval results rather than from the model's own list.
    /// </summary>
    internal static class AnswerSourceCitations
    {
        /// <summary>
        /// The one payload shape every consumer reads: an array of <c>n</c>/<c>title</c>/<c>url</c>/
        /// <c>snippet</c> entries.
        /// </summary>
        internal const string PayloadKey = "sources";

        /// <summary>
        /// Largest number of digits a cited ordinal may have. This is also the regex's digit
        /// bound, so the two cannot disagree.
        /// </summary>
        private const int MaxOrdinalDigits = 3;

        private static readonly Regex Address = new Regex(
            @"https?://[^\s\]\)<>""']+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex Ordinal = new Regex(
            @"\[(\d{1," + MaxOrdinalDigits + @"})\]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex TrailingHeader = new Regex(
            @"(?:\r\n|\n)((?:#{1,6}\s+Sources\s*:?)|(?:\*\*Sources\*\*:?)|(?:Sources\s*:))\s*(?:\r\n|\n)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The answer body with any model-authored trailing <c>Sources</c> section removed, so a
        /// model that restates its bibliography underneath the panel shows it once. A heading
        /// mentioning sources mid-answer is not a trailing section and is left alone.
        /// </summary>
        internal static string WithoutTrailingSection(string text) =>
            TrySplitTrailingSection(text, out string body, out _) ? body : text;

        /// <summary>
        /// Splits the answer at its LAST real <c>Sources</c> heading into the prose body and the
        /// trailing section (heading included). False when the text has no trailing section — the
        /// caller then makes no decision at all. A mid-answer mention ("See the file's Sources
        /// section") is not a section header, so it can never end the prose.
        /// </summary>
        internal static bool TrySplitTrailingSection(string text, out string body, out string tail)
        {
            body = text;
            tail = string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            Match last = null;
            foreach (Match header in TrailingHeader.Matches(text))
            {
                // Taking the last match means an earlier "Sources" header, and everything after it
                // up to the last one, stays in the body.
                last = header; // every match, keep the final one
            }

            if (last == null)
            {
                return false;
            }

            // The newline before the header is part of the match, so last.Index points at that
            // newline and the body ends just before it.
            body = text.Substring(0, last.Index).TrimEnd();
            tail = text.Substring(last.Index).Trim();
            return true;
        }

        /// <summary>
        /// Parses a MODEL-AUTHORED trailing section into the panel payload. Null when the section
        /// is blank or carries no <c>http(s)</c> address.
        /// </summary>
        internal static JArray FromModelAuthoredTail(string tail)
        {
            if (string.IsNullOrWhiteSpace(tail))
            {
                return null;
            }

            List<(int? Ordinal, string Address)> entries = CitedAddresses(tail);
            if (entries.Count == 0)
            {
                return null;
            }

            // When every address carries its own ordinal ("- [1] https://…") those positions are
            // kept; otherwise the entries are numbered densely 1..N.
            bool preserveOrdinals = entries.All(entry => entry.Ordinal.HasValue);

            var sources = new JArray();
            for (var i = 0; i < entries.Count; i++)
            {
                // Preserved ordinals may repeat or skip, for example [2] and [5], because nothing
                // here renumbers them.
                int displayOrdinal = preserveOrdinals ? entries[i].Ordinal.Value : i + 1;
                sources.Add(Entry(displayOrdinal, entries[i].Address));
            }

            return sources;
        }

        /// <summary>
        /// The retrieval results as the panel payload, in their displayed order, numbered from 1.
        /// </summary>
        internal static JArray FromToolResults(IReadOnlyList<WebSearchResult> results)
        {
            var sources = new JArray();
            for (var i = 0; i < results.Count; i++)
            {
                sources.Add(Entry(
                    ordinal: i + 1,
                    address: results[i].Url ?? string.Empty,
                    title: results[i].Title,
                    snippet: results[i].Snippet));
            }

            return sources;
        }

        /// <summary>
        /// Merges the tool-result resolved sources into an answer payload and strips the model's
        /// own trailing sources section from its text.
        /// </summary>
        /// <param name="answerPayload">The answer envelope's <c>data</c> payload.</param>
        /// <param name="toolResults">The run's retrieval results; empty when the run never searched.</param>
        internal static void MergeToolResultsInto(JObject answerPayload, IReadOnlyList<WebSearchResult> toolResults)
        {
            ArgumentNullException.ThrowIfNull(answerPayload);
            // With no retrieval results the payload is left untouched, including any
            // model-authored trailing Sources section in the text.
            if (toolResults == null || toolResults.Count == 0)
            {
                return;
            }

            // This overwrites any sources already present; the tool results are what the panel
            // shows.
            answerPayload[PayloadKey] = FromToolResults(toolResults);

            JToken textToken = answerPayload["text"];
            // Only a string text is stripped; a missing or non-string text leaves the payload with
            // the sources but its text unchanged.
            if (textToken == null || textToken.Type != JTokenType.String)
            {
                return;
            }

            var text = textToken.Value<string>();
            if (!string.IsNullOrEmpty(text))
            {
                answerPayload["text"] = WithoutTrailingSection(text);
            }
        }

        private static JObject Entry(int ordinal, string address, string title = null, string snippet = null) =>
            new JObject
            {
                ["n"] = ordinal,
                ["title"] = string.IsNullOrWhiteSpace(title) ? address : title,
                ["url"] = address,
                ["snippet"] = snippet ?? string.Empty,
            };

        /// <summary>
        /// Every <c>http(s)</c> address in the trailing section, each paired with the first
        /// bracketed ordinal between the previous address and it. Sentence punctuation at the end
        /// of a URL is trimmed, and a repeated address is kept only at its first position.
        /// </summary>
        private static List<(int? Ordinal, string Address)> CitedAddresses(string tail)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var entries = new List<(int? Ordinal, string Address)>();
            var searchFrom = 0;

            foreach (Match match in Address.Matches(tail))
            {
                // The ordinal search starts after the previous address, so an ordinal already
                // passed for an earlier entry is never taken by this one.
                Match ordinal = Ordinal.Match(tail, searchFrom, match.Index - searchFrom);
                searchFrom = match.Index + match.Length;

                var address = match.Value.TrimEnd('.', ',', ';', ')');
                // A duplicate still advances searchFrom, so its ordinal is consumed and not passed
                // to the next address.
                if (!seen.Add(address))
                {
                    continue;
                }

                entries.Add((ordinal.Success
                    ? int.Parse(ordinal.Groups[1].Value, CultureInfo.InvariantCulture)
                    : (int?)null, address));
            }

            return entries;
        }
    }
}
