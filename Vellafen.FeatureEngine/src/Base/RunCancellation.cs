using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Tracks the cancellation tokens of every live run in one process-wide list, so a cancelled run
/// makes IsStopRequested true on every thread. BeginRun and BeginStep return scopes that undo
/// themselves on Dispose. RefusalIfStopped turns a stop request into a Cancelled result that names
/// the current step, or "this step" when none is set.
/// </summary>
public static class RunCancellation
{
    private static readonly object Gate = new();
    private static readonly List<RunScope> LiveRuns = new();

    /// <summary>
    /// Thread-static, so each thread sees only the step it began itself.
    /// </summary>
    [ThreadStatic] private static string? _step;

    public static IDisposable BeginRun(CancellationToken token)
    {
        var scope = new RunScope(token);
        lock (Gate)
        {
            LiveRuns.Add(scope);
        }
        return scope;
    }

    /// <summary>
    /// Saves the previous name, so nested steps unwind correctly only when they are disposed in
    /// reverse order.
    /// </summary>
    public static IDisposable BeginStep(string toolName)
    {
        var previous = _step;
        _step = toolName;
        return new StepScope(previous);
    }

    public static bool IsStopRequested
    {
        get
        {
            // The scan holds Gate so that BeginRun and Dispose cannot change the list while it is
            // being walked.
            lock (Gate)
            {
                foreach (var run in LiveRuns)
                {
                    if (run.Token.IsCancellationRequested)
                        return true;
                }
                return false;
            }
        }
    }

    public static IOperationResult? RefusalIfStopped()
    {
        if (!IsStopRequested)
            return null;

        return OperationResult.Cancelled(_step ?? "this step");
    }

    private sealed class RunScope : IDisposable
    {
        private bool _ended;

        public RunScope(CancellationToken token)
        {
            Token = token;
        }

        public CancellationToken Token { get; }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing, so a run is removed at most once.
            if (_ended) return;
            _ended = true;
            lock (Gate) { LiveRuns.Remove(this); }
        }
    }

    private sealed class StepScope(string? previous) : IDisposable
    {
        private bool _ended;

        public void Dispose()
        {
            if (_ended) return;
            _ended = true;
            _step = previous;
        }
    }
}
