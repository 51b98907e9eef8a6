using Vellafen.AddIn.Core.DynamicContext;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Reconstructs how a previous host process ended, because a process that is killed cannot
/// report it itself.
///
/// The sentinel writes a small best-effort record into the cache's logs folder at startup,
/// refreshes it on a timer, stamps it from the process-exit callback, and removes it on a
/// clean end. A record that is still on disk, under a pid that is no longer running, means the
/// host ended with the add-in loaded; Windows crash artifacts written around its last heartbeat
/// tell a crash apart from a termination from outside.
/// </summary>
internal static class SessionSentinel
{
    private const string StageRunning = "running";
    private const string StageProcessExit = "process-exit";
    private const string StageEndedClean = "ended-clean";
    private const string RecordPattern = "session-*.json";

    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long before a prior session's last heartbeat a host crash artifact may have been
    /// written and still be attributed to that session.
    /// </summary>
    private static readonly TimeSpan CrashArtifactWindow = TimeSpan.FromMinutes(2);

    private static readonly object Gate = new();

    private static System.Threading.Timer? _heartbeat;
    private static SessionRecord? _record;
    private static string? _recordPath;

    private static string RecordDir => CacheFileIo.VellafenCacheDir("logs");

    /// <summary>
    /// Starts a lifetime and returns how every prior one ended. Never throws; a locked or
    /// read-only cache directory makes this a no-op rather than an add-in that will not load.
    /// </summary>
    public static IReadOnlyList<SessionExit> Begin()
    {
        IReadOnlyList<SessionExit> prior = Array.Empty<SessionExit>();
        try
        {
            // Prior records are classified before this lifetime writes its own, so a record for
            // this pid is never read as a prior session.
            prior = ReadPriorSessions(RecordDir, CrashArtifactDirs());

            using var process = Process.GetCurrentProcess();
            lock (Gate)
            {
                _record = new SessionRecord
                {
                    Pid = process.Id,
                    HostProcess = process.ProcessName,
                    ProcessStartUtc = Iso(process.StartTime.ToUniversalTime()),
                    LastHeartbeatUtc = Iso(DateTime.UtcNow),
                    Stage = StageRunning,
                    AddInVersion = Core.Version.BuildIdentity.Running.Version.ToString(),
                };
                // The record is keyed by pid, so concurrent host instances each own a separate
                // file, and a reused pid overwrites only a record already settled.
                _recordPath = Path.Combine(RecordDir, $"session-{process.Id}.json");
                Persist();
            }

            // This only stamps the stage; a host killed outright never runs it, which is what
            // leaves "running" behind for the next start to read as a crash or termination.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Stamp(StageProcessExit);
            // The first tick comes after one interval, so the heartbeat written at startup stands
            // for the first 15 seconds.
            _heartbeat = new System.Threading.Timer(_ => Stamp(StageRunning), null,
                HeartbeatInterval, HeartbeatInterval);
        }
        catch (Exception ex)
        {
            Logger.Warn("SessionSentinel did not start, so a crash this session is not detectable: " + ex.GetType().Name);
        }
        return prior;
    }

    /// <summary>
    /// Classifies and removes the record of every prior session in <paramref name="recordDir"/>.
    /// Records of a process that is still running are left alone.
    /// </summary>
    internal static IReadOnlyList<SessionExit> ReadPriorSessions(
        string recordDir,
        IReadOnlyList<string> crashArtifactDirs)
    {
        var prior = new List<SessionExit>();
        Directory.CreateDirectory(recordDir);
        foreach (var file in Directory.GetFiles(recordDir, RecordPattern))
        {
            var record = Read(file);
            if (record is null)
            {
                // Unreadable records are deleted as well, otherwise the same file would be retried
                // and dropped on every start.
                Delete(file); // corrupt record: drop it rather than mislabel a future crash
                continue;
            }
            // A record whose pid is alive with the same start time belongs to a live instance and
            // must stay for that instance's own shutdown.
            if (IsStillRunning(record)) continue; // a concurrent SolidWorks instance is alive

            prior.Add(Settle(record, crashArtifactDirs));
            Delete(file);
        }
        return prior;
    }

    /// <summary>
    /// Marks this lifetime as ended cleanly. A clean end deletes the record outright, unless a
    /// drawing batch is still held, in which case the record is kept with the ended-clean stage.
    /// </summary>
    public static void EndClean()
    {
        try
        {
            // The timer is stopped before the record is cleared; a tick already running then finds
            // a null record under the lock and returns.
            _heartbeat?.Dispose();
            _heartbeat = null;
            lock (Gate)
            {
                var path = _recordPath;
                var record = _record;
                _recordPath = null;
                _record = null;
                // Fields are cleared before Close, so a late Stamp or HoldUnfinishedBatch cannot
                // write the record back after it has been deleted.
                if (path is not null) Close(path, record);
            }
        }
        catch (Exception ex)
        {
            // This is the add-in's own shutdown path. A file lock on the record must never turn a
            // clean exit into an unhandled exception on the host's thread.
            Logger.Warn("SessionSentinel left its record behind on a clean exit, so the next session will read a crash: " + ex.GetType().Name);
        }
    }

