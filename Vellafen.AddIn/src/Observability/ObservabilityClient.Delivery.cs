using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Observability
{
    /// <summary>Lifetime delivery counters for run traces, read as one snapshot.</summary>
    public readonly record struct ObservabilityDeliveryCounters(
        long Queued, long Sent, long Retried, long Dropped, long Rejected, long Abandoned);

    /// <summary>Best-effort background delivery of run traces to the backend.</summary>
    public static class ObservabilityClient
    {
        /// <summary>
        /// Bounded queue; once it is full, traces are counted as dropped instead of blocking the
        /// caller.
        /// </summary>
        private const int QueueCapacity = 256;
        private const int ReadBatchSize = 16;
        private const int MaxSendAttempts = 3;
        internal const bool PersistsTracePayloadsToDisk = false;

        /// <summary>
        /// Base delay between the up to 3 send attempts per trace.
        /// </summary>
        private static readonly TimeSpan RetryBaseDelay = TimeSpan.FromMilliseconds(150);

        /// <summary>How long <see cref="LogSessionDelivery"/> waits for the backlog to drain before it reads the counters.</summary>
        private static readonly TimeSpan SessionDrainTimeout = TimeSpan.FromSeconds(5);

        /// <summary>One delivery worker and one bounded in-memory queue per process.</summary>
        private static readonly ObservabilityDeliveryWorker Worker = new(
            VellafenApiClient.Transport,
            (request, _) => UserAuthService.ApplyBearerAsync(request, false),
            () => VellafenApiBase.RequireBaseUrl().TrimEnd('/') + "/api/v1/observability/trace",
            QueueCapacity,
            ReadBatchSize,
            MaxSendAttempts,
            RetryBaseDelay,
            null,
            null,
            (reason, detail, counters) => Logger.Warn(
                $"[Observability] trace delivery {reason}: {detail}. This turn's trace is NOT in the backend. " +
                $"queued={counters.Queued} sent={counters.Sent} retried={counters.Retried} dropped={counters.Dropped} rejected={counters.Rejected}. " +
                "Logged once per distinct reason."));

        /// <summary>Lifetime delivery counters.</summary>
        public static ObservabilityDeliveryCounters DeliveryCounters => Worker.Counters;

        /// <summary>
        /// Renders the realised delivery outcome as one line.
        /// </summary>
        public static string DescribeDelivery(ObservabilityDeliveryCounters counters)
        {
            // Sent can exceed Queued only through counting elsewhere, so lost <= 0 is read as full
            // delivery. For example, queued=10 sent=8 gives "2 run trace(s)".
            long lost = counters.Queued - counters.Sent;
            string verdict = lost <= 0
                ? "every run trace reached the backend"
                : $"{lost} run trace(s) never reached the backend";
            return $"[Observability] trace delivery this session: queued={counters.Queued} sent={counters.Sent} " +
                   $"retried={counters.Retried} dropped={counters.Dropped} rejected={counters.Rejected} " +
                   $"abandoned={counters.Abandoned} - {verdict}.";
        }

        /// <summary>
        /// Drains the queue briefly, then writes <see cref="DescribeDelivery"/> to the log at <c>Info</c> on a clean pass and
        /// <c>Error</c> on any loss. The drain is bounded so a wedged send cannot hang teardown.
        /// </summary>
        public static void LogSessionDelivery()
        {
            try
            {
                // Awaited off the host thread with a hard bound, so a send still in flight reads final counters.
                using var drainWindow = new CancellationTokenSource(SessionDrainTimeout);
                // If the wait times out or the token fires, control goes to the catch below, and
                // the counters are read anyway.
                OffHostThread.Await(() => Worker.DrainAsync(drainWindow.Token), SessionDrainTimeout);
            }
            catch (Exception drainEx)
            {
                Logger.Warn($"[Observability] the session drain did not finish inside {SessionDrainTimeout.TotalSeconds:F0}s " +
                            $"({drainEx.GetType().Name}), so the counters below may under-report what was sent.");
            }

            // Counters are read after the drain attempt, so sends that finished during the window
            // are counted.
            ObservabilityDeliveryCounters counters = DeliveryCounters;
            // Clean needs every queued trace sent and no dropped, rejected or abandoned entries. A
            // retry that ended in success does not spoil it.
            bool clean = counters.Queued == counters.Sent &&
                         counters.Dropped == 0L &&
                         counters.Rejected == 0L &&
                         counters.Abandoned == 0L;
            // Info on a clean pass, Error on any loss.
            if (clean)
                Logger.Info(DescribeDelivery(counters));
            else
                Logger.Error(DescribeDelivery(counters));
        }

        /// <summary>
        /// Queues a run trace for background delivery. Synchronous and non-blocking: writes the developer dump when configured,
        /// then enqueues.
        /// </summary>
        public static void Flush(TraceReportPayload report)
        {
            try
            {
                // The dump comes before queueing, so it exists even when the queue rejects the
                // trace. Failures here are caught and never escape Flush.
                TraceDump.TryWrite(report);
                Worker.TryQueue(report);
            }
            catch (Exception ex)
            {
                // The null-conditional keeps this log line from throwing when report is null.
                Logger.Warn($"[Observability] trace {report?.TraceId} was not queued: {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Queues the trace and returns a task that completes once this trace has a delivery verdict. Writes the developer dump
        /// when configured before queuing.
        /// </summary>
        public static Task FlushAsync(TraceReportPayload report, CancellationToken cancellationToken = default)
        {
            // Unlike Flush, nothing is caught here; an error from QueueAsync goes to the caller or
            // appears in the task.
            TraceDump.TryWrite(report);
            return Worker.QueueAsync(report, cancellationToken);
        }

        /// <summary>
        /// Waits until queued run traces are pushed, or <paramref name="cancellationToken"/> fires.
        /// </summary>
        internal static Task DrainAsync(CancellationToken cancellationToken = default) =>
            Worker.DrainAsync(cancellationToken);

        /// <summary>
        /// Shuts the background delivery worker down.
        /// </summary>
        internal static Task ShutdownAsync(CancellationToken cancellationToken = default) =>
            Worker.ShutdownAsync(cancellationToken);
    }

    /// <summary>Developer trace output; disabled unless a dump directory is configured.</summary>
    internal static class TraceDump
    {
        private const string DirectoryVariable = "VELLAFEN_TRACE_DUMP_DIR";

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };

        public static void TryWrite(TraceReportPayload report)
        {
            if (report is null || string.IsNullOrWhiteSpace(report.TraceId))
                return;

            // The variable is read on every write, so the dump can be switched on or off without a
            // restart.
            string directory = Environment.GetEnvironmentVariable(DirectoryVariable);
            if (string.IsNullOrWhiteSpace(directory))
                return;

            try
            {
                Directory.CreateDirectory(directory);
                // The start time comes first in the name, so files sort by run start; the trace id
                // keeps names unique when two runs share a start.
                string path = Path.Combine(directory, $"trace-{report.StartMs}-{report.TraceId}.json");
                File.WriteAllText(path, JsonSerializer.Serialize(report, JsonOptions));
            }
            catch (Exception ex)
            {
                // Write failures are only logged, never thrown, so a bad dump folder cannot stop
                // delivery.
                Logger.Warn($"[Observability] {DirectoryVariable} is set but the trace could not be written: {ex.Message}");
            }
        }
    }
}
