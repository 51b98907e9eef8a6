using System;
using System.Linq;

namespace Vellafen.AddIn.Core.Perplexity;

/// <summary>
/// Cheap heuristic gate that decides whether a user message is likely to need live
/// web information (pricing, manufacturer catalogs, ANSI/ISO specs, official docs).
///
/// Messages without any of the keywords skip web search.
/// </summary>
public sealed class WebSearchIntentClassifier
{
    // Keep this list lowercase. Matching is done against the lowercased prompt.
    // Keywords are grouped by the questions they should unlock.
    private static readonly string[] Keywords = new[]
    {
        // Cost / sourcing
        "cost", "price", "estimate", "quote", "budget",
        "manufacturer", "supplier", "vendor", "where to buy", "purchase", "lead time",

        // Specs / compliance (covers common mechanical standards bodies).
        "ansi", "iso", "asme", "din", "jis", "spec", "standard", "code compliance", "documentation", "docs",

        // SolidWorks official/API help queries.
        "official docs", "web help", "api", "enum", "signature",
        "solidworks 2025", "solidworks 2020", "solidworks api", "2020 api", "2025 api",

        // Toolbox + thread standards / error-code lookups.
        "toolbox", "hole wizard", "thread", "tap drill", "tapped", "pipe tap", "straight tap", "npt", "bspt", "bsp", "unc", "unf",
        "error code", "automation error", "com error",

        // Version-specific / deprecation lookups.
        "version-specific", "obsolete", "superseded",

        // Material alternatives / supersession.
        "material alternative", "substitute", "alternative material",

        // Time-sensitive phrasing.
        "current", "latest", "recent", "today", "2025", "2026", "2020"
    };

    /// <summary>
    /// Any single keyword match turns web search on. There is no scoring or negative list.
    /// </summary>
    public bool ShouldUseWeb(string? userText)
    {
        if (string.IsNullOrWhiteSpace(userText))
        {
            return false;
        }

        // The invariant culture keeps lowercasing stable across locales, so the lowercase keywords
        // always match.
        var lower = userText.ToLowerInvariant();
        // Plain substring matching, so short keywords also fire inside longer words: "api" in
        // "rapid", "iso" in "isometric", "din" in "holding". Keep this in mind when adding short
        // keywords.
        return Keywords.Any(k => lower.Contains(k));
    }
}
