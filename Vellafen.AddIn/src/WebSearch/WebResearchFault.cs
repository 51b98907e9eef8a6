namespace Vellafen.AddIn.Core.WebSearch;

/// <summary>Why a web search failed.</summary>
public enum WebResearchFault
{
    NotConfigured,
    TimedOut,
    RateLimited,
    Blocked,
    Upstream,
}
