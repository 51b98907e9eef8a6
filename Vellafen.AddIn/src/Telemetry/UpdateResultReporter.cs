using System;
using System.IO;
using Vellafen.AddIn.Core.Version;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Telemetry;

// Closes the update-telemetry loop.
//
// The update launcher writes a result file after its run; this reads it, reports the outcome
// as telemetry and records it in the update attempt ledger.
//
// It deletes what it reads, so two sessions cannot both report the same outcome, and a result
// file nobody claims cannot grow stale.
internal static class UpdateResultReporter
{
    public static void ReportPendingResultOnce()
    {
        try
        {
            string path = UpdatePaths.LauncherResult;
            if (!File.Exists(path))
            {
                return;
            }

            string json;
            try { json = File.ReadAllText(path); }
            catch { return; } // locked mid-write by the launcher; the next session reads it

            JObject? obj = null;
            try { obj = JObject.Parse(json); }
            catch { /* an unparseable result is not reported; it is deleted below */ }

            if (obj != null)
            {
                string outcome = obj.Value<string>("outcome") ?? "unknown";

                // Recorded in the ledger before the success test, so every parsed outcome,
                // "unknown" included, reaches the ledger.
                UpdateAttemptLedger.RecordLauncherOutcome(outcome);

                // Only "installed", "relaunched" and "success", in any case, count as success;
                // every other outcome, including a missing one, is emitted at Warn.
                bool success = string.Equals(outcome, "installed", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(outcome, "relaunched", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(outcome, "success", StringComparison.OrdinalIgnoreCase);

                VellafenTelemetry.Emit(
                    "update_ops",
                    success ? TelemetryLevel.Info : TelemetryLevel.Warn,
                    "update launcher outcome: " + outcome,
                    new
                    {
                        Outcome = outcome,
                        AbortReason = obj.Value<string>("abortReason"),
                        OrphanPidsKilled = CountArray(obj, "orphanPidsKilled"),
                        OrphanKillFailedPids = CountArray(obj, "orphanKillFailedPids"),
                        EndedOnRequestPids = CountArray(obj, "endedOnRequestPids"),
                        RealWindowPids = CountArray(obj, "realWindowPids"),
                        ForeignPids = CountArray(obj, "foreignPids"),
                        InstallExitCode = obj.Value<int?>("installExitCode"),
                        RemoveExitCode = obj.Value<int?>("removeExitCode"),
                        Relaunched = obj.Value<bool?>("relaunched"),
                        // The exit codes alone don't explain an install failure; the log tail does.
                        InstallLogTail = obj.Value<string>("installLogTail"),
                        LauncherVersion = obj.Value<string>("launcherVersion"),
                        ResultTimestamp = obj.Value<string>("ts"),
                        RunningVersion = SafeRunningVersion()
                    });

                // Flushing right away keeps the outcome from staying in the queue if the session
                // ends soon after startup.
                VellafenTelemetry.FlushInBackground();
            }

            // Consume-and-delete, AFTER the emit is queued.
            TryDelete(path);
        }
        catch
        {
            // Best-effort: an observability read must never take the add-in down on startup.
        }
    }

    /// <summary>
    /// A missing field or one that isn't an array counts as 0.
    /// </summary>
    private static int CountArray(JObject obj, string name) =>
        (obj[name] as JArray)?.Count ?? 0;

    private static string SafeRunningVersion()
    {
        try { return VersionCheckService.RunningVersion.ToString(); }
        catch { return ""; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) { File.Delete(path); } }
        catch { /* the next launch tries again */ }
    }
}
