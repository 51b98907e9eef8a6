using System.Runtime.InteropServices;
using System.Threading;

namespace Vellafen.FeatureEngine.Base;

/// <summary>What a call exchanged with SolidWorks does, which decides whether it may be sent again.</summary>
public enum ExchangeEffect
{
    /// <summary>The call sets or reads a known value; sending it again leaves the same state.</summary>
    Acquisition,
}

/// <summary>
/// Re-sends a SolidWorks call that COM rejected because SolidWorks was busy (call rejected / retry
/// later). Any other failure, and the last rejection, is passed to the caller.
/// </summary>
public static class SwComRetry
{
    private const int RpcCallRejected = unchecked((int)0x80010001);
    private const int RpcServerCallRetryLater = unchecked((int)0x8001010A);
    private const int Attempts = 3;
    private const int DelayMs = 100;

    public static T ExecuteWithRetry<T>(string description, ExchangeEffect effect, Func<T> call)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return call();
            }
            catch (COMException ex) when (effect == ExchangeEffect.Acquisition && attempt < Attempts
                                          && ex.HResult is RpcCallRejected or RpcServerCallRetryLater)
            {
                Thread.Sleep(DelayMs * attempt);
            }
        }
    }
}
