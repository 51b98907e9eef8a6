using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Telemetry
{
    /// <summary>
    /// Static, process-wide channel: one queue, one spool directory and one session id are shared
    /// by every caller in the add-in.
    /// </summary>
    public static class VellafenTelemetry
    {
        private const string EndpointPath = "/api/v1/telemetry";

        private const string FeedbackEndpointPath = "/api/v1/feedback";

        private const string DevLogWrite = "DevLogWrite";

        private const string SpoolFileRead = "SpoolFileRead";

        private const char LineSeparator = '\n';

        private const string SpoolFolder = "spool";

        private const string LogsFolder = "logs";

        // Upper bound on how long a flush may hold the caller, so an unreachable
        // telemetry endpoint can never hang the host's shutdown.
        private static readonly TimeSpan ShutdownFlushTimeout = TimeSpan.FromSeconds(5);

        // In-memory queue cap: Emit() never blocks or does I/O; it only enqueues.
        private const int MaxQueuedEvents = 10000;

        // Max serialized size of an event before the payload is truncated.
        private const int MaxEventChars = 100000;

        // Flush uploads in batches no larger than this to keep request size bounded.
        private const int MaxBatchLines = 1000;

        // Soft cap on one flushed batch payload size; the batch is rotated when reached.
        private const int MaxBatchChars = 1000000;

        // Disk spool cap (5 MB). When the backend is down for long, the NDJSON spool keeps
        // accumulating; once its directory size exceeds this, the oldest spool files are
        // pruned (deleted regardless of upload status) to bound disk usage.
        private const long MaxSpoolBytes = 5L * 1024 * 1024;

        // Max age of a spool file; files whose last-write time is older than this are pruned
        // during PruneSpool regardless of how much content the spool holds.
        private static readonly TimeSpan MaxSpoolAge = TimeSpan.FromHours(24);

        private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Holds serialized JSON lines only, so the spool writer and the uploader never touch the
        /// event objects again.
        /// </summary>
        private static readonly ConcurrentQueue<string> Queue = new();

        // At most one flush at a time: the periodic timer and the Shutdown call otherwise
        // re-upload the same spool files and double-count dropped lines in the telemetry.
        private static readonly SemaphoreSlim FlushGate = new(1, 1);

        /// <summary>
        /// One id per process, stamped on every event and used (first 8 chars) in the dev-log file
        /// name.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString("N");

        private static readonly string SpoolDir = ResolveSpoolDir();

        // Dev-log file is resolved lazily on EnsureStarted(). Volatile so the timer thread
        // observes a late write; used as the presence flag that enables dev-log writes.
        private static volatile string _devLogFile;

        private static readonly object DevLogLock = new();

        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat
        };

        private static readonly JsonSerializer Serializer = JsonSerializer.Create(JsonSettings);

        internal static string SpoolDirectory => SpoolDir;

        // Every telemetry operation is wrapped so failures here never affect the host.
        // The count is tracked in memory; the last failure's type is kept for the
        // rate-limited app_log report.
        internal static long SelfFailures => Interlocked.Read(ref _selfFailures);

        // The loss buckets: self-failures, drops on a full queue, lines the backend refused
        // for good, and lines pruned from the spool. Read from different threads and only help
        // if they agree with each other, so report one snapshot.
        internal static TelemetryLoss Loss =>
            new(Interlocked.Read(ref _selfFailures),
                Interlocked.Read(ref _droppedOnAFullQueue),
                Interlocked.Read(ref _refusedByTheBackend),
                Interlocked.Read(ref _prunedFromTheSpool));

        internal static string LastSelfFailure => _lastSelfFailure;

        private static void NoteSelfFailure(string where, Exception ex)
        {
            Interlocked.Increment(ref _selfFailures);
            // Only the last failure's type is kept, never the message, so no path or user data
            // leaks into the report.
            _lastSelfFailure = $"{where}: {ex.GetType().Name}";
        }

        private static long _selfFailures;

        private static volatile string _lastSelfFailure = "";

        // Lines lost without reaching the backend, each for its own reason: Emit evicting
        // the oldest queued line because MaxQueuedEvents was reached, the backend refusing a
        // batch with a status that is neither transient nor retryable (bad key, node gone,
        // 413), and the disk spool being pruned by age or size before it ever uploaded.
        private static long _droppedOnAFullQueue;

        private static long _refusedByTheBackend;

        private static long _prunedFromTheSpool;

        /// <summary>
        /// Last loss snapshot that was reported; compared by value so ReportSelfFailures emits only
        /// when some bucket changed.
        /// </summary>
        private static TelemetryLoss _reportedLoss;

        // Every Emit'd event, wherever it went (queued, kept on the dev log, or both).
        private static long _writtenEvents;

        // Relies on in-process static initialization order so SpoolDir/SessionId/static
        // fields are ready even if telemetry is the first thing a consumer touches.
        static VellafenTelemetry()
        {
            EnsureStarted();
        }

        // Idempotent: the background flush timer starts at most once per process, and
        // the dev-log target is (re)checked here while it is still unresolved.
        // Cheap and safe no-op when everything is already running.
        public static void EnsureStarted()
        {
            // Exchange makes the timer arm at most once even when several threads race here,
            // including the static constructor.
            if (Interlocked.Exchange(ref _started, 1) == 0)
                TryArmFlushTimer(CacheFileIo.IsIsolatedRun());

            // Re-tried on every call while still null, so enabling debug logs later in the session
            // still starts the dev log.
            _devLogFile ??= ResolveDevLogFile();
        }

        // An isolated run never reaches the backend, so the periodic flush timer is not armed for it.
        private static Timer _timer;

        private static int _started;

        // True once the periodic flush timer is armed, i.e. this is a real host run.
        internal static bool FlushTimerArmed => _timer != null;

        internal static bool TryArmFlushTimer(bool isolatedRun)
        {
            if (isolatedRun)
                return false;

            try
            {
                // Both due time and period are FlushInterval, so the first flush runs about 5 s
                // after start, not immediately.
                _timer = new Timer(_ => SafeFlush(), null, FlushInterval, FlushInterval);
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(TryArmFlushTimer), ex);
            }

            // A failed Timer constructor leaves _timer null, so this reports false and
            // FlushTimerArmed stays false.
            return _timer != null;
        }

        // ---------------------------------------------------------------- public API

        // Console-log stream. Any level but None is enqueued (disk spool, then the backend);
        // every line is also written to the local dev log when debug logs are on. Never throws.
        public static void Log(TelemetryLevel level, string message) => Emit("app_log", level, message, null);

        // ops_audit: the structured round-trip record. Auto-uploaded after redaction.
        public static void Audit(object auditData, string summary = null) =>
            Emit("ops_audit", TelemetryLevel.Info, summary, auditData);

        // macro_exec: the structured record of a macro run. Auto-uploaded after redaction
        // so a broken run can be traced.
        public static void MacroExec(object record) => Emit("macro_exec", TelemetryLevel.Info, null, record);

        // user_feedback: an explicit report from the user, posted directly (not spooled).
        // Returns whether the backend accepted it.
        public static async Task<bool> UserFeedbackAsync(object feedbackData)
        {
            try
            {
                // Goes through the same size bound and scrubbing as spooled events, even though it
                // is posted directly.
                var json = SerializeBounded(new TelemetryEvent
                {
                    Timestamp = TelemetryEvent.Now(),
                    Kind = "user_feedback",
                    Level = TelemetryEvent.LevelOf(TelemetryLevel.Info),
                    SessionId = SessionId,
                    Message = "user feedback submitted",
                    Data = feedbackData
                });

                var baseUrl = VellafenApiBase.TryGetBaseUrl();
                // No backend configured means the feedback is simply not sent; it is never spooled
                // for later.
                if (string.IsNullOrWhiteSpace(baseUrl))
                    return false;

                return await TryUploadFeedbackAsync(baseUrl, json).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(UserFeedbackAsync), ex);
                return false;
            }
        }

        // Whether an event of a given level is queued for the telemetry backend; None never is.
        internal static bool Uploads(TelemetryLevel level) => level != TelemetryLevel.None;

        public static void Emit(string kind, TelemetryLevel level, string message, object data)
        {
            try
            {
                var json = SerializeBounded(new TelemetryEvent
                {
                    Timestamp = TelemetryEvent.Now(),
                    Kind = kind,
                    Level = TelemetryEvent.LevelOf(level),
                    SessionId = SessionId,
                    Message = message,
                    Data = data
                });
                // Counted before the level check, so None events still count although they are
                // never queued.
                Interlocked.Increment(ref _writtenEvents);

                if (Uploads(level))
                {
                    Queue.Enqueue(json);
                    // Trims from the head, so the oldest lines are lost first; each evicted line
                    // adds one to _droppedOnAFullQueue.
                    while (Queue.Count > MaxQueuedEvents && Queue.TryDequeue(out _))
                        Interlocked.Increment(ref _droppedOnAFullQueue);
                }

                // Dev-log copy only on opt-in builds (null path otherwise, so nothing is written).
                var devLog = _devLogFile;
                if (devLog != null)
                    lock (DevLogLock)
                    {
                        try
                        {
                            File.AppendAllText(devLog, json + LineSeparator, Encoding.UTF8);
                        }
                        catch (IOException ex)
                        {
                            NoteSelfFailure(DevLogWrite, ex);
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            NoteSelfFailure(DevLogWrite, ex);
                        }
                    }
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(Emit), ex);
            }
        }

        // Synchronous best-effort flush; used by tests.
        //
        // One flush at a time: the periodic timer and the Shutdown call would otherwise
        // race FlushAsync, each re-uploading the same spool files and double-counting lost lines.
        public static void Flush()
        {
            try
            {
                SafeFlush();
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(Flush), ex);
            }
        }
        // This is called from COM RCW-driven events (SolidWorks events). Calling Flush()
        // directly can do HTTP within the event dispatch and destabilize SolidWorks.
        public static void FlushInBackground()
        {
            try
            {
                // Fire-and-forget: the task is discarded and Flush already records its own
                // failures.
                _ = Task.Run(Flush);
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(FlushInBackground), ex);
            }
        }

        // Stop the timer and do a final bounded flush. Called on unload; never throws and
        // never waits longer than ShutdownFlushTimeout per step, so the host's shutdown isn't hung.
        public static void Shutdown()
        {
            try
            {
                _timer?.Dispose();
            }
            catch (ObjectDisposedException ex)
            {
                NoteSelfFailure(nameof(Shutdown), ex);
            }

            // Cleared even if Dispose threw, so FlushTimerArmed reports false after shutdown.
            _timer = null;

            try
            {
                // Waits up to 5 s for a running flush to finish, then up to 5 s more for the final
                // one; worst case about 10 s.
                if (FlushGate.Wait(ShutdownFlushTimeout))
                {
                    OffHostThread.Await(
                        () => FlushAndReleaseGate(),
                        ShutdownFlushTimeout);
                }
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(Shutdown), ex);
            }
        }

        // Uploads what can be uploaded and spools the rest; a flush already in flight means
        // this tick is skipped rather than raced, since the running one takes the same work anyway.
        private static void SafeFlush()
        {
            // Zero timeout: a busy gate means another flush is running, so this tick returns at
            // once.
            if (!FlushGate.Wait(0))
                return;

            OffHostThread.Await(
                () => FlushAndReleaseGate(),
                ShutdownFlushTimeout);
        }

        private static async Task FlushAndReleaseGate()
        {
            try
            {
                await FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(FlushAsync), ex);
            }
            finally
            {
                // The gate is taken by the caller and released only here, so every path that takes
                // it must end in this method.
                FlushGate.Release();
            }
        }

        // Writes one app_log line, at most once per distinct loss state: a steady drop rate
        // does not repeat itself, so the log is rate-limited to changes of state.
        private static void ReportSelfFailures()
        {
            var loss = Loss;
            // Also runs when nothing changed, so a steady drop rate is reported only once.
            if (loss == _reportedLoss)
                return;
            _reportedLoss = loss;

            // Emitted into the same queue that is about to be drained, so the loss line itself
            // ships in this flush.
            Emit("app_log", TelemetryLevel.Warn,
                DescribeLoss(loss, _lastSelfFailure), null);
        }

        internal static string DescribeLoss(TelemetryLoss loss, string lastSelfFailure)
        {
            return "[Telemetry] this session the log retried or dropped its own work: " +
                   $"selfFailures={loss.SelfFailures} (last={lastSelfFailure}) " +
                   $"droppedOnAFullQueue={loss.DroppedOnAFullQueue} " +
                   $"refusedByTheBackend={loss.RefusedByTheBackend} " +
                   $"prunedFromTheSpool={loss.PrunedFromTheSpool}";
        }

        private static async Task FlushAsync()
        {
            // Runs before the drain so the loss report lands in this batch rather than the next
            // one.
            ReportSelfFailures();
            // Persist the in-memory queue first so lines survive even if the network is down.
            DrainQueueToSpool();

            // An isolated run (used by tests) never reaches the backend, so the spool is left as it is.
            if (CacheFileIo.IsIsolatedRun())
                return;

            // Bound the spool before uploading so a long outage can't grow it without limit.
            PruneSpool();

            var baseUrl = VellafenApiBase.TryGetBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return;

            // Rotate batches: carry up to ~1 MB of content across several request bodies,
            // deleting each spool file only once the server accepts the batch carrying it.
            // A batch that fails keeps its files (they retry on the next flush); anything
            // the server refuses for good and any empty file is dropped so it can
            // never block the spool.
            var batch = new StringBuilder();
            var carried = new List<string>();

            async Task<bool> UploadCarried()
            {
                if (carried.Count == 0)
                    return true;

                // On failure the batch and carried files are kept; the caller stops and every file
                // is retried next flush.
                if (!await TryUploadAsync(baseUrl, batch.ToString()).ConfigureAwait(false))
                    return false;

                // Files are deleted only after the server accepted (or refused for good) the batch
                // that carried them.
                foreach (var f in carried)
                    TryDelete(f);
                carried.Clear();
                batch.Clear();
                return true;
            }

            foreach (var file in EnumerateSpoolFiles())
            {
                string body;
                try
                {
                    body = File.ReadAllText(file, Encoding.UTF8);
                }
                catch (IOException ex)
                {
                    NoteSelfFailure(SpoolFileRead, ex);
                    continue;
                }
                catch (UnauthorizedAccessException ex)
                {
                    NoteSelfFailure(SpoolFileRead, ex);
                    continue;
                }

                // An empty or whitespace file would never upload anything, so it is deleted
                // instead of being carried forever.
                if (string.IsNullOrWhiteSpace(body))
                {
                    TryDelete(file);
                    continue;
                }

                // Sends the current batch before adding a file that would push it past
                // MaxBatchChars; a single oversized file still goes alone.
                if (batch.Length + body.Length > MaxBatchChars
                    && !await UploadCarried().ConfigureAwait(false))
                    return; // backend unreachable; stop and retry on the next flush

                batch.Append(body);
                // Keeps NDJSON framing when files are joined, since a file may not end with a
                // newline.
                if (!body.EndsWith(LineSeparator))
                    batch.Append(LineSeparator);
                carried.Add(file);
            }

            // Uploads the remainder; its result is ignored because failed files simply stay for
            // the next flush.
            await UploadCarried().ConfigureAwait(false);
        }

        // ------------------------------------------------------------ queue + spool

        private static void DrainQueueToSpool()
        {
            if (Queue.IsEmpty)
                return;

            var sb = new StringBuilder();
            var lines = 0;
            // Drains at most 1000 lines or about 1 MB per flush; anything beyond waits for the
            // next tick.
            while (lines < MaxBatchLines && sb.Length < MaxBatchChars && Queue.TryDequeue(out var line))
            {
                sb.Append(line).Append(LineSeparator);
                lines++;
            }

            // The queue can be emptied by another thread between IsEmpty and the dequeue loop.
            if (sb.Length == 0)
                return;

            try
            {
                Directory.CreateDirectory(SpoolDir);
                // Sortable name so flushing upload files in order is chronological.
                var name = FormattableString.Invariant(
                    $"t_{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.ndjson");
                File.WriteAllText(Path.Combine(SpoolDir, name), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(DrainQueueToSpool), ex);
                // Spool failed (locked/permissions): put lines back so they retry later.
                RequeueSpoolBatch(sb.ToString());
            }
        }


        internal static int QueuedEvents => Queue.Count;

        internal static string[] QueuedLines()
        {
            return Queue.ToArray();
        }

        internal static long WrittenEvents => Interlocked.Read(ref _writtenEvents);


        // Puts a spool batch's lines back on the queue so a failed write keeps them retryable;
        // returns how many lines were re-queued (zero for an empty batch).
        internal static int RequeueSpoolBatch(string batch)
        {
            var lines = 0;
            foreach (var line in batch.Split(LineSeparator))
            {
                // Skips the empty piece after the trailing newline, so "a\nb\n" requeues 2 lines.
                if (line.Length == 0)
                    continue;
                Queue.Enqueue(line);
                lines++;
            }

            return lines;
        }

        // True when the batch is done with: accepted, or refused for good by a non-retryable
        // 4xx (its lines are counted as lost). False keeps the spool files for the next flush.
        private static async Task<bool> TryUploadAsync(string baseUrl, string ndjson)
        {
            try
            {
                using var resp =
                    await PostAsync($"{baseUrl.TrimEnd('/')}{EndpointPath}", ndjson, "application/x-ndjson")
                        .ConfigureAwait(false);
                if (resp == null)
                    return false;
                if (resp.IsSuccessStatusCode)
                    return true;

                var status = (int)resp.StatusCode;
                // Only a non-retryable 4xx is dropped; 5xx and retryable 4xx return false and stay
                // spooled.
                var discard = status >= 400
                    && status < 500
                    && !HttpRetryPolicy.IsRetryable(resp.StatusCode);

                if (discard)
                    Interlocked.Add(ref _refusedByTheBackend, CountLines(ndjson));

                return discard;
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(TryUploadAsync), ex);
                return false;
            }
        }

        private static async Task<bool> TryUploadFeedbackAsync(string baseUrl, string json)
        {
            try
            {
                using var resp = await PostAsync(
                        $"{baseUrl.TrimEnd('/')}{FeedbackEndpointPath}", json, "application/json")
                    .ConfigureAwait(false);
                return resp != null && resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(TryUploadFeedbackAsync), ex);
                return false;
            }
        }

        private static Task<HttpResponseMessage> PostAsync(string url, string payload, string mediaType)
        {
            // Factory form so the client can build the request itself, and the background
            // timeout keeps a slow collector from stalling the flush.
            return VellafenApiClient.SendAuthedAsync(() =>
                    new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(payload, Encoding.UTF8, mediaType)
                    },
                default,
                VellafenApiTimeouts.Background);
        }

        private static IEnumerable<string> EnumerateSpoolFiles()
        {
            try
            {
                if (!Directory.Exists(SpoolDir))
                    return Array.Empty<string>();
                // Ordinal order over the timestamped t_ names gives chronological upload order.
                return Directory.GetFiles(SpoolDir, "t_*.ndjson").OrderBy(f => f, StringComparer.Ordinal)
                    .ToArray();
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(EnumerateSpoolFiles), ex);
                return Array.Empty<string>();
            }
        }

        private static void PruneSpool()
        {
            try
            {
                // No directory, nothing to prune.
                if (!Directory.Exists(SpoolDir))
                    return;

                var files = Directory.GetFiles(SpoolDir, "t_*.ndjson")
                    .Select(f => new FileInfo(f))
                    .OrderBy(fi => fi.LastWriteTimeUtc)
                    .ToList();

                // 1. Age-based pruning: drop any file older than MaxSpoolAge regardless
                //    of size so a single, ancient spurt cannot linger.
                var now = DateTime.UtcNow;
                // Iterates over a copy because the loop removes from files.
                foreach (var fi in files.ToList())
                {
                    if (now - fi.LastWriteTimeUtc > MaxSpoolAge)
                    {
                        PruneSpoolFile(fi);
                        files.Remove(fi);
                    }
                }

                // 2. Size-based pruning: delete the oldest remaining spool files until the
                //    total is back under the MaxSpoolBytes cap.
                var total = files.Sum(fi => SafeLength(fi));
                // Stops once the total is at or below 5 MB; for 7 MB made of 1 MB files, the two
                // oldest go.
                for (var i = 0; total > MaxSpoolBytes && i < files.Count; i++)
                {
                    total -= SafeLength(files[i]);
                    PruneSpoolFile(files[i]);
                }
            }
            catch (Exception ex)
            {
                NoteSelfFailure(nameof(PruneSpool), ex);
            }
        }

        private static void PruneSpoolFile(FileInfo spooled)
        {
            try
            {
                // Lines are counted before deletion; an unreadable file is still deleted but its
                // lines go uncounted.
                Interlocked.Add(ref _prunedFromTheSpool,
                    CountLines(File.ReadAllText(spooled.FullName, Encoding.UTF8)));
            }
            catch (IOException ex)
            {
                NoteSelfFailure(nameof(PruneSpoolFile), ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                NoteSelfFailure(nameof(PruneSpoolFile), ex);
            }

            TryDelete(spooled.FullName);
        }

        internal static long CountLines(string ndjson)
        {
            // RemoveEmptyEntries keeps blank lines and a trailing newline from counting as events.
            return ndjson.Split(LineSeparator, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private static long SafeLength(FileInfo fi)
        {
            try
            {
                return fi.Exists ? fi.Length : 0;
            }
            catch (IOException ex)
            {
                NoteSelfFailure(nameof(SafeLength), ex);
                return 0;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException ex)
            {
                NoteSelfFailure(nameof(TryDelete), ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                NoteSelfFailure(nameof(TryDelete), ex);
            }
        }

        // -------------------------------------------------------------- serialization

        // Serializes and scrubs one event; an event over MaxEventChars is replaced by a
        // truncation notice that keeps its header fields.
        internal static string SerializeBounded(TelemetryEvent evt)
        {
            var full = SerializeScrubbed(evt);
            // Length is counted in UTF-16 chars, not bytes.
            if (full.Length <= MaxEventChars)
                return full;

            // Only Data is dropped; header fields and the original length in the message survive.
            return SerializeScrubbed(new TelemetryEvent
            {
                Timestamp = evt.Timestamp,
                Kind = evt.Kind,
                Level = evt.Level,
                SessionId = evt.SessionId,
                Message = $"[telemetry payload truncated: {full.Length} chars]",
                Data = null
            });
        }

        private static string SerializeScrubbed(TelemetryEvent evt)
        {
            // Scrubbing runs on the JSON tree after serialization, so it also covers values from
            // nested data objects.
            var obj = JObject.FromObject(evt, Serializer);
            TelemetryRedaction.ScrubJsonValues(obj, TelemetryRedaction.ScrubLogLine);
            return obj.ToString(Formatting.None);
        }

        // ------------------------------------------------------------------- paths

        // Disk spool directory under the local data folder.
        private static string ResolveSpoolDir()
        {
            return CacheFileIo.VellafenLocalDataDir(SpoolFolder);
        }

        // The dev-log directory under the Vellafen cache folder.
        internal static string ResolveDevLogDirectory()
        {
            return CacheFileIo.VellafenCacheDir(LogsFolder);
        }

        // Dev-log file target, resolved on demand. Returns null unless debug logging is enabled;
        // the dir + filename are only computed when debugging.
        private static string ResolveDevLogFile()
        {
            // Returns null when debug logs are off, so the caller keeps retrying this on each
            // EnsureStarted.
            if (!VellafenRuntimeMode.DebugLogsEnabled)
                return null;

            try
            {
                var dir = ResolveDevLogDirectory();
                Directory.CreateDirectory(dir);
                var fileName = FormattableString.Invariant(
                    $"vellafen_{DateTime.UtcNow:yyyyMMdd}_{SessionId[..8]}.txt");
                return Path.Combine(dir, fileName);
            }
            catch
            {
                return null;
            }
        }
    }
}
