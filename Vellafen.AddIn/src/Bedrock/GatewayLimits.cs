using System;
using System.Text.Json;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// The turn timeout the gateway states for this account, parsed from the "gateway" object at the
/// top level of the GET /models?view=full body, and the client-side ceiling derived from it.
/// </summary>
public static class GatewayLimits
{
    // Ticks rather than a TimeSpan, so the read the hot path takes per round is a single interlocked
    // load rather than taking a lock.
    private static long _turnTimeoutTicks;

    /// <summary>
    /// How long this client waits on a turn, derived from the gateway's stated turn timeout, or the
    /// client's default when none is known.
    /// </summary>
    public static TimeSpan TurnCeiling
    {
        get
        {
            var ticks = System.Threading.Interlocked.Read(ref _turnTimeoutTicks);
            // Zero or less means no stated timeout, so the default ceiling applies; Forget relies
            // on this by storing zero.
            return GatewayLimitsWire.ClientCeilingFor(ticks <= 0 ? (TimeSpan?)null : TimeSpan.FromTicks(ticks));
        }
    }

    /// <summary>
    /// Records the gateway's turnTimeoutSeconds from a /models?view=full body, or does nothing when the
    /// body carries none.
    /// </summary>
    /// <remarks>
    /// Idempotent, and cheap enough to call on every refresh: only a change is logged. A failed read
    /// leaves the last known value in force.
    /// </remarks>
    public static void Observe(string lineupJson)
    {
        if (StatedTurnTimeout(lineupJson) is not { } timeout)
        {
            return;
        }

        // Exchange returns the previous value, so an unchanged timeout returns here and is not
        // logged again.
        if (System.Threading.Interlocked.Exchange(ref _turnTimeoutTicks, timeout.Ticks) == timeout.Ticks)
        {
            return;
        }

        Utils.Logger.Info(
            $"[ModelTurn] the gateway gives a turn {timeout.TotalSeconds:F0}s, so the client waits " +
            $"{TurnCeiling.TotalSeconds:F0}s — long enough for the gateway's own answer to arrive rather " +
            "than abandoning a round the gateway is still paying for.");
    }

    /// <summary>
    /// Discards the learned figure, for instance one learned under a different account, so turns fall
    /// back to the client's default ceiling until the gateway states a new one.
    /// </summary>
    public static void Forget()
    {
        System.Threading.Interlocked.Exchange(ref _turnTimeoutTicks, 0L);
    }

    private static TimeSpan? StatedTurnTimeout(string lineupJson)
    {
        if (string.IsNullOrWhiteSpace(lineupJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(lineupJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!document.RootElement.TryGetProperty("gateway", out var gateway))
            {
                return null;
            }

            if (gateway.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!gateway.TryGetProperty("turnTimeoutSeconds", out var turnTimeout))
            {
                return null;
            }

            // A fractional or out-of-range number is ignored, like a missing one, leaving the last
            // known value in force.
            if (turnTimeout.ValueKind != JsonValueKind.Number || !turnTimeout.TryGetInt32(out var seconds))
            {
                return null;
            }

            // Zero or negative states no timeout; for example 120 gives a 120-second figure, from
            // which the ceiling is derived.
            return seconds <= 0 ? null : TimeSpan.FromSeconds(seconds);
        }
        catch (JsonException)
        {
            // A body that does not parse states no timeout.
            return null;
        }
    }
}
