using System;
using System.Globalization;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Telemetry;

/// <summary>
/// Serialized with short JSON names; Message and Data are omitted when null rather than written as
/// null.
/// </summary>
public sealed class TelemetryEvent
{
    [JsonProperty("ts")]
    public string Timestamp { get; set; } = Now();

    [JsonProperty("kind")]
    public string Kind { get; set; } = "app_log";

    [JsonProperty("level")]
    public string Level { get; set; } = "info";

    [JsonProperty("sessionId")]
    public string SessionId { get; set; } = "";

    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    public string? Message { get; set; }

    [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
    public object? Data { get; set; }

    /// <summary>Current UTC time in round-trip ("o") format.</summary>
    public static string Now() => DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// A level outside the four known ones falls back to "info" instead of failing.
    /// </summary>
    public static string LevelOf(TelemetryLevel level) => level switch
    {
        TelemetryLevel.Debug => "debug",
        TelemetryLevel.Info => "info",
        TelemetryLevel.Warn => "warn",
        TelemetryLevel.Error => "error",
        _ => "info"
    };
}

/// <summary>
/// What the telemetry system lost, by cause — the number a dashboard needs in order to tell
/// "all is well" from "we are blind".
/// </summary>
internal readonly record struct TelemetryLoss(
    long SelfFailures,
    long DroppedOnAFullQueue,
    long RefusedByTheBackend,
    long PrunedFromTheSpool);
