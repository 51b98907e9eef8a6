namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What lets chat refuse a second question while its first one is still live.
///
/// <para>While a turn is in flight - including one waiting on the engineer's answer to a question -
/// a new message must not start a second turn on the same conversation.</para>
/// </summary>
internal sealed class SingleTurnGate
{
    /// <summary>
    /// The count is zero exactly while a turn holds the one slot.
    /// </summary>
    public bool Busy => _gate.CurrentCount == 0;

    /// <summary>
    /// A turn to run, or null when one is already in flight. The turn holds the gate until it is
    /// disposed.
    /// </summary>
    public IDisposable? TryEnter() => _gate.Wait(0) ? new Turn(_gate) : null;

    private readonly SemaphoreSlim _gate = new(1, 1);

    private sealed class Turn : IDisposable
    {
        private readonly SemaphoreSlim _gate;

        private int _released;

        public Turn(SemaphoreSlim gate) => _gate = gate;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so disposing a turn twice cannot release the
            // gate twice and let two turns in.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _gate.Release();
            }
        }
    }
}
