using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>One versioned prompt body as the prompt service serves it (<c>GET /prompts/:name</c>).</summary>
internal sealed record PromptFetchResult(string Content, int Version, string Label);

/// <summary>The three answers <c>GET /prompts/:name</c> can give the caller.</summary>
internal enum PromptFetchOutcome
{
    /// <summary>The body was read; <see cref="PromptFetch.Result"/> carries it.</summary>
    Found,

    /// <summary>Service reached; there is no prompt under that name.</summary>
    Absent,

    /// <summary>No usable body — a refusal or other unsuccessful status.</summary>
    Unavailable
}

/// <summary>The outcome of one fetch. Holds no secret — never a key, token, runtime URL, or secret header.</summary>
internal readonly record struct PromptFetch(PromptFetchOutcome Outcome, PromptFetchResult? Result)
{
    internal static PromptFetch Found(PromptFetchResult result) => new(PromptFetchOutcome.Found, result);

    internal static PromptFetch Absent { get; } = new(PromptFetchOutcome.Absent, null);

    internal static PromptFetch Unavailable { get; } = new(PromptFetchOutcome.Unavailable, null);
}

/// <summary>Reads a <c>GET /prompts/:name</c> reply. No HTTP, no SDK — so it unit-tests.</summary>
internal static class PromptResponses
{
    private const int LowestSuccessStatus = 200;
    private const int HighestSuccessStatus = 299;

    /// <summary>
    /// Maps a reply to one of three outcomes: 404 means Absent, any status outside 200–299 means
    /// Unavailable, and a success body with no content also counts as Absent.
    /// </summary>
    internal static PromptFetch Read(System.Net.HttpStatusCode status, string body)
    {
        // 404 is checked before the success range so a missing prompt reads as Absent rather than
        // Unavailable.
        if (status == System.Net.HttpStatusCode.NotFound)
        {
            return PromptFetch.Absent;
        }

        if ((int)status < LowestSuccessStatus || (int)status > HighestSuccessStatus)
        {
            return PromptFetch.Unavailable;
        }

        // A body that is not valid JSON throws here rather than returning Unavailable; a literal
        // "null" body gives a null document and falls to Absent.
        var document = JsonSerializer.Deserialize<PromptBody>(body);
        // An empty or missing content string is treated as no prompt; a missing label defaults to
        // "production" and a missing version to 0.
        return string.IsNullOrEmpty(document?.Content)
            ? PromptFetch.Absent
            : PromptFetch.Found(new PromptFetchResult(document.Content, document.Version, document.Label ?? "production"));
    }

    private sealed record PromptBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] int Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("content")] string? Content,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string? Label);
}
