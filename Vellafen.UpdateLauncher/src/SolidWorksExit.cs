using Vellafen.Shared;

namespace Vellafen.UpdateLauncher;

/// <summary>
/// How the last wait ended.
/// </summary>
sealed class SolidWorksWaitOutcome
{
    /// <summary>
    /// Whether no SLDWORKS.exe remained, so the install proceeds.
    /// </summary>
    public bool Proceed { get; set; }

    /// <summary>
    /// <c>real_window_open</c>, <c>foreign_instance_open</c> or <c>orphans_survived</c> when not.
    /// </summary>
    public string AbortReason { get; set; } = "";

    /// <summary>
    /// Leftovers this launcher ended on its own.
    /// </summary>
    public List<int> OrphanPidsKilled { get; } = [];

    /// <summary>
    /// Instances whose end failed.
    /// </summary>
    public List<int> OrphanKillFailedPids { get; } = [];

    /// <summary>
    /// Instances ended because the user said they could.
    /// </summary>
    public List<int> EndedOnRequestPids { get; } = [];

    /// <summary>
    /// Real windows seen during the wait.
    /// </summary>
    public List<int> RealWindowPids { get; } = [];

    /// <summary>
    /// Background instances seen during the wait.
    /// </summary>
    public List<int> ForeignPids { get; } = [];
}

/// <summary>
/// Holds back the update until no SLDWORKS.exe is left running: leftovers are ended without asking,
/// and the user is asked to close, or allowed to end, the rest. Decisions are logged.
/// </summary>
internal sealed class SolidWorksExit
{
    /// <summary>
    /// Progress shown while SolidWorks closes.
    /// </summary>
    public const int ClosingPercent = 15;

    readonly ISolidWorksProcesses _processes;
    readonly ISolidWorksWaitView _view;
    readonly LauncherText _text;
    readonly Action<string> _log;
    readonly SolidWorksWaitTiming _timing;
    readonly bool _endLeftovers;
    int _endRequested;
    readonly SolidWorksWatch _watch = new();
    readonly SolidWorksWaitOutcome _outcome = new();

    public SolidWorksExit(ISolidWorksProcesses processes, ISolidWorksWaitView view, LauncherText text, Action<string> log,
        SolidWorksWaitTiming timing, bool endLeftovers)
    {
        _processes = processes;
        _view = view;
        _text = text;
        _log = log;
        _timing = timing;
        _endLeftovers = endLeftovers;
    }

    const string EndLeftoversEnvVar = "VELLAFEN_UPDATE_ORPHAN_KILL";

    /// <summary>
    /// Whether the wait may end leftover instances. It is on by default;
    /// <c>VELLAFEN_UPDATE_ORPHAN_KILL=0</c> turns it off.
    /// </summary>
    public static bool EndsLeftovers => EnvFlags.ParseBool(Environment.GetEnvironmentVariable(EndLeftoversEnvVar), defaultValue: true);

