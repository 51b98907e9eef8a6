using System.Runtime.CompilerServices;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Platform;

// A frame opened around one engine command. While it is open, leftovers that
// `SystemOptionScope.CallEnded` reports for the same SolidWorks instance are
// passed to its report callback; when it ends, it releases every system option
// still held and records whether any could not be put back - making a leak an
// input to judgment rather than something only visible in the process output.
//
// Watching is global: every frame open for a SolidWorks instance receives the
// leftovers reported for it, whichever thread reported them.
public sealed class SessionLeftovers : IDisposable
{
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed weakly by the SolidWorks instance, so a released instance drops its frame list without
    /// an explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<ISldWorks, List<SessionLeftovers>> Watching = new();

    private readonly ISldWorks _app;
    private readonly Action<string> _report;
    private bool _ended;

    private SessionLeftovers(ISldWorks app, Action<string> report)
    {
        _app = app;
        _report = report;
    }

    // True when, at the end of this frame, a system option still held could
    // not be put back.
    public bool LeftSolidWorksChanged { get; private set; }

    public static SessionLeftovers Watch(ISldWorks app, Action<string> report)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(report);
        var frame = new SessionLeftovers(app, report);
        // Several frames may be open for one instance at once; each receives every leftover.
        lock (Gate)
            Watching.GetValue(app, _ => new List<SessionLeftovers>()).Add(frame);
        return frame;
    }

    // Called by `SystemOptionScope.CallEnded`.
    internal static void Report(ISldWorks app, IEnumerable<string> leftovers)
    {
        SessionLeftovers[] frames;
        lock (Gate)
            frames = Watching.TryGetValue(app, out var list) ? list.ToArray() : Array.Empty<SessionLeftovers>();
        foreach (var leftover in leftovers)
            foreach (var frame in frames)
                frame._report("left changed: " + leftover);
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so options are released and reported only once.
        if (_ended) return;
        _ended = true;

        // Release whatever is still held, report what was put back and what
        // could not be, then stop watching.
        var released = SystemOptionScope.ReleaseEverythingStillHeld(_app);
        if (released.PutBack.Count > 0)
            _report("put back at the end, still held by a call that never ended: "
                + string.Join(", ", released.PutBack));
        if (released.Faults.Count > 0)
            _report("not put back at the end: " + string.Join("; ", released.Faults));
        // Options put back count as handled; only options that could not be restored mark the
        // frame as leaving SolidWorks changed.
        LeftSolidWorksChanged = released.Faults.Count > 0;
        lock (Gate)
        {
            // Removal happens after releasing, so leftovers reported during the release still
            // reach this frame.
            if (Watching.TryGetValue(_app, out var frames))
                frames.Remove(this);
        }
    }
}
