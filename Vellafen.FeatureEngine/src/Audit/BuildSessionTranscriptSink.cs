using System;
using System.IO;

namespace Vellafen.FeatureEngine.Audit;

/// <summary>
/// JSONL transcript sink for build sessions, written to
/// <c>{Path.GetTempPath()}/Vellafen/reports/vellafen-build-{date}.jsonl</c>.
/// </summary>
/// <remarks>
/// Per-day partition: one file per local-time date of the supplied
/// timestamp.
/// </remarks>
public sealed class BuildSessionTranscriptSink : AuditFileWriter
{
    /// <summary>
    /// Path layout:
    /// <c>{Path.GetTempPath()}/Vellafen/reports/vellafen-build-{date}.jsonl</c>.
    /// Per-day partition keyed on the local-time date of the supplied timestamp.
    /// </summary>
    protected override string BuildFilePath(DateTimeOffset ts) =>
        Path.Combine(
            Path.GetTempPath(),
            "Vellafen",
            "reports",
            $"vellafen-build-{ts.ToLocalTime():yyyy-MM-dd}.jsonl");
}
