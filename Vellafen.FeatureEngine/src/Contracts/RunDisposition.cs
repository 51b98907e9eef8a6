using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// How a dispatched request ended.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RunDisposition>))]
public enum RunDisposition
{
    /// <summary>The application completed and returned a concrete tool outcome for the request.</summary>
    [JsonStringEnumMemberName("tool_outcome")]
    ToolOutcome,

    /// <summary>
    /// The SolidWorks process or object became unavailable during the attempt, or no
    /// attachable SolidWorks instance existed. Ordinary clamps, validation, repository
    /// misses, and application feature failures are tool outcomes and remain in
    /// <c>ToolOutcome</c>.
    /// </summary>
    [JsonStringEnumMemberName("solidworks_connection_lost")]
    ConnectionLost,

    /// <summary>
    /// The operation observed cancellation at a safe boundary. This response
    /// describes effects actually performed rather than available rollback power.
    /// </summary>
    [JsonStringEnumMemberName("cancelled")]
    Cancelled
}
