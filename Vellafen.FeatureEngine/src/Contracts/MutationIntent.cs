using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// The durable action an invocation intended to make.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MutationIntent>))]
public enum MutationIntent
{
    /// <summary>
    /// Unknown is member zero, so a default value never claims an action.
    /// </summary>
    [JsonStringEnumMemberName("unknown")]
    Unknown,
    [JsonStringEnumMemberName("create")]
    Create,
    [JsonStringEnumMemberName("edit")]
    Edit,
    [JsonStringEnumMemberName("delete")]
    Delete,
    /// <summary>A closing action, such as a save, that leaves no in-memory fact to check.</summary>
    [JsonStringEnumMemberName("terminal")]
    Terminal
}
