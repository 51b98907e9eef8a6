/*
 * Records each macro run as a telemetry event. LogExecution copies the result's name, redacted
 * path, outcome, error, duration and validation findings into an ExecutionLogEntry and hands it to
 * VellafenTelemetry.MacroExec. The JsonProperty attributes fix the snake_case keys the entry is
 * serialized under.
 */
using System;
using System.Collections.Generic;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Feedback;

/// <summary>
/// Logs macro execution results to the session's execution log.
/// </summary>
public class ExecutionLogger
{
    public void LogExecution(MacroExecutionResult result)
    {
        // A null result writes nothing and does not throw.
        if (result == null) return;

        // Any exception from redaction, building the entry or telemetry is swallowed here, so a
        // logging failure never reaches the caller.
        try
        {
            VellafenTelemetry.MacroExec(new ExecutionLogEntry
            {
                Timestamp = DateTime.UtcNow,
                MacroName = result.MacroName,
                MacroPath = TelemetryRedaction.RedactPath(result.MacroPath),
                Success = result.Success,
                ErrorMessage = result.ErrorMessage,
                DurationMs = result.Duration.TotalMilliseconds,
                ValidationErrors = result.ValidationErrors,
                ValidationWarnings = result.ValidationWarnings,
            });
        }
        catch
        {
            // Logging should not fail the tool call.
        }
    }
}

/// <summary>
/// One record of a macro execution for the execution log.
/// </summary>
internal class ExecutionLogEntry
{
    [JsonProperty("timestamp")]
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Computed rather than init-set, so every entry carries the type "execution" however it is
    /// built.
    /// </summary>
    [JsonProperty("type")]
    public string Type => "execution";

    [JsonProperty("macro_name")]
    public required string MacroName { get; init; }

    [JsonProperty("macro_path")]
    public required string MacroPath { get; init; }

    [JsonProperty("success")]
    public bool Success { get; init; }

    [JsonProperty("error_message")]
    public string ErrorMessage { get; init; }

    /// <summary>
    /// Taken from the TimeSpan's TotalMilliseconds, so a 1.5 second run logs 1500.
    /// </summary>
    [JsonProperty("duration_ms")]
    public double DurationMs { get; init; }

    [JsonProperty("validation_errors")]
    public List<ValidationError> ValidationErrors { get; init; }

    [JsonProperty("validation_warnings")]
    public List<ValidationWarning> ValidationWarnings { get; init; }
}
