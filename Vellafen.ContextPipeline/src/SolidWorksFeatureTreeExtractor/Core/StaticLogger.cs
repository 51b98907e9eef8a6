using Microsoft.Extensions.Logging;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;

/// <summary>
/// One process-wide logger for the extraction code's static helpers. The add-in sets it at start;
/// until then (and when no logger is given) the calls write nowhere.
/// </summary>
public static class StaticLogger
{
    private static ILogger? s_logger;

    /// <summary>
    /// Sets the logger. A null logger keeps the one already set, so an extractor built without a
    /// logger does not silence the add-in's.
    /// </summary>
    public static void SetLogger(ILogger? logger)
    {
        if (logger != null)
        {
            s_logger = logger;
        }
    }

    public static void LogDebug(string message, params object?[] args) => s_logger?.Log(LogLevel.Debug, message, args);

    public static void LogDebug(Exception? exception, string message, params object?[] args) => s_logger?.Log(LogLevel.Debug, exception, message, args);

    public static void LogInformation(string message, params object?[] args) => s_logger?.Log(LogLevel.Information, message, args);

    public static void LogWarning(string message, params object?[] args) => s_logger?.Log(LogLevel.Warning, message, args);

    public static void LogWarning(Exception? exception, string message, params object?[] args) => s_logger?.Log(LogLevel.Warning, exception, message, args);
}
