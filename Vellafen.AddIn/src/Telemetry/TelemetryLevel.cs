namespace Vellafen.AddIn.Core.Telemetry;

/// <summary>The level of a log line; None is never uploaded.</summary>
public enum TelemetryLevel
{
    Debug,
    Info,
    Warn,
    Error,
    None,
}
