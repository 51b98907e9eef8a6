using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Audit;

/// <summary>
/// Where the dispatch's own milliseconds go, phase by phase — the cost of the bridge
/// itself, recorded once per dispatch so a release that slowed the bridge shows it as a
/// row rather than as a vague sense that the product feels slower. Ambient rather than
/// threaded through: the phases are spread across the dispatch's collaborators, and
/// passing a clock through every one of them would cost more than the measurement.
/// </summary>
public sealed class DispatchPhaseClock : IDisposable
{
    private const string PhasesEvent = "dispatch.phases";

    [ThreadStatic]
    private static DispatchPhaseClock? _current;

    private readonly DispatchPhaseClock? _outer;
    private readonly string _tool;
    private readonly Stopwatch _total = Stopwatch.StartNew();
    private readonly List<(string Phase, long Milliseconds)> _phases = new();
    private bool? _succeeded;

    private DispatchPhaseClock(string tool, DispatchPhaseClock? outer)
    {
        _tool = tool;
        _outer = outer;
    }

    /// <summary>
    /// Milliseconds since <see cref="Begin"/>.
    /// </summary>
    public long ElapsedMilliseconds => _total.ElapsedMilliseconds;

    /// <summary>
    /// The new clock links to the one already current, so nested dispatches restore the outer clock
    /// when disposed.
    /// </summary>
    public static DispatchPhaseClock Begin(string tool) => _current = new DispatchPhaseClock(tool, _current);

    /// <summary>
    /// With no clock current, the timer records nothing.
    /// </summary>
    public static PhaseTimer Time(string phase) => new(_current, phase);

    public void RecordOutcome(bool succeeded) => _succeeded = succeeded;

    public void Dispose()
    {
        // The outer clock is restored before logging, so phases timed while logging are not added
        // to this clock.
        _current = _outer;
        var phases = new JsonArray();
        foreach (var (phase, milliseconds) in _phases)
            phases.Add(new JsonObject { ["phase"] = phase, ["ms"] = milliseconds });

        BuildDiagnostics.Log(PhasesEvent, new JsonObject
        {
            ["tool"] = _tool,
            ["success"] = _succeeded,
            ["totalMs"] = _total.ElapsedMilliseconds,
            ["phases"] = phases,
        });
    }

    public readonly struct PhaseTimer : IDisposable
    {
        private readonly DispatchPhaseClock? _clock;
        private readonly string _phase;
        private readonly long _startedMs;

        internal PhaseTimer(DispatchPhaseClock? clock, string phase)
        {
            _clock = clock;
            _phase = phase;
            _startedMs = clock?._total.ElapsedMilliseconds ?? 0;
        }

        /// <summary>
        /// A phase still open at the clock's dispose is added after the row is logged, so it never
        /// appears.
        /// </summary>
        public void Dispose() => _clock?._phases.Add((_phase, _clock._total.ElapsedMilliseconds - _startedMs));
    }
}
