using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Telemetry;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Observability funnel. High-volume debug logs no-op unless debug logging is enabled;
/// every other event goes to telemetry.
/// </summary>
public static class Logger
{
    /// <summary>Logged instead of a path on a build that writes no local log file, where one would name a file that never exists.</summary>
    internal const string NoLocalLogFile = "(this build writes no local log file; VELLAFEN logs are uploaded to the cloud)";
    private const string LogsFolder = "logs";
    private const string LogFilePattern = "vellafen_*.txt";

    /// <summary>
    /// Info, Warn and Error always reach telemetry; only Debug and WriteDebugLog depend on
    /// DebugLogsEnabled.
    /// </summary>
    public static void Info(string message) => VellafenTelemetry.Log(TelemetryLevel.Info, message);

    public static void Debug(string message)
    {
        if (!VellafenRuntimeMode.DebugLogsEnabled)
            return;
        VellafenTelemetry.Log(TelemetryLevel.Debug, message);
    }

    public static void Warn(string message) => VellafenTelemetry.Log(TelemetryLevel.Warn, message);

    public static void Error(string message, Exception? ex = null)
    {
        if (ex == null)
        {
            VellafenTelemetry.Log(TelemetryLevel.Error, message);
            return;
        }
        // Only type, message and stack trace are sent; inner exceptions are not included.
        VellafenTelemetry.Log(TelemetryLevel.Error, $"{message} | {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
    }

    public static string GetLogFilePath()
    {
        // Log files only exist at all on a build that opted in to local debug logging. A build that did not - the default - writes
        // none, so there is nothing to point at: returning a path the caller then shows to the user would send them to a file that
        // never existed.
        return TryFindLocalLogFile() ?? NoLocalLogFile;
    }

    /// <summary>
    /// Returns the newest vellafen_*.txt by last write time, or null when debug logs are off, the
    /// folder is missing, it is empty, or the lookup throws.
    /// </summary>
    private static string? TryFindLocalLogFile()
    {
        if (!VellafenRuntimeMode.DebugLogsEnabled)
            return null;

        try
        {
            var dir = CacheFileIo.VellafenCacheDir(LogsFolder);
            if (!Directory.Exists(dir))
                return null;

            return Directory.GetFiles(dir, LogFilePattern)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Structured debug log, emitted as a telemetry event when debug logging is enabled.
    /// </summary>
    public static void WriteDebugLog(string sessionId, string runId, string hypothesisId, string location, string message, object data)
    {
        // Null identifiers fall back to fixed defaults so the event shape is the same every time.
        if (!VellafenRuntimeMode.DebugLogsEnabled)
            return;

        VellafenTelemetry.Emit(
            kind: "app_log",
            level: TelemetryLevel.Debug,
            message: message,
            data: new
            {
                debugSessionId = sessionId ?? "debug-session",
                runId = runId ?? "run1",
                hypothesisId = hypothesisId ?? "",
                location = location ?? "",
                data
            });
    }
}
