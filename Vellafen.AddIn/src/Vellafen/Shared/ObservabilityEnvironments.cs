namespace Vellafen.Shared;

/// <summary>
/// Environment names sent with telemetry and in the update feed. Default equals Production, so
/// anything that leaves the value unset reports as production.
/// </summary>
public static class ObservabilityEnvironments
{
    /// <summary>
    /// Wire value <c>production</c>.
    /// </summary>
    public const string Production = "production";

    /// <summary>
    /// Wire value <c>staging</c>.
    /// </summary>
    public const string Staging = "staging";

    /// <summary>
    /// Wire value <c>development</c>.
    /// </summary>
    public const string Development = "development";

    /// <summary>
    /// Wire default <c>production</c>.
    /// </summary>
    public const string Default = "production";
}
