/*
 * Buffers trace reports in a bounded channel and delivers them from one background loop, so
 * recording a trace never waits on the network. TryQueue and QueueAsync both go through Enqueue,
 * which counts the entry as pending, writes it without blocking and starts the reader on the first
 * successful write; a full or closed channel makes the trace a drop. The reader takes entries in
 * batches and gives each to DeliverAsync for up to the configured number of POSTs with growing
 * pauses, then clears it from the pending count and settles its verdict. DrainAsync polls that
 * count, and ShutdownAsync closes the channel and awaits the reader.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Observability
{
    /// <summary>
    /// One bounded in-memory queue of run traces and one background reader that posts them to the
    /// trace endpoint, retrying a failed send a few times. Every trace ends in exactly one verdict:
    /// sent, dropped (queue full), rejected (the backend refused it) or abandoned (out of attempts).
    /// </summary>
    internal sealed class ObservabilityDeliveryWorker
    {
        /// <summary>
        /// Used when the constructor gets no options: property names go out in camelCase and null
        /// properties are left out of the JSON body.
        /// </summary>
        private static readonly JsonSerializerOptions DefaultJson = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly HttpMessageInvoker _transport;
        /// <summary>
        /// Called on every attempt with the fresh request before it is sent; a false result means
        /// there is no session, and the trace is rejected without any send or retry.
        /// </summary>
        private readonly Func<HttpRequestMessage, CancellationToken, Task<bool>> _authorize;
        /// <summary>
        /// Read on each attempt, so the target URL can change between retries of the same trace.
        /// </summary>
        private readonly Func<string> _endpoint;
        private readonly int _readBatchSize;
        private readonly int _maxSendAttempts;
        private readonly TimeSpan _retryBaseDelay;
        private readonly TimeProvider _clock;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// Optional; receives the reason, a detail line and a counters snapshot, but only for the
        /// first loss of each reason.
        /// </summary>
        private readonly Action<string, string, ObservabilityDeliveryCounters>? _onLoss;
        private readonly Channel<Entry> _queue;
        /// <summary>
        /// Reasons already reported to _onLoss; TryAdd succeeds once per reason for the worker's
        /// lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _lossReasonsLogged = new(StringComparer.Ordinal);
        private readonly object _startLock = new();
        /// <summary>
        /// Set once, under _startLock, to the single read loop; stays null until the first trace is
        /// queued.
        /// </summary>
        private Task? _reader;

        /// <summary>
        /// These are monotonic tallies, except _pending, which counts entries written to the
        /// channel that have no verdict yet. DrainAsync waits for _pending to reach zero, and
        /// Counters leaves it out.
        /// </summary>
        private long _queued, _sent, _retried, _dropped, _rejected, _abandoned, _pending;

        public ObservabilityDeliveryWorker(
            HttpMessageInvoker transport,
            Func<HttpRequestMessage, CancellationToken, Task<bool>> authorize,
            Func<string> endpoint,
            int capacity,
            int readBatchSize,
            int maxSendAttempts,
            TimeSpan retryBaseDelay,
            TimeProvider? clock,
            JsonSerializerOptions? json,
            Action<string, string, ObservabilityDeliveryCounters>? onLoss)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _authorize = authorize ?? throw new ArgumentNullException(nameof(authorize));
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            // Zero or negative settings are raised to 1, so there is always at least one read per
            // batch and one send attempt.
            _readBatchSize = Math.Max(1, readBatchSize);
            _maxSendAttempts = Math.Max(1, maxSendAttempts);
            _retryBaseDelay = retryBaseDelay;
            _clock = clock ?? TimeProvider.System;
            _json = json ?? DefaultJson;
            _onLoss = onLoss;
            // Capacity is also raised to at least 1. Writes only ever use TryWrite, which returns
            // false instead of waiting when the channel is full, so the Wait mode never blocks a
            // caller here; SingleReader matches the one read loop.
            _queue = Channel.CreateBounded<Entry>(new BoundedChannelOptions(Math.Max(1, capacity))
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait
            });
        }

        /// <summary>
        /// Each field is read atomically but not all at the same instant, so a snapshot taken
        /// during delivery may show a trace as queued but not yet as sent. _retried counts extra
        /// attempts, not traces.
        /// </summary>
        public ObservabilityDeliveryCounters Counters => new(
            Interlocked.Read(ref _queued), Interlocked.Read(ref _sent), Interlocked.Read(ref _retried),
            Interlocked.Read(ref _dropped), Interlocked.Read(ref _rejected), Interlocked.Read(ref _abandoned));

        /// <summary>Queues without waiting; a full queue counts the trace as dropped.</summary>
        public bool TryQueue(TraceReportPayload report) => Enqueue(report) is not null;

        /// <summary>Queues the trace; the task completes once it has a verdict.</summary>
        public Task QueueAsync(TraceReportPayload report, CancellationToken cancellationToken = default)
        {
            var entry = Enqueue(report);
            // A dropped trace already has its outcome, so the caller gets a completed task rather
            // than a fault.
            if (entry is null) return Task.CompletedTask;
            // Cancelling the token ends only the caller's wait; the entry stays queued and is
            // still delivered.
            return cancellationToken.CanBeCanceled
                ? entry.Verdict.Task.WaitAsync(cancellationToken)
                : entry.Verdict.Task;
        }

        /// <summary>Completes when nothing queued is still waiting for a verdict.</summary>
        public async Task DrainAsync(CancellationToken cancellationToken = default)
        {
            // Polls every 20 ms instead of awaiting a signal. Traces queued while it waits keep it
            // waiting, and cancellation surfaces as the delay's TaskCanceledException.
            while (Interlocked.Read(ref _pending) > 0)
                await Task.Delay(TimeSpan.FromMilliseconds(20), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Stops taking traces and waits for the reader to deliver what is queued.</summary>
        public async Task ShutdownAsync(CancellationToken cancellationToken = default)
        {
            // After this, TryWrite fails, so any later TryQueue or QueueAsync counts its trace as
            // dropped; the reader keeps going until the channel is empty.
            _queue.Writer.TryComplete();
            var reader = _reader;
            // A worker that never queued anything has no reader and returns at once; the token
            // cancels only the wait, not the delivery.
            if (reader is not null)
                await reader.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        private Entry? Enqueue(TraceReportPayload report)
        {
            ArgumentNullException.ThrowIfNull(report);
            var entry = new Entry(report);
            // Counted before the write. Once an entry is written, the reader may finish it and
            // decrement at once, so incrementing afterwards could let _pending dip below zero and
            // end a DrainAsync early.
            Interlocked.Increment(ref _pending);
            if (!_queue.Writer.TryWrite(entry))
            {
                Interlocked.Decrement(ref _pending);
                Interlocked.Increment(ref _dropped);
                Lost("dropped", $"the queue is full, so trace {report.TraceId} was not kept");
                return null;
            }
            Interlocked.Increment(ref _queued);
            // Started only after a successful write, so the reader always has something to find on
            // its first wait.
            EnsureReader();
            return entry;
        }

        private void EnsureReader()
        {
            // Fast path without the lock once the reader exists; inside the lock, ??= ensures two
            // racing first writers start only one loop.
            if (_reader is not null) return;
            lock (_startLock)
            {
                _reader ??= Task.Run(ReadLoopAsync);
            }
        }

        private async Task ReadLoopAsync()
        {
            var reader = _queue.Reader;
            // WaitToReadAsync returns false only after the writer is completed and the channel is
            // empty, which is how ShutdownAsync ends this loop.
            while (await reader.WaitToReadAsync().ConfigureAwait(false))
            {
                // Reads up to _readBatchSize entries before waiting again. With a batch of 10 and
                // 25 queued, the loop delivers 10, 10 and 5, one at a time, in queue order.
                for (int read = 0; read < _readBatchSize && reader.TryRead(out var entry); read++)
                {
                    try
                    {
                        await DeliverAsync(entry.Report).ConfigureAwait(false);
                    }
                    finally
                    {
                        // In finally so every read entry leaves the pending count and gets its
                        // verdict even when DeliverAsync throws. The verdict is always true and
                        // means only that delivery is settled, not that it succeeded.
                        Interlocked.Decrement(ref _pending);
                        entry.Verdict.TrySetResult(true);
                    }
                }
            }
        }

        private async Task DeliverAsync(TraceReportPayload report)
        {
            // Kept for the abandoned message and overwritten by each failed attempt, so the
            // message reports the last failure.
            string lastFailure = "no attempt was made";
            for (int attempt = 1; attempt <= _maxSendAttempts; attempt++)
            {
                if (attempt > 1)
                {
                    Interlocked.Increment(ref _retried);
                    // Linear backoff on the injected clock: with a 2 s base and 4 attempts the
                    // pauses are 2, 4 and 6 s, so attempts start at 0, 2, 6 and 12 s plus the send
                    // times.
                    await Task.Delay(TimeSpan.FromTicks(_retryBaseDelay.Ticks * (attempt - 1)), _clock).ConfigureAwait(false);
                }

                try
                {
                    // A new request is built and the report re-serialised on every attempt,
                    // because an HttpRequestMessage cannot be sent twice; using disposes the
                    // request and its content after each attempt.
                    using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint())
                    {
                        Content = new StringContent(JsonSerializer.Serialize(report, _json), Encoding.UTF8, "application/json")
                    };
                    // CancellationToken.None is passed here and to SendAsync, so an attempt runs
                    // until the authorizer and transport return or throw.
                    if (!await _authorize(request, CancellationToken.None).ConfigureAwait(false))
                    {
                        Interlocked.Increment(ref _rejected);
                        Lost("rejected", "there is no signed-in session to send it with");
                        return;
                    }

                    using var response = await _transport.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
                    // Any 2xx status ends delivery as sent.
                    if (response.IsSuccessStatusCode)
                    {
                        Interlocked.Increment(ref _sent);
                        return;
                    }

                    // For example, 404 or 401 ends as rejected at once, while 408, 429, any 5xx or
                    // a non-success 3xx falls through to another attempt.
                    var status = (int)response.StatusCode;
                    // A client error other than timeout or rate limit will not change on a retry.
                    if (status >= 400 && status < 500 && status != 408 && status != 429)
                    {
                        Interlocked.Increment(ref _rejected);
                        Lost("rejected", $"the backend answered HTTP {status}");
                        return;
                    }
                    lastFailure = $"the backend answered HTTP {status}";
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
                {
                    // Only these exception types count as a failed attempt that leads to a retry;
                    // the type name and message become the failure text.
                    lastFailure = ex.GetType().Name + ": " + ex.Message;
                }
            }

            // Reached only when every attempt failed with a retryable status or exception.
            Interlocked.Increment(ref _abandoned);
            Lost("abandoned", $"{_maxSendAttempts} attempt(s) failed, the last because {lastFailure}");
        }

        /// <summary>Reports a lost trace once per distinct reason.</summary>
        private void Lost(string reason, string detail)
        {
            // Only the first loss per reason reaches _onLoss, so a second dropped trace is silent;
            // the counters passed along carry the totals.
            if (_onLoss is null || !_lossReasonsLogged.TryAdd(reason, 0)) return;
            _onLoss(reason, detail, Counters);
        }

        private sealed class Entry(TraceReportPayload report)
        {
            public TraceReportPayload Report { get; } = report;
            /// <summary>
            /// RunContinuationsAsynchronously keeps a QueueAsync caller's continuation off the read
            /// loop, so TrySetResult returns without running caller code and delivery is not held
            /// up.
            /// </summary>
            public TaskCompletionSource<bool> Verdict { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
