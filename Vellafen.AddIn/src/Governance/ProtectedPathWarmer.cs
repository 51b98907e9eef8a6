using System.Threading.Tasks;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Governance;

/// <summary>
/// Reads the customer's protection rules on a timer so they are already at hand
/// when a check asks <see cref="ProtectedPathAuthority.DeniesWriteAsync"/>.
/// Each round calls <see cref="ProtectedPathAuthority.RefreshAsync"/> on the
/// authority armed last.
/// </summary>
internal static class ProtectedPathWarmer
{
    /// <summary>
    /// One round per rule-cache refresh interval, so each read finds the cache due for renewal and
    /// no round is wasted.
    /// </summary>
    internal static readonly System.TimeSpan Interval = ProtectedPathRuleCache.RefreshInterval;

    private static readonly object Gate = new();
    private static ProtectedPathAuthority _armed;
    private static bool _looping;

    /// <summary>
    /// Keep <paramref name="authority"/>'s rules read until another authority is
    /// armed. The background loop is started on the first call only.
    /// </summary>
    public static void KeepRulesWarmFor(ProtectedPathAuthority authority)
    {
        if (authority == null) throw new System.ArgumentNullException(nameof(authority));

        // Decided under the lock and acted on outside it, so two first callers cannot both start a
        // loop.
        bool startLoop;
        lock (Gate)
        {
            _armed = authority;
            startLoop = !_looping;
            // Once set the flag never clears, so at most one loop ever runs for the process.
            _looping |= startLoop;
        }

        // Fire and forget: the loop never ends and its task is not awaited.
        if (startLoop) _ = Task.Run(KeepReadingTheRulesAsync);
    }

    private static ProtectedPathAuthority Armed
    {
        get { lock (Gate) return _armed; }
    }

    private static async Task KeepReadingTheRulesAsync()
    {
        while (true)
        {
            try
            {
                // Read each round, so an authority armed later is picked up on the next pass.
                var authority = Armed;
                if (authority != null)
                    await authority.RefreshAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                // Must not die: a round that cannot read is logged and the next
                // round tries again.
                Logger.Debug($"ProtectedPathWarmer: rules not read this round — {ex.Message}");
            }

            // The delay follows every round, failed or not, so a failing read cannot spin the
            // loop.
            await Task.Delay(Interval).ConfigureAwait(false);
        }
    }
}