    internal static void Close(string path, SessionRecord? record)
    {
        // An empty batch name counts as no batch, and the record is deleted.
        if (record is { UnfinishedBatch: { Length: > 0 } })
        {
            // A batch was still running: keep the record so the next start can report it.
            record.Stage = StageEndedClean;
            Write(path, record);
            return;
        }
        Delete(path);
    }

    /// <summary>Names the batch in the current lifetime's record so the next start can
    /// report it if the session does not end cleanly.</summary>
    public static void HoldUnfinishedBatch(string batch)
    {
        lock (Gate)
        {
            // Before Begin, or after EndClean, there is no record, and the batch name is dropped.
            if (_record is null) return;
            _record.UnfinishedBatch = batch;
            Persist();
        }
    }

    private static void Stamp(string stage)
    {
        try
        {
            lock (Gate)
            {
                // Timer and exit callbacks can arrive after EndClean, so a cleared record stops
                // them from re-creating the file.
                if (_record is null || _recordPath is null) return;
                _record.Stage = stage;
                _record.LastHeartbeatUtc = Iso(DateTime.UtcNow);
                Persist();
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("SessionSentinel could not stamp stage '" + stage + "': " + ex.GetType().Name);
        }
    }

    private static void Persist()
    {
        if (_record is null || _recordPath is null) return;
        Write(_recordPath, _record);
    }

    private static void Write(string path, SessionRecord record)
    {
        try
        {
            // An atomic write keeps a reader from seeing a half-written record, which Read would
            // treat as corrupt and delete.
            CacheFileIo.WriteAtomic(path, JsonSerializer.Serialize(record));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Logger.Warn("SessionSentinel could not persist its record: " + ex.GetType().Name);
        }
    }

    private static SessionExit Settle(SessionRecord prior, IReadOnlyList<string> crashArtifactDirs)
    {
        var start = Parse(prior.ProcessStartUtc);
        var lastHeartbeat = Parse(prior.LastHeartbeatUtc);
        // Lifetime is null when either timestamp fails to parse, and it is logged as "unknown".
        var lifetime = start.HasValue && lastHeartbeat.HasValue ? lastHeartbeat - start : null;

        // Any stage other than these two, including "running", falls through to crash-artifact
        // matching.
        switch (prior.Stage)
        {
            case StageEndedClean:
                // The add-in unloaded while a drawing batch was still running.
                return EndedCleanMidBatch(prior.Pid, lastHeartbeat, lifetime)
                    with { UnfinishedBatch = prior.UnfinishedBatch };
            case StageProcessExit:
                // The process-exit callback ran but the host never reached OnDisconnect.
                return ExitedWithoutUnload(prior.Pid, lastHeartbeat, lifetime)
                    with { UnfinishedBatch = prior.UnfinishedBatch };
        }

        // The heartbeat just stopped: a crash artifact separates "host crashed" from
        // "terminated from outside".
        var artifacts = CrashArtifacts(prior, lastHeartbeat, crashArtifactDirs);
        var exit = artifacts is { Count: > 0 }
            ? Crashed(prior.Pid, lastHeartbeat, lifetime,
                PriorCrashReport.For(artifacts, prior.Pid, start), prior.AddInVersion)
            : TerminatedFromOutside(prior.Pid, lastHeartbeat, lifetime);
        return exit with { UnfinishedBatch = prior.UnfinishedBatch };
    }

    /// <summary>
    /// Entries in the crash artifact directories named after the prior host process and written
    /// no earlier than <see cref="CrashArtifactWindow"/> before its last heartbeat.
    /// </summary>
    private static IReadOnlyList<string> CrashArtifacts(
        SessionRecord prior,
        DateTime? lastHeartbeatUtc,
        IReadOnlyList<string> crashArtifactDirs)
    {
        var hits = new List<string>();
        if (string.IsNullOrWhiteSpace(prior.HostProcess)) return hits;

        // Without a parseable heartbeat the window is anchored at the current time, so only
        // artifacts from the last two minutes count.
        var heartbeat = lastHeartbeatUtc ?? DateTime.UtcNow;
        // The window has no upper bound: anything written after heartbeat minus 2 minutes counts,
        // e.g. heartbeat 10:00:00 accepts files from 09:58:00 on, including later ones.
        var windowStart = heartbeat - CrashArtifactWindow;

        foreach (var root in crashArtifactDirs)
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                // Matching on the name as a substring means any entry containing the host process
                // name counts, whichever session wrote it.
                foreach (var path in Directory.EnumerateFileSystemEntries(root, "*" + prior.HostProcess + "*"))
                {
                    if (File.GetLastWriteTimeUtc(path) >= windowStart) hits.Add(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The artifact directories are other processes' folders; an unreadable one is skipped.
                Logger.Warn("SessionSentinel could not read '" + root + "' while looking for the prior session's files: " + ex.GetType().Name);
            }
        }
        return hits;
    }

    /// <summary>The machine and user WER archives and queues, plus the user's CrashDumps folder.</summary>
    private static IReadOnlyList<string> CrashArtifactDirs()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new[]
        {
            Path.Combine(common, "Microsoft", "Windows", "WER", "ReportArchive"),
            Path.Combine(common, "Microsoft", "Windows", "WER", "ReportQueue"),
            Path.Combine(local, "Microsoft", "Windows", "WER", "ReportArchive"),
            Path.Combine(local, "Microsoft", "Windows", "WER", "ReportQueue"),
            Path.Combine(local, "CrashDumps"),
        };
    }

