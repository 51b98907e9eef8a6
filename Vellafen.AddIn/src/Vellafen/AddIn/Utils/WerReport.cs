using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// One Windows Error Reporting report (<c>Report.wer</c>): <c>Key=Value</c> lines, the event's
/// signature given as <c>Sig[n].Name</c>/<c>Sig[n].Value</c> pairs.
/// </summary>
internal sealed record WerReport(
    string EventType,
    DateTime? EventTimeUtc,
    int? ProcessId,
    string? HostVersion,
    string? FaultModule,
    string? FaultModuleVersion,
    string? ExceptionCode,
    string? FaultOffset)
{
    /// <summary>Event types that end the process; the rest (hangs, reports of handled faults) do not.</summary>
    private static readonly HashSet<string> FatalEvents = new(StringComparer.OrdinalIgnoreCase)
    {
        "APPCRASH", "BEX", "BEX64", "CLR20r3", "MoAppCrash",
    };

    /// <summary>Whether the event ended the process.</summary>
    public bool IsFatal => FatalEvents.Contains(EventType);

    /// <summary>Whether the faulting module is the .NET runtime itself.</summary>
    public bool FaultedInCoreClr =>
        string.Equals(FaultModule, "clr.dll", StringComparison.OrdinalIgnoreCase)
        || string.Equals(FaultModule, "coreclr.dll", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the report is about the given launch: the process id when the report names one, and
    /// an event no earlier than the process started when both times are known.
    /// </summary>
    public bool BelongsTo(int pid, DateTime? processStartUtc)
    {
        if (ProcessId is { } reported && reported != pid) return false;
        if (processStartUtc is { } start && EventTimeUtc is { } at && at < start) return false;
        return true;
    }

    /// <summary>Reads one report file: NoReport when it is absent, Unreadable when it cannot be read,
    /// Unrecognized when it names no event type.</summary>
    public static WerReportRead Read(string path)
    {
        string[] lines;
        try
        {
            if (!File.Exists(path)) return new(WerReportStatus.NoReport, null);
            // Report.wer is written as UTF-16 with a byte-order mark; ReadAllLines honours the mark.
            lines = File.ReadAllLines(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(WerReportStatus.Unreadable, null);
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var signatureNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line.Substring(0, eq).Trim();
            var value = line.Substring(eq + 1).Trim();
            values[key] = value;
            // Sig[3].Name=Fault Module Name pairs with Sig[3].Value=...
            if (key.StartsWith("Sig[", StringComparison.OrdinalIgnoreCase) && key.EndsWith("].Name", StringComparison.OrdinalIgnoreCase))
                signatureNames[value] = key.Substring(0, key.Length - ".Name".Length) + ".Value";
        }

        if (!values.TryGetValue("EventType", out var eventType) || eventType.Length == 0)
            return new(WerReportStatus.Unrecognized, null);

        string? Signature(string name) =>
            signatureNames.TryGetValue(name, out var valueKey) && values.TryGetValue(valueKey, out var v) && v.Length > 0 ? v : null;

        DateTime? eventTime = null;
        // EventTime is a Windows file time (100-ns ticks since 1601, UTC).
        if (values.TryGetValue("EventTime", out var time) && long.TryParse(time, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fileTime) && fileTime > 0)
            eventTime = DateTime.FromFileTimeUtc(fileTime);

        int? processId = values.TryGetValue("ProcessId", out var pidText) && int.TryParse(pidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
            ? pid
            : null;

        return new(WerReportStatus.Read, new WerReport(
            eventType,
            eventTime,
            processId,
            Signature("Application Version"),
            Signature("Fault Module Name"),
            Signature("Fault Module Version"),
            Signature("Exception Code"),
            Signature("Exception Offset")));
    }
}
