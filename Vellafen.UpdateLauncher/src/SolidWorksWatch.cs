/*
 * Turns each sweep of running SolidWorks processes into SolidWorksInstance values that carry
 * memory across sweeps. Observe forgets processes that have disappeared, then records or renews a
 * per-process Sighting and derives a role, an age and a hung time. Ended must be called after
 * trying to end processes, so the next Observe classes those owned windowless processes as
 * Background instead of Leftover.
 */
namespace Vellafen.UpdateLauncher;

/// <summary>Remembers what earlier sweeps saw, so one sweep is never mistaken for all of time.</summary>
internal sealed class SolidWorksWatch
{
    /// <summary>
    /// Keyed by pid, holding only pids present in the latest Observe call.
    /// </summary>
    private readonly Dictionary<int, Sighting> _sightings = new();

    public IReadOnlyList<SolidWorksInstance> Observe(
        IReadOnlyList<SolidWorksProcessSnapshot> running,
        UpdateOwnership ownership,
        DateTime now)
    {
        // ToList takes a copy of the stale pids before removal, because removing entries while the
        // lazy Except still enumerates the keys would throw.
        foreach (var pid in _sightings.Keys.Except(running.Select(process => process.Pid)).ToList())
            _sightings.Remove(pid);
        return running.Select(process => Instance(process, ownership, now)).ToList();
    }

    public void Ended(IEnumerable<int> pids, DateTime now)
    {
        // Pids with no sighting are ignored. Since is reset so the age counts from the end
        // attempt.
        foreach (var pid in pids)
            if (_sightings.TryGetValue(pid, out var sighting))
                _sightings[pid] = sighting with { Since = now, EndAttempted = true };
    }

    private SolidWorksInstance Instance(SolidWorksProcessSnapshot process, UpdateOwnership ownership, DateTime now)
    {
        // A first sighting or a window gained or lost starts a fresh Sighting, which also clears
        // EndAttempted and HungSince.
        var seen = !_sightings.TryGetValue(process.Pid, out var recorded) || recorded.Windowed != process.HasVisibleWindow
            ? new Sighting(process.HasVisibleWindow, now)
            : recorded;
        var windowed = process.HasVisibleWindow;
        var hung = windowed && !process.IsResponding;
        // A window that is not responding keeps its first hung time. For example, hung at 10:00
        // and observed again at 10:03 gives a hung time of 3 minutes; a responsive sweep resets it
        // to null.
        seen = seen with { HungSince = hung ? seen.HungSince ?? now : null };
        _sightings[process.Pid] = seen;
        var role = RoleOf(process, ownership, seen);
        return new SolidWorksInstance(
            process,
            role,
            now - seen.Since,
            seen.HungSince is { } since ? now - since : TimeSpan.Zero);
    }

    private static SolidWorksRole RoleOf(SolidWorksProcessSnapshot process, UpdateOwnership ownership, Sighting sighting) =>
        process.HasVisibleWindow ? SolidWorksRole.Window
        : ownership.Owns(process) && !sighting.EndAttempted ? SolidWorksRole.Leftover
        : SolidWorksRole.Background;

    private readonly record struct Sighting(bool Windowed, DateTime Since, bool EndAttempted = false, DateTime? HungSince = null);
}
