namespace Vellafen.Shared;

/// <summary>
/// The wire spelling of the gateway's declared request budget, and the client
/// wait derived from it. The derivation lives HERE, not in any one client, so
/// every client waits by the same rule.
/// </summary>
public static class GatewayLimitsWire
{
    /// <summary>
    /// Example: a reading of 300 seconds gives a wait of 360 seconds. A reading of zero, a negative
    /// reading or none at all gives 15 minutes.
    /// </summary>
    public const string Gateway = "gateway";
    public const string TurnTimeoutSeconds = "turnTimeoutSeconds";

    /// <summary>The margin a client waits above a usable positive gateway
    /// turn-timeout reading.</summary>
    public static readonly TimeSpan ClientMargin = TimeSpan.FromSeconds(60);

    /// <summary>The client's whole request wait when the gateway has not given a
    /// usable turn-timeout reading.</summary>
    public static readonly TimeSpan WhenTheGatewayHasNotSaid = TimeSpan.FromMinutes(15);

    /// <summary>How long a client waits for the gateway's answer, derived from
    /// the <c>gateway</c> object's <c>turnTimeoutSeconds</c>. A missing/non-
    /// positive reading uses the generous fallback instead of being added to
    /// another default.</summary>
    public static TimeSpan ClientCeilingFor(TimeSpan? gatewayTurnTimeout) =>
        gatewayTurnTimeout is { } ceiling && ceiling > TimeSpan.Zero
            ? ceiling + ClientMargin
            : WhenTheGatewayHasNotSaid;
}
