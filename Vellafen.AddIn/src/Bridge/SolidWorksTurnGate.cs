using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Lets only one request drive the SolidWorks session at a time. A route that does not drive
/// SolidWorks gets a turn that holds nothing; a second turn that would drive it is refused as busy
/// instead of being queued behind the running one.
/// </summary>
internal static class SolidWorksTurnGate
{
    private static readonly SingleTurnGate Gate = new();

    /// <summary>
    /// Answers a disposable to release when the request ends, or null once the caller has been
    /// refused. A caller must treat null as "already answered" and stop, not run the route.
    /// </summary>
    public static async Task<IDisposable> EnterAsync(
        BridgeRoute route,
        BridgeEnvelope envelope,
        IWebViewBridge bridge,
        Func<IWebViewBridge, string, string, string, JObject, Task> refuse)
    {
        // A null route counts as not driving SolidWorks, so it gets a turn that holds nothing
        // rather than being refused.
        if (route?.DrivesSolidWorks != true)
            return NotATurn.Instance;

        // Never waits: a second request is refused at once rather than queued behind the running
        // one.
        var seized = Gate.TryEnter();
        if (seized is not null)
            return seized;

        Logger.Warn("[Bridge] " + envelope.Type
            + ": another turn is already driving this SolidWorks session — this one was refused.");
        await refuse(bridge, envelope.RequestId, "host.turnInProgress",
            "VELLAFEN is already working on a request. Wait for it to finish, or stop it, then ask again.",
            null).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Disposing it releases nothing, so the gate stays free for routes that do drive SolidWorks.
    /// </summary>
    private sealed class NotATurn : IDisposable
    {
        public static readonly NotATurn Instance = new();

        public void Dispose()
        {
        }
    }
}
