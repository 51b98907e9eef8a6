/*
 * Wraps ILogger calls so pipeline messages carry ANSI escape codes that color and embolden them in
 * a terminal, along with emoji icons. Each helper builds a finished interpolated string per line
 * and writes it at Information level. The exceptions are LogWarning and LogError, which call
 * ILogger.Log at Warning and Error level. Every colored span ends with Reset so the color does not
 * carry into later output. Sinks that do not interpret ANSI will show the escape codes as text.
 */
using Microsoft.Extensions.Logging;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Extensions;

/// <summary>
/// Extension methods for ILogger to provide color-coded logging
/// </summary>
public static class LoggingExtensions
{
    // ANSI color codes
    private const string Reset = "\x1b[0m";
    private const string Bold = "\x1b[1m";
    private const string Red = "\x1b[31m";
    private const string Green = "\x1b[32m";
    private const string Yellow = "\x1b[33m";
    private const string Blue = "\x1b[34m";
    private const string Magenta = "\x1b[35m";
    private const string Cyan = "\x1b[36m";
    private const string White = "\x1b[37m";
    private const string Gray = "\x1b[90m";

    /// <summary>
    /// Log extraction decision (Incremental vs Full)
    /// </summary>
    public static void LogExtractionDecision(this ILogger logger, bool isIncremental, string reason, int? changedCount = null, int? totalCount = null)
    {
        var icon = isIncremental ? "⚡" : "🔄";
        var color = isIncremental ? Green : Yellow;
        var mode = isIncremental ? "INCREMENTAL" : "FULL";
        
        // Only the bracketed mode label is bold; the reason keeps the mode's color but not the
        // bold.
        var message = $"{icon} {color}{Bold}[{mode}]{Reset} {color}{reason}{Reset}";
        logger.LogInformation(message);
        
        // The detail line appears only for incremental runs given both counts; a full run logs
        // only the header line.
        if (isIncremental && changedCount.HasValue && totalCount.HasValue)
        {
            // Guarded so a zero total prints 0 instead of dividing by zero. For example, 12
            // changed of 480 gives 2.5, shown as 2.5% by F1.
            var percentage = totalCount.Value > 0 ? (changedCount.Value * 100.0 / totalCount.Value) : 0;
            var details = $"   {Gray}Changed: {Cyan}{changedCount.Value}{Reset}/{Gray}{totalCount.Value}{Reset} segments ({Yellow}{percentage:F1}%{Reset})";
            logger.LogInformation(details);
        }
    }

    /// <summary>
    /// Log snapshot operation
    /// </summary>
    public static void LogSnapshotOperation(this ILogger logger, string operation, bool success, string? details = null)
    {
        var icon = success ? "✅" : "❌";
        var color = success ? Green : Red;
        
        // With details, a colon follows the operation and the details text is left uncolored.
        if (details != null)
        {
            logger.LogInformation($"{icon} {color}{Bold}Snapshot {operation}:{Reset} {details}");
        }
        else
        {
            logger.LogInformation($"{icon} {color}{Bold}Snapshot {operation}{Reset}");
        }
    }

    /// <summary>
    /// Log section header
    /// </summary>
    public static void LogSectionHeader(this ILogger logger, string title, string? subtitle = null)
    {
        // Builds a 100-character rule that is printed above and below the title, with a blank line
        // before and after the block.
        var line = new string('━', 100);
        logger.LogInformation("");
        logger.LogInformation($"{Cyan}{Bold}{line}{Reset}");
        logger.LogInformation($"{Cyan}{Bold}  {title}{Reset}");
        if (!string.IsNullOrEmpty(subtitle))
        {
            logger.LogInformation($"{Gray}  {subtitle}{Reset}");
        }
        logger.LogInformation($"{Cyan}{Bold}{line}{Reset}");
        logger.LogInformation("");
    }

    /// <summary>
    /// Log metrics summary
    /// </summary>
    public static void LogMetrics(this ILogger logger, string category, Dictionary<string, object> metrics)
    {
        logger.LogInformation($"{Blue}📊 {Bold}{category} Metrics:{Reset}");
        // Each value is printed through its string form, in the dictionary's enumeration order.
        foreach (var metric in metrics)
        {
            logger.LogInformation($"   {Gray}{metric.Key}:{Reset} {Cyan}{metric.Value}{Reset}");
        }
    }

    /// <summary>
    /// Log success with emphasis
    /// </summary>
    public static void LogSuccess(this ILogger logger, string message)
    {
        logger.LogInformation($"{Green}✅ {Bold}{message}{Reset}");
    }

    /// <summary>
    /// Log warning with emphasis
    /// </summary>
    public static void LogWarning(this ILogger logger, string message)
    {
        // Passes event id 0 and the finished text as the state, and the formatter returns that
        // text unchanged. Braces inside the message are therefore not read as template
        // placeholders.
        logger.Log(LogLevel.Warning, 0, $"{Yellow}⚠️  {Bold}{message}{Reset}", null, (s, e) => s ?? "");
    }

    /// <summary>
    /// Log error with emphasis
    /// </summary>
    public static void LogError(this ILogger logger, string message, Exception? ex = null)
    {
        // The exception goes to the logger beside the text so a sink can record it; with null,
        // only the message is logged.
        logger.Log(LogLevel.Error, 0, $"{Red}❌ {Bold}{message}{Reset}", ex, (s, e) => s ?? "");
    }

    /// <summary>
    /// Log info with icon
    /// </summary>
    public static void LogInfo(this ILogger logger, string message, string icon = "ℹ️")
    {
        logger.LogInformation($"{Blue}{icon} {message}{Reset}");
    }
}