    /// <summary>
    /// Waits until no SLDWORKS.exe is running, logging each decision and showing it to the user,
    /// and gives up once the ceiling has passed.
    /// </summary>
    public async Task<SolidWorksWaitOutcome> WaitAsync(int solidWorksPid)
    {
        _view.Wait(_text.Closing, ClosingPercent);
        _log($"Waiting for SolidWorks process {solidWorksPid} to exit...");
        var solidWorksStartedUtc = _processes.StartedUtcOf(solidWorksPid);
        // When the launcher's own start time is unavailable, the current time is used instead.
        var launcherStartedUtc = _processes.StartedUtcOf(Environment.ProcessId) ?? DateTime.UtcNow;
        var deadline = DateTime.UtcNow + _timing.Ceiling;
        var shown = SolidWorksBlock.Wait;
        var seen = "";

        while (true)
        {
            // Ownership is rebuilt on each pass because the parent process may change while
            // waiting.
            var ownership = new UpdateOwnership(solidWorksPid, solidWorksStartedUtc, launcherStartedUtc, _processes.ParentOf());
            var instances = _watch.Observe(_processes.Running(), ownership, DateTime.UtcNow);
            seen = LogIfChanged(instances, seen);
            Remember(instances);

            var block = SolidWorksBlockPolicy.Decide(instances, _timing, _endLeftovers);

            // The flag is taken and cleared in one step, so a click from the view is acted on
            // once, and only if the current decision still offers ending; a click on an offer that
            // has since changed is dropped.
            if (Interlocked.Exchange(ref _endRequested, 0) == 1 && EndsOnRequest(block.Action) && block.SameAs(shown))
            {
                _log("The user chose to end " + block.Describe() + ".");
                var allEnded = EndOnRequest(block);
                if (allEnded)
                {
                    // Every end worked, so the loop observes again at once without waiting for the
                    // poll.
                    continue;
                }

                // An end failed, so the wait stops if anything is still running rather than
                // offering the same end again; if nothing remains, the next pass will proceed.
                var remaining = _watch.Observe(_processes.Running(), ownership, DateTime.UtcNow);
                if (remaining?.Count > 0)
                {
                    return GiveUp(remaining);
                }

                continue;
            }

            // The view and log change only when the action or its pid list changes, so polling
            // every 400 ms with Default does not repeat the same message.
            if (!block.SameAs(shown))
            {
                _log($"Decision: {block.Describe()}.");
                Show(block);
                shown = block;
            }

            switch (block.Action)
            {
                case SolidWorksBlockAction.Proceed:
                    _outcome.Proceed = true;
                    return _outcome;
                // Ending leftovers needs no answer from the user, so the loop goes on without
                // checking the deadline or waiting.
                case SolidWorksBlockAction.EndLeftovers:
                    EndLeftovers(block.Subjects);
                    continue;
            }

            // The ceiling is checked only after a decision, so a pass that proceeds or ends
            // leftovers is never cut short by it.
            if (DateTime.UtcNow >= deadline)
            {
                return GiveUp(instances);
            }

            await Task.Delay(_timing.Poll).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shows the user what is in the way: a request to close the windows, with a button that brings
    /// them to the front, or an offer to end the instances.
    /// </summary>
    void Show(SolidWorksBlock block)
    {
        var pids = block.Subjects.Select(static s => s.Pid).ToList();
        switch (block.Action)
        {
            case SolidWorksBlockAction.AskToClose:
                _view.Ask(_text.CloseToContinue, _text.ShowSolidWorks, () => _processes.BringForward(pids));
                break;
            case SolidWorksBlockAction.AskToCloseHung:
                _view.Ask(_text.NotResponding, _text.ShowSolidWorks, () => _processes.BringForward(pids));
                break;
            case SolidWorksBlockAction.OfferToEndHung:
                _view.Ask(_text.NotRespondingEnd, _text.EndIt, RequestEnd);
                break;
            case SolidWorksBlockAction.OfferToEnd:
                _view.Ask(_text.RunningInBackground, _text.EndIt, RequestEnd);
                break;
            default:
                _view.Wait(_text.Closing, ClosingPercent);
                break;
        }
    }

    static bool EndsOnRequest(SolidWorksBlockAction action) => action is SolidWorksBlockAction.OfferToEnd or SolidWorksBlockAction.OfferToEndHung;

    void RequestEnd()
    {
        // Called from the view, which may run on another thread than the wait loop, so the flag is
        // set atomically and the wait loop picks it up on its next pass.
        Interlocked.Exchange(ref _endRequested, 1);
        _view.Wait(_text.Closing, ClosingPercent);
    }

    /// <summary>
    /// Ends leftover instances and records the result.
    /// </summary>
    void EndLeftovers(IReadOnlyList<SolidWorksInstance> leftovers)
    {
        foreach (var leftover in leftovers)
        {
            var result = _processes.EndWindowless(leftover.Pid);
            _log($"Ending window-less SLDWORKS.exe pid={leftover.Pid} left by VELLAFEN or the SolidWorks being updated: {result}.");
            Record(result, leftover.Pid, _outcome.OrphanPidsKilled, _outcome.OrphanKillFailedPids);
        }

        // Assumed gone from here on.
        _watch.Ended(leftovers.Select(static l => l.Pid), DateTime.UtcNow);
    }

    /// <summary>
    /// Ends what the user agreed to end: hung windows as hung, the rest as window-less instances.
    /// Returns whether every end succeeded.
    /// </summary>
    bool EndOnRequest(SolidWorksBlock block)
    {
        var hung = block.Action == SolidWorksBlockAction.OfferToEndHung;
        var ended = true;
        foreach (var subject in block.Subjects)
        {
            var result = hung ? _processes.EndHung(subject.Pid) : _processes.EndWindowless(subject.Pid);
            _log($"Ending {(hung ? "hung" : "window-less")} SLDWORKS.exe pid={subject.Pid} at the user's request: {result}.");
            Record(result, subject.Pid, _outcome.EndedOnRequestPids, _outcome.OrphanKillFailedPids);
            // A process that was already gone or not ours still counts as ended; only a failure or
            // a process still alive after the grace period makes the result false.
            ended = ended && result is not (EndResult.Failed or EndResult.SurvivedGrace);
        }

        // All subjects are marked ended, including ones whose end failed.
        _watch.Ended(block.Subjects.Select(static b => b.Pid), DateTime.UtcNow);
        return ended;
    }

    static void Record(EndResult result, int pid, List<int> ended, List<int> failed)
    {
        // Processes that were already gone or were not ours are recorded in neither list.
        if (result is EndResult.AlreadyGone or EndResult.NotOurs) { return; }

        var list = result is EndResult.Killed or EndResult.Closed ? ended : failed;
        // Lists hold each pid once, even when the same process is ended or seen over several
        // passes.
        if (!list.Contains(pid)) { list.Add(pid); }
    }

    /// <summary>
    /// Remembers which real windows and background instances were seen.
    /// </summary>
    void Remember(IReadOnlyList<SolidWorksInstance> instances)
    {
        foreach (var instance in instances)
        {
            // Leftovers are not remembered here; they show up only through the kill lists.
            var list = instance.Role switch
            {
                SolidWorksRole.Window => _outcome.RealWindowPids,
                SolidWorksRole.Background => _outcome.ForeignPids,
                _ => null,
            };
            if (list is not null && !list.Contains(instance.Pid)) { list.Add(instance.Pid); }
        }
    }

    /// <summary>
    /// Logs what is running whenever it changes.
    /// </summary>
    string LogIfChanged(IReadOnlyList<SolidWorksInstance> instances, string seen)
    {
        // The fingerprint includes window visibility and responsiveness, so a window that hangs or
        // recovers is logged again even when the set of pids stays the same.
        var now = string.Join(";", instances.Select(static i => $"{i.Pid}:{i.Role}:{i.Process.HasVisibleWindow}:{i.Process.IsResponding}"));
        if (now == seen) { return seen; }

        _log(instances.Count == 0 ? "No SLDWORKS.exe processes remain." : $"SLDWORKS.exe running: {instances.Count}.");
        foreach (var instance in instances)
        {
            _log("  " + instance.Describe());
        }
        return now;
    }

    /// <summary>
    /// Says why the wait is giving up. Real windows outrank background instances, and those
    /// outrank leftovers.
    /// </summary>
    SolidWorksWaitOutcome GiveUp(IReadOnlyList<SolidWorksInstance> instances)
    {
        _outcome.Proceed = false;
        // When several roles remain, the reason given is the one that most needs the user: a real
        // window first, then a background instance, then leftovers.
        _outcome.AbortReason = instances.Any(static i => i.Role == SolidWorksRole.Window) ? "real_window_open"
            : instances.Any(static i => i.Role == SolidWorksRole.Background) ? "foreign_instance_open" : "orphans_survived";
        _log($"The SLDWORKS.exe still running prevents the install (reason={_outcome.AbortReason}).");
        return _outcome;
    }
}
