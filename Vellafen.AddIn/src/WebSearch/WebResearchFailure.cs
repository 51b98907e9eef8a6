using System;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.WebSearch;

/// <summary>
/// Why a web search could not run — classified, not free prose.
///
/// Shapes, not exceptions: the client returns it and the agent branches on it.
/// </summary>
public sealed record WebResearchFailure(WebResearchFault Fault, string Reason)
{
    /// <summary>
    /// The user has no login, no API base URL, or was signed out mid-call — so the request never left
    /// the machine and nothing was tried.
    /// </summary>
    public static WebResearchFailure NotConfigured(string reason) => new(WebResearchFault.NotConfigured, reason);

    /// <summary>The search did not finish in time.</summary>
    public static WebResearchFailure TimedOut(string reason) => new(WebResearchFault.TimedOut, reason);

    /// <summary>
    /// Classify a non-success HTTP answer from the search endpoint.
    /// </summary>
    public static WebResearchFailure OfStatus(HttpStatusCode status, string reason) => new(status switch
    {
        (HttpStatusCode)429 => WebResearchFault.RateLimited,
        HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => WebResearchFault.TimedOut,

        // A 400 means the provider rejected this call, not that the user is logged out or the
        // network is slow.
        HttpStatusCode.BadRequest => WebResearchFault.Blocked,

        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => WebResearchFault.NotConfigured,
        _ => WebResearchFault.Upstream,
    }, reason);

    /// <summary>
    /// Classify a transport failure: cancellation and client-side timeout count as a timeout; anything
    /// else as an upstream fault.
    /// </summary>
    public static WebResearchFailure OfException(Exception fault) => fault switch
    {
        TimeoutException or OperationCanceledException => TimedOut(fault.Message),
        _ => new(WebResearchFault.Upstream, fault.Message),
    };

    /// <summary>
    /// True for faults that may clear on their own: rate limiting, timeouts and upstream errors.
    /// </summary>
    public bool Transient => Fault is WebResearchFault.RateLimited
        or WebResearchFault.TimedOut or WebResearchFault.Upstream;

    /// <summary>
    /// What the model must do next, chosen by the fault.
    /// </summary>
    public string ModelGuidance => Fault switch
    {
        WebResearchFault.NotConfigured =>
            "Web search is not available in this session, so you have NO fresh external information. Do NOT "
            + "answer factual or external questions (manufacturers, companies, people, prices, standards "
            + "details, current events) from memory — that risks fabricating specifics. Tell the user web "
            + "search is currently unavailable and that they can retry, provide the information themselves, "
            + "or ask about the open model instead.",

        // Blocked is query-specific: the other searches this round are still good.
        WebResearchFault.Blocked =>
            "The search provider refused this query, so it never ran — that is not evidence that nothing "
            + "exists. Rephrase it once, or answer from the searches that did return and say this one was refused.",

        // Every other fault is about this one query, not the whole round.
        _ =>
            $"THIS ONE QUERY did not run{(Fault == WebResearchFault.RateLimited ? " because the search provider was rate-limited" : "")}. Every other search in this round is still valid — use those results. Re-issue this query once, narrower; if it fails again, answer from what the other searches returned and from what you know, mark the unsourced facts unverified, and name the query you could not run. Do not end the turn saying web search is unavailable while another search returned.",
    };

    /// <summary>
    /// The tool-status vocabulary, in stable snake_case:
    ///   - not_configured  no login or no API base URL
    ///   - rate_limited    the provider limited us
    ///   - timed_out       the search did not finish in time
    ///   - blocked         the provider refused this query
    ///   - upstream_error  anything else
    /// </summary>
    public string ToolStatus => Fault switch
    {
        WebResearchFault.NotConfigured => "not_configured",
        WebResearchFault.RateLimited => "rate_limited",
        WebResearchFault.TimedOut => "timed_out",
        WebResearchFault.Blocked => "blocked",
        _ => "upstream_error",
    };

}
