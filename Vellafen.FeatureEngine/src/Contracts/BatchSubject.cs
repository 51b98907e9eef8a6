/*
 * Kinds of batch subject; JsonStringEnumConverter writes and reads them as the lowercase names
 * such as "hole", not as numbers.
 */
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<BatchSubject>))]
public enum BatchSubject
{
    [JsonStringEnumMemberName("hole")]
    Hole,
    [JsonStringEnumMemberName("fillet")]
    Fillet,
    [JsonStringEnumMemberName("bend")]
    Bend,
    [JsonStringEnumMemberName("rename")]
    Rename,
    [JsonStringEnumMemberName("configuration")]
    Configuration
}
