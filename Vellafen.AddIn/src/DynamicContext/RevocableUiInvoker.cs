/*
 * Runs work on the SolidWorks thread through a dispatcher, but lets a caller cancel every call
 * already issued. Each Invoke takes a rising token. RevokeInFlight records the latest token issued
 * so far. Any queued work whose token is at or below that mark runs onRevoked instead of work.
 */
using Vellafen.AddIn.Utils;
using System.ComponentModel;

namespace Vellafen.AddIn.Core.DynamicContext;

public sealed class RevocableUiInvoker
{
    private readonly ISolidWorksThreadDispatcher _solidWorksThread;

    public RevocableUiInvoker(ISynchronizeInvoke target)
    {
        _solidWorksThread = SolidWorksThreadDispatcher.For(target ?? throw new ArgumentNullException(nameof(target)));
    }

    private long _issued;

    private long _revokedThrough;

    public int RevokedArrivals { get; private set; }

    public void RevokeInFlight()
    {
        Interlocked.Exchange(ref _revokedThrough, Interlocked.Read(ref _issued));
    }

    public T Invoke<T>(Func<T> work, Func<T> onRevoked)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        if (onRevoked == null) throw new ArgumentNullException(nameof(onRevoked));

        var token = Interlocked.Increment(ref _issued);
        return _solidWorksThread.Invoke(() =>
        {
            // If tokens 1–3 were issued and then revoked, the mark is 3. Token 2 gets onRevoked
            // and token 4 runs work.
            if (token > Interlocked.Read(ref _revokedThrough))
            {
                return work();
            }

            // Counts only the calls that arrived after their revocation.
            RevokedArrivals++;
            return onRevoked();
        });
    }
}
