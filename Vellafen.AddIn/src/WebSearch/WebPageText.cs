namespace Vellafen.AddIn.Core.WebSearch;

/// <summary>
/// The readable text of one fetched page, or why it could not be fetched.
/// <c>FailureReason</c> is null when the fetch succeeded.
/// </summary>
public sealed record WebPageText(
    string Url,
    string Title,
    string Text,
    bool Truncated,
    string? FailureReason
)
{
    /// <summary>True when the page came back, even if its text is empty.</summary>
    public bool Fetched => FailureReason == null;

    /// <summary>
    /// Title and text are empty on failure, so callers should check Fetched (or FailureReason)
    /// rather than an empty Text to tell a failed fetch from an empty page.
    /// </summary>
    public static WebPageText Failed(string url, string reason) =>
        new(url, "", "", false, reason);
}
