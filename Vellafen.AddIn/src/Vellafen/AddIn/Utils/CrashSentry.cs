using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Telemetry;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Last-gasp crash sentry for the in-process add-in.
///
/// An unhandled exception here would take SolidWorks down without leaving any
/// record. This sentry writes a local crash file + a log line on the way
/// down, and observes stray unobserved task exceptions. It never re-throws.
/// </summary>
internal static class CrashSentry
{
    private static int _installed;

    public static void Install()
    {
        // Exchange makes a second Install a no-op, so the handlers are never attached twice and
        // each crash is recorded once.
        if (Interlocked.Exchange(ref _installed, 1) != 0) return;

        try
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            Logger.Info("CrashSentry installed (last-gasp crash log + unobserved task logging).");
        }
        catch (Exception ex)
        {
            // Do not take the session down over the diagnostics themselves. But a failed
            // install is exactly when a crash later leaves no file: say so in the log.
            Logger.Error(
                "CrashSentry did not install, so a fatal exception this session leaves no crash file",
                ex);
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            // Mark observed so the exception no longer crashes the process via TaskScheduler.
            e.SetObserved();
            Logger.Warn($"Unobserved task exception (observed, non-fatal): {e.Exception?.GetBaseException()}");
        }
        catch (Exception ex)
        {
            // Only reached if logging itself threw, so the file is the remaining record.
            WriteCrashFile($"CrashSentry could not record an unobserved task exception: {ex}");
        }
    }

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject need not be an Exception; a non-Exception object is reported as "(no
            // exception object)".
            var report = BuildReport(e.ExceptionObject as Exception, e.IsTerminating);
            WriteCrashFile(report);
            Logger.Error("FATAL: unhandled exception is terminating the host process. " + report);

            // Make the line above durable before the runtime terminates the process.
            VellafenTelemetry.Flush();
        }
        catch (Exception ex)
        {
            // WriteCrashFile catches only IO and access errors; anything else thrown here escapes
            // the handler.
            WriteCrashFile($"CrashSentry failed while reporting a fatal exception: {ex}");
        }
    }

    private static string BuildReport(Exception? ex, bool isTerminating)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== VELLAFEN crash report ===");
        sb.AppendLine($"timestamp(utc): {DateTime.UtcNow:o}");
        sb.AppendLine($"terminating: {isTerminating}");
        sb.AppendLine($"exception: {ex?.ToString() ?? "(no exception object)"}");
        sb.AppendLine();
        sb.AppendLine("--- loaded VELLAFEN / WebView2 assemblies (mixed file versions = partial install) ---");
        try
        {
            var relevant = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a =>
                {
                    var n = a.GetName().Name ?? "";
                    return n.StartsWith("Vellafen", StringComparison.OrdinalIgnoreCase) ||
                           n.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase) ||
                           n.StartsWith("Xarial", StringComparison.OrdinalIgnoreCase);
                })
                .OrderBy(a => a.GetName().Name, StringComparer.OrdinalIgnoreCase);

            foreach (var asm in relevant)
            {
                // Stays "(dynamic)" for in-memory or location-less assemblies, which have no file
                // to read.
                string fileVer = "(dynamic)", loc = "(dynamic)";
                try
                {
                    if (!asm.IsDynamic && !string.IsNullOrEmpty(asm.Location))
                    {
                        loc = asm.Location;
                        fileVer = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion ?? "?";
                    }
                }
                catch { fileVer = "(unreadable)"; }

                sb.AppendLine($"  {asm.GetName().Name} v{asm.GetName().Version} file={fileVer} @ {loc}");
            }
        }
        catch (Exception enumEx)
        {
            sb.AppendLine($"  (assembly enumeration failed: {enumEx.Message})");
        }
        return sb.ToString();
    }

    private static void WriteCrashFile(string report)
    {
        try
        {
            var dir = CacheFileIo.VellafenCacheDir("logs");
            Directory.CreateDirectory(dir);
            // Second resolution, local time: two reports in the same second overwrite one another.
            var name = FormattableString.Invariant($"crash_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(Path.Combine(dir, name), report, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The full report goes to the log so it is not lost when the file cannot be written.
            Logger.Error("CrashSentry could not write the crash file (" + ex.GetType().Name + "); the report is in this log only: " + report);
        }
    }
}
