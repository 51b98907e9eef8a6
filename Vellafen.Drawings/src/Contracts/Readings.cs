using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One row of a cut list: its name, how many bodies it holds, and its property texts as read.
/// </summary>
public sealed class CutListItem
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Null where the body count was not read. This keeps it distinct from a real zero.
    /// </summary>
    [JsonPropertyName("bodies")] public int? Bodies { get; set; }
    /// <summary>
    /// The property texts are kept as read, not parsed into numbers or angles.
    /// </summary>
    [JsonPropertyName("length")] public string? Length { get; set; }
    [JsonPropertyName("angle1")] public string? Angle1 { get; set; }
    [JsonPropertyName("angle2")] public string? Angle2 { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("material")] public string? Material { get; set; }
}

/// <summary>
/// One weldment structural member: the feature name, its profile file and its group count.
/// </summary>
public sealed class StructuralMemberInfo
{
    [JsonPropertyName("featureName")] public string FeatureName { get; set; } = "";
    [JsonPropertyName("profilePath")] public string? ProfilePath { get; set; }
    [JsonPropertyName("groups")] public int? Groups { get; set; }
}

/// <summary>
/// A weldment's profile facts in one bundle: corner count, cut list rows, structural members and
/// configurations. Every term that could not be read is recorded in <see cref="Unread"/>.
/// </summary>
public sealed class WeldmentProfile
{
    [JsonPropertyName("corners")] public int Corners { get; set; }
    [JsonPropertyName("cutList")] public List<CutListItem> CutList { get; set; } = [];
    [JsonPropertyName("members")] public List<StructuralMemberInfo> Members { get; set; } = [];
    [JsonPropertyName("configurations")] public List<string> Configurations { get; set; } = [];

    // Terms that could not be read.
    [JsonPropertyName("unread")] public List<string> Unread { get; set; } = [];
}

/// <summary>
/// The wrapper manifest: its wrapper entries and the minimum SOLIDWORKS version it declares.
/// </summary>
public sealed class WrapperManifest
{
    [JsonPropertyName("wrappers")] public List<WrapperEntry> Wrappers { get; set; } = [];
    /// <summary>
    /// This default applies when the manifest states no minimum version.
    /// </summary>
    [JsonPropertyName("minSolidWorksVersion")] public string MinSolidWorksVersion { get; set; } = "2020_SP5";
}

/// <summary>
/// One wrapper target's manifest record; <see cref="Status"/> starts as "not_probed".
/// </summary>
public sealed class WrapperEntry
{
    [JsonPropertyName("wrapperName")] public string WrapperName { get; set; } = "";
    [JsonPropertyName("candidateApi")] public string CandidateApi { get; set; } = "";
    [JsonPropertyName("creationIntent")] public string? CreationIntent { get; set; }

    // The API level confirmed for this wrapper.
    [JsonPropertyName("minVersionConfirmed")] public string? MinVersionConfirmed { get; set; }

    [JsonPropertyName("docVerified2020")] public bool? DocVerified2020 { get; set; }

    // The latest probe stamp for this target.
    [JsonPropertyName("probe")] public WrapperProbeStamp? Probe { get; set; }

    [JsonPropertyName("consecutiveFailures")] public int? ConsecutiveFailures { get; set; }

    /// <summary>
    /// This default stands until a probe result sets another status.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "not_probed";

    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

/// <summary>
/// One wrapper target's probe stamp: build, UTC time, host, SOLIDWORKS version and result.
/// </summary>
public sealed class WrapperProbeStamp
{
    [JsonPropertyName("build")] public string? Build { get; set; }
    /// <summary>
    /// This text is read by WrapperProbeStampPolicy.StampedAt. An empty or unparseable value gives
    /// no stamp time.
    /// </summary>
    [JsonPropertyName("utc")] public string Utc { get; set; } = "";
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("solidWorksVersion")] public string SolidWorksVersion { get; set; } = "";
    [JsonPropertyName("result")] public string Result { get; set; } = "";
}

/// <summary>
/// Reads the time a probe stamp was taken.
/// </summary>
public static class WrapperProbeStampPolicy
{
    // The stamp's UTC text as a point in time, read as universal; null where there is no stamp
    // or the text does not parse.
    public static DateTimeOffset? StampedAt(WrapperProbeStamp? stamp)
        => stamp is not null && DateTimeOffset.TryParse(
               stamp.Utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? at
            : null;

    // Whether the wrapper carries a probe stamp that confirms it: one taken at a readable time whose
    // result is a confirmation, with or without caveats, as the manifest's own statuses read.
    public static bool IsConfirmation(WrapperEntry? wrapper)
        => wrapper?.Probe is { } stamp && StampedAt(stamp) is not null
           && (string.Equals(stamp.Result, "confirmed", StringComparison.OrdinalIgnoreCase)
               || string.Equals(stamp.Result, "confirmed_with_caveats", StringComparison.OrdinalIgnoreCase));
}
