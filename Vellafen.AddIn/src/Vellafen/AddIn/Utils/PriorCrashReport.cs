using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>What technically stopped this one launch last time, read from the Windows error report the host leaves behind.</summary>
internal sealed record PriorCrashReport(
    WerReportStatus Status,
    WerReport? Fault,
    string? PrecedingFaultModule)
{
    /// <summary>Chooses the one fault among every report left behind, so the reader is never asked to.</summary>
    internal static PriorCrashReport For(IEnumerable<string> artifacts, int pid, DateTime? processStartUtc)
    {
        // Materialised once because reads is used both for faults and for StatusWithoutAFault.
        var reads = artifacts.Select(ReadArtifact).ToList();
        // Fatal reports sort first, then newest; a report without an event time sorts as oldest
        // via DateTime.MinValue.
        var faults = reads
            .Select(read => read.Report)
            .OfType<WerReport>()
            .Where(report => report.BelongsTo(pid, processStartUtc))
            .OrderByDescending(report => report.IsFatal)
            .ThenByDescending(When)
            .ToList();
        if (faults.Count == 0)
        {
            // No report matched this pid and start time, so the status explains why.
            return new(StatusWithoutAFault(reads), null, null);
        }

        // A fatal fault also names the latest non-fatal fault that came before it.
        var fault = faults[0];
        // Only a fatal fault looks for a preceding one; ties on time count as earlier, and a
        // non-fatal pick gives a null module.
        var earlier = fault.IsFatal
            ? faults.Where(report => !report.IsFatal && When(report) <= When(fault)).MaxBy(When)
            : null;

        return new(WerReportStatus.Read, fault, earlier?.FaultModule);
    }

    /// <summary>The one line the log carries.</summary>
    internal string Summary()
    {
        var fault = Fault;
        return fault is null
            ? "No Windows error report names the fault (" + StatusName(Status) + ")."
            : $"Windows reported {fault.EventType}{Module(fault)}{Exception(fault)}.";
    }

    /// <summary>Typed, so a report that arrives without a module or an offset says nothing rather than something false.</summary>
    internal PriorCrashTelemetry TelemetryData(int pid, string addInVersion) => new(
        pid,
        addInVersion,
        StatusName(Status),
        Fault?.EventType,
        Fault?.IsFatal,
        Fault?.HostVersion,
        Fault?.FaultModule,
        Fault?.FaultModuleVersion,
        Fault?.ExceptionCode,
        Fault?.FaultOffset,
        Fault?.FaultedInCoreClr,
        PrecedingFaultModule);

    /// <summary>
    /// An artifact that is not a directory counts as no report, without touching the file system
    /// further.
    /// </summary>
    private static WerReportRead ReadArtifact(string artifact) => Directory.Exists(artifact)
        ? WerReport.Read(Path.Combine(artifact, "Report.wer"))
        : new(WerReportStatus.NoReport, null);

    /// <summary>A reader problem outranks every other state; otherwise it explains why no fault was named.</summary>
    private static WerReportStatus StatusWithoutAFault(IReadOnlyCollection<WerReportRead> reads)
    {
        // Order matters: a report that was read but matched no process outranks unreadable, which
        // outranks unrecognised, which outranks none.
        if (reads.Any(read => read.Status == WerReportStatus.Read))
        {
            return WerReportStatus.Unattributed;
        }
        if (reads.Any(read => read.Status == WerReportStatus.Unreadable))
        {
            return WerReportStatus.Unreadable;
        }
        return reads.Any(read => read.Status == WerReportStatus.Unrecognized)
            ? WerReportStatus.Unrecognized
            : WerReportStatus.NoReport;
    }

    private static DateTime When(WerReport report) => report.EventTimeUtc ?? DateTime.MinValue;

    private static string Module(WerReport fault)
    {
        var module = fault.FaultModule;
        // TrimEnd drops the trailing space when the module version is null.
        return module is null ? string.Empty : $" in {module} {fault.FaultModuleVersion}".TrimEnd();
    }

    private static string Exception(WerReport fault)
    {
        var code = fault.ExceptionCode;
        return code is null ? string.Empty : $", exception {code} at {fault.FaultOffset}";
    }

    /// <summary>The fixed status vocabulary the log and the telemetry event share.</summary>
    private static string StatusName(WerReportStatus status) => status switch
    {
        WerReportStatus.Read => "read",
        WerReportStatus.NoReport => "no-report",
        WerReportStatus.Unreadable => "unreadable",
        WerReportStatus.Unrecognized => "unrecognized",
        WerReportStatus.Unattributed => "unattributed",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
    };
}
