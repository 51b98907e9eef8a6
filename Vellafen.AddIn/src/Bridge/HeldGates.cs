namespace Vellafen.AddIn.Core.Bridge;

using System.Collections.Concurrent;

/// The one release rule for held request gates, shared by both bridges' teardown: every held
/// gate is forgotten, and the number forgotten is returned to the owner.
internal static class HeldGates {
  internal static int ForgetEvery<TGate>(this ConcurrentDictionary<string, TGate> held) =>
      held.Keys.Count(requestId => held.TryRemove(requestId, out _));
}
