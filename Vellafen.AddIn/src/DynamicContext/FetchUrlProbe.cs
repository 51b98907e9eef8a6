using System;
using System.Collections.Generic;
using System.Threading;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Reads one web page the model named and returns its text as a knowledge result.
/// The fetch is bounded by the web search timeout.
/// </summary>
public static class FetchUrlProbe
{
    private const int DefaultChars = 12000;

    public static string Fetch(WebFetchClient client, IReadOnlyDictionary<string, object?> input)
    {
        // The url is trimmed, so a whitespace-only value is treated as missing.
        string url = ToolInputReader.GetString(input, "url")?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(url))
        {
            return KnowledgeResult.Unavailable(
                "fetch_url needs an absolute https url — pass one of the urls web_search returned.",
                "blocked",
                available: true,
                retryable: false,
                guidance: "Call web_search first and follow one of the urls it returns.");
        }

        // maxChars defaults to 12000 and also bounds the text kept after sanitising.
        int maxChars = ToolInputReader.GetPositiveInt(input, "maxChars", DefaultChars);

        // If the wait returns null, taken here as a timeout, the result is a failed page naming
        // the limit in whole seconds, e.g. 15 seconds gives "within 15 seconds".
        WebPageText page = OffHostThread.Await(
            () => client.FetchAsync(url, maxChars, CancellationToken.None),
            ProbeLimits.WebSearchTimeout) ?? WebPageText.Failed(
                url,
                $"the page did not answer within {ProbeLimits.WebSearchTimeout.TotalSeconds:0} seconds");

        if (!page.Fetched)
        {
            // The model must not treat its own memory of the page as the page it just tried
            // to open.
            return KnowledgeResult.Unavailable(
                "The page was not read: " + page.FailureReason,
                "blocked",
                available: true,
                retryable: true,
                guidance:
                    "You have NOT seen this page. Do not state what it says from memory — try another result from web_search, or tell the user the reference could not be opened.");
        }

        // Page text is retrieved content, sanitised and bounded before it reaches the model.
        string text = PromptSanitizer.SanitizeRetrievedText(page.Text, maxChars);

        // The title is bounded to 512 characters and fills both the title and description fields
        // of the entry.
        string title = PromptSanitizer.SanitizeField(page.Title, 512);
        return KnowledgeResult.Found(
            url,
            text,
            new[] { new KnowledgeEntry(title, page.Url, title, null) },
            truncated: page.Truncated || text.Contains("...[truncated]"));
    }
}
