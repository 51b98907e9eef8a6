/*
 * Runs an async action only after a quiet period has passed since the latest trigger, so a burst
 * of triggers leads to one run with the last value. Each trigger cancels the pending run and
 * schedules a new one. A semaphore makes triggers swap the shared token source one at a time. The
 * action runs on the thread pool, and its errors are logged, not thrown to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Utilities
{
    /// <summary>
    /// Debounces operations to prevent excessive execution frequency
    /// </summary>
    public sealed class Debouncer<T> : IDisposable
    {
        private readonly Func<T, Task> _action;
        private readonly int _delayMs;
        private readonly ILogger? _logger;
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        /// <summary>
        /// Belongs to the most recent pending run, and each trigger replaces it.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private bool _disposed;

        public Debouncer(Func<T, Task> action, int delayMs, ILogger? logger = null)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
            
            // Zero or negative delays are rejected.
            if (delayMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(delayMs));
                
            _delayMs = delayMs;
            _logger = logger;
        }

        /// <summary>
        /// Triggers the debounced action with the specified value.
        /// Previous calls that haven't executed yet will be cancelled.
        /// </summary>
        public async Task TriggerAsync(T value, CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Debouncer<T>));

            // Only one caller at a time may cancel and replace the token source.
            await _semaphore.WaitAsync(cancellationToken);
            
            try
            {
                // Cancel any previous operation
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
                
                var token = _cancellationTokenSource.Token;
                
                // Start a new delayed operation
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(_delayMs, token);
                        
                        // A cancel that lands after the delay ends still skips the action. The
                        // action itself never gets the token.
                        if (!token.IsCancellationRequested)
                        {
                            await _action(value);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when cancelled
                    }
                    catch (Exception ex)
                    {
                        // Without a logger, failures pass silently.
                        _logger?.LogError(ex, "Error in debounced action: {Message}", ex.Message);
                    }
                }, token);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
                
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _semaphore.Dispose();
            _disposed = true;
        }
    }
}