    private static SessionExit EndedCleanMidBatch(int pid, DateTime? lastHeartbeatUtc, TimeSpan? lifetime)
    {
        // Only this kind is logged at Info, because a clean unload is not a fault even with a
        // batch held.
        var exit = new SessionExit(pid, SessionExitKind.EndedClean, lastHeartbeatUtc, lifetime);
        Logger.Info(
            $"[SessionSentinel] pid {pid} closed cleanly while a drawing batch was running. " +
            $"lastActivity={When(exit)}.");
        return exit;
    }

    private static SessionExit ExitedWithoutUnload(int pid, DateTime? lastHeartbeatUtc, TimeSpan? lifetime)
    {
        var exit = new SessionExit(pid, SessionExitKind.HostExitedWithoutUnload, lastHeartbeatUtc, lifetime);
        Logger.Warn(
            $"[SessionSentinel] pid {pid} exited without reaching OnDisconnect. " +
            $"lastActivity={When(exit)} lifetime={Lifetime(exit)}. The add-in was still loaded when the host shut down.");
        return exit;
    }

    private static SessionExit TerminatedFromOutside(int pid, DateTime? lastHeartbeatUtc, TimeSpan? lifetime)
    {
        var exit = new SessionExit(pid, SessionExitKind.HostTerminated, lastHeartbeatUtc, lifetime);
        Logger.Warn(
            $"[SessionSentinel] pid {pid} was terminated from outside (no process-exit callback, " +
            $"no crash artifact). lastActivity={When(exit)} lifetime={Lifetime(exit)}. This is what " +
            "taskkill, Stop-Process -Force and an installer shutdown look like; it is not a VELLAFEN fault.");
        return exit;
    }

    private static SessionExit Crashed(int pid, DateTime? lastHeartbeatUtc, TimeSpan? lifetime,
        PriorCrashReport report, string addInVersion)
    {
        var exit = new SessionExit(pid, SessionExitKind.HostCrashed, lastHeartbeatUtc, lifetime);

        Core.Telemetry.VellafenTelemetry.Emit(
            "app_log",
            Core.Telemetry.TelemetryLevel.Error,
            $"[SessionSentinel] pid {pid} crashed: Windows wrote a crash artifact around {When(exit)}. " +
            $"lifetime={Lifetime(exit)}. {report.Summary()} See docs/runbooks/webview2-cef-startup-crash.md.",
            report.TelemetryData(pid, string.IsNullOrEmpty(addInVersion) ? null : addInVersion));
        return exit;
    }

    private static string When(SessionExit exit) =>
        exit.LastHeartbeatUtc?.ToString("o", CultureInfo.InvariantCulture) ?? "unknown";

    private static string Lifetime(SessionExit exit) =>
        exit.Lifetime?.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) ?? "unknown";

    /// <summary>
    /// True when <c>prior.Pid</c> is still alive AND is still the process that wrote the
    /// record. Pids are reused, and a reused one with a different start time must not keep a
    /// dead session's record from being classified.
    /// </summary>
    private static bool IsStillRunning(SessionRecord prior)
    {
        try
        {
            using var process = Process.GetProcessById(prior.Pid);
            var startUtc = process.StartTime.ToUniversalTime();
            // Both sides use the same round-trip "o" format on UTC, so string equality compares
            // start times exactly; a reused pid with a different start is treated as ended.
            return Iso(startUtc) == prior.ProcessStartUtc;
        }
        catch
        {
            // A missing pid throws, and any exception here counts as not running, so the record
            // gets settled instead of kept forever.
            return false;
        }
    }

    private static SessionRecord? Read(string path)
    {
        // Read and parse failures both return null, which the caller treats as a corrupt record.
        try { return JsonSerializer.Deserialize<SessionRecord>(File.ReadAllText(path)); }
        catch { return null; }
    }

    private static void Delete(string path)
    {
        try { File.Delete(path); }
        catch { /* removal failing costs one spurious finding, never correctness */ }
    }

    private static string Iso(DateTime value) => value.ToString("o", CultureInfo.InvariantCulture);

    private static DateTime? Parse(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToUniversalTime()
            : null;
}
