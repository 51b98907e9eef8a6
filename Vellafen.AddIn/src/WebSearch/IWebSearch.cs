namespace Vellafen.AddIn.Core.WebSearch;

/// <summary>A web search a drawing turn may look things up with.</summary>
public interface IWebSearch
{
    /// <summary>Whether the search can run at all (a search endpoint is configured).</summary>
    bool IsConfigured { get; }

    Task<WebSearchOutcome> SearchAsync(string query, int maxResults = 5, CancellationToken ct = default);
}
