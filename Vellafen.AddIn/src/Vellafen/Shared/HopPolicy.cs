using System;
using System.Linq;

namespace Vellafen.Shared;

/// <summary>
/// What one hop asks of the model: an output budget and a temperature. A value left null is one
/// the hop does not set, and the caller's own default applies.
/// </summary>
public sealed record HopBudget(int? OutputTokens = null, float? Temperature = null)
{
    /// <summary>The hop's output budget, or the caller's when the hop sets none.</summary>
    public int OutputTokensOr(int fallback) => OutputTokens is { } tokens && tokens > 0 ? tokens : fallback;
}

/// <summary>
/// Per-hop policy: the budget and effort a hop runs at when its row declares nothing of its own,
/// the token a hop is named by on the wire, and which wire a hop's turn takes.
/// </summary>
public static class HopPolicy
{
    private static readonly HopBudget Unset = new();

    /// <summary>The budget of a hop; no hop sets one of its own, so the caller's defaults apply.</summary>
    public static HopBudget For(ModelHop hop) => Unset;

    /// <summary>
    /// The effort a hop runs at when the row declares none for it: "off", the effort the
    /// system's own hops are declared at.
    /// </summary>
    public static string EffortFor(ModelHop hop) => ModelEffortPolicy.Off;

    /// <summary>The name a hop goes by on the wire and in a lineup's per-hop overrides.</summary>
    public static string TokenOf(ModelHop hop) => hop.ToString();

    /// <summary>The hop a wire token names; false when it names none.</summary>
    public static bool TryReadToken(string? token, out ModelHop hop)
    {
        hop = default;
        if (string.IsNullOrWhiteSpace(token)) return false;
        foreach (var candidate in Enum.GetValues(typeof(ModelHop)).Cast<ModelHop>())
        {
            if (string.Equals(TokenOf(candidate), token.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                hop = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>Every hop token, for a message that lists them.</summary>
    public static string KnownTokens =>
        string.Join(", ", Enum.GetValues(typeof(ModelHop)).Cast<ModelHop>().Select(TokenOf));

    /// <summary>
    /// True when a turn on the hop is polled rather than attached. Only a turn with no hop at all
    /// stays attached; every named hop is polled.
    /// </summary>
    public static bool IsPolled(ModelHop? hop) => hop is not null;

    /// <summary>
    /// Extra seconds a stream may stay silent while the model thinks at the effort; no effort
    /// names a headroom, so none is added.
    /// </summary>
    public static int ThinkingHeadroomSeconds(string? effort) => 0;
}
