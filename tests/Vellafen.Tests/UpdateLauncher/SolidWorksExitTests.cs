/*
 * Tests SolidWorksExit's wait for SolidWorks to close, using an in-memory process table and a
 * scripted view instead of real processes and windows. Each test lists processes with start time,
 * parent, window and responding flags, runs WaitAsync for pid 4242 with short timings, and checks
 * the outcome, which processes were ended and how, and what the view was asked. The cases
 * exercised: windowless leftovers of the updated SolidWorks are ended without asking; other
 * instances are reported as foreign; open windows are only asked to close; hung windows are ended
 * only once the user agrees and they stay hung. The extern alias reaches the launcher assembly's
 * types.
 */
extern alias launcher;

using System.Diagnostics;
using launcher::Vellafen.UpdateLauncher;
using Xunit;

namespace Vellafen.Tests.UpdateLauncher;

public class SolidWorksExitTests
{
    private const int SolidWorks = 4242;
    private static readonly DateTime SolidWorksStarted = DateTime.UtcNow.AddHours(-1);
    /// <summary>
    /// Together with SolidWorksStarted, this marks the window in which a child counts as a leftover
    /// of this update. In the first test, 4243 started one minute after SolidWorks and well before
    /// the launcher, so it qualifies.
    /// </summary>
    private static readonly DateTime LauncherStarted = DateTime.UtcNow.AddMinutes(-1);
    private static readonly LauncherText Text = LauncherText.English;

    /// <summary>
    /// Shortened waits keep each stage to tens of milliseconds. Ceiling bounds the whole wait at
    /// one second unless a test raises it.
    /// </summary>
    private static readonly SolidWorksWaitTiming Quick = new(
        LeftoverExit: TimeSpan.FromMilliseconds(30),
        BeforeAsking: TimeSpan.FromMilliseconds(30),
        HungBeforeEnding: TimeSpan.FromMilliseconds(150),
        Poll: TimeSpan.FromMilliseconds(5),
        Ceiling: TimeSpan.FromSeconds(1));

    [Fact]
    public async Task Windowless_leftovers_of_the_SolidWorks_being_updated_are_ended_without_asking()
    {
        var processes = new FakeProcesses();
        processes.Add(SolidWorks, SolidWorksStarted);
        processes.Add(4243, SolidWorksStarted.AddMinutes(1), parent: SolidWorks);
        var view = new FakeView();

        var outcome = await Wait(processes, view);

        Assert.True(outcome.Proceed);
        // The updated SolidWorks and its windowless child are both ended, parent first, with no
        // prompt.
        Assert.Equal([SolidWorks, 4243], outcome.OrphanPidsKilled);
        Assert.Equal(["windowless 4242", "windowless 4243"], processes.Ends);
        Assert.Empty(view.Asked);
    }

    [Fact]
    public async Task Windowless_instances_that_are_not_this_updates_are_never_ended_on_their_own()
    {
        var processes = new FakeProcesses();
        // The updated SolidWorks' pid, reused by a later SLDWORKS.exe.
        processes.Add(SolidWorks, SolidWorksStarted.AddMinutes(5), reportStart: false);
        // "Child" of that pid, but older than the SolidWorks being updated: the parent pid was reused.
        processes.Add(4243, SolidWorksStarted.AddMinutes(-5), parent: SolidWorks);
        // Started by the SolidWorks being updated, but after the launcher: opened during the update.
        processes.Add(4244, LauncherStarted.AddSeconds(10), parent: SolidWorks);
        var view = new FakeView();

        var outcome = await Wait(processes, view);

        // Each of the three fails a different check, so none is ended and the view only reports
        // them as running in the background.
        Assert.False(outcome.Proceed);
        Assert.Equal(LauncherAbortReasons.ForeignInstanceOpen, outcome.AbortReason);
        Assert.Equal([SolidWorks, 4243, 4244], outcome.ForeignPids);
        Assert.Empty(processes.Ends);
        Assert.Equal([Text.RunningInBackground], view.Asked);
    }

    [Fact]
    public async Task An_open_SolidWorks_window_is_asked_to_close_and_never_ended_even_when_it_is_ours()
    {
        var processes = new FakeProcesses();
        processes.Add(SolidWorks, SolidWorksStarted, window: true);
        var view = new FakeView { ClickEnd = true };

        var outcome = await Wait(processes, view);

        Assert.False(outcome.Proceed);
        Assert.Equal(LauncherAbortReasons.RealWindowOpen, outcome.AbortReason);
        // FakeView only clicks when the offered action is "End it", so asking to close leaves the
        // window alone and nothing is ended.
        Assert.Equal([Text.CloseToContinue], view.Asked);
        Assert.Empty(processes.Ends);
    }

    [Fact]
    public async Task A_hung_window_is_first_asked_to_close_and_ended_as_hung_only_once_it_stays_hung()
    {
        var processes = new FakeProcesses();
        processes.Add(SolidWorks, SolidWorksStarted, window: true, responding: false);
        var view = new FakeView { ClickEnd = true };

        // A ceiling well past the hung time, so a busy machine does not end the wait first.
        var outcome = await Wait(processes, view, Quick with { Ceiling = TimeSpan.FromSeconds(30) });

        Assert.True(outcome.Proceed);
        // The close request comes first. "End it" is offered only after the window has stayed hung
        // for HungBeforeEnding (150 ms in Quick).
        Assert.Equal([Text.NotResponding, Text.NotRespondingEnd], view.Asked);
        Assert.Equal(["hung 4242"], processes.Ends);
        // An end the user agreed to is counted as on request, not as a leftover.
        Assert.Equal([SolidWorks], outcome.EndedOnRequestPids);
    }

    [Fact]
    public async Task When_the_end_the_user_agreed_to_fails_the_wait_stops_instead_of_offering_it_again()
    {
        var processes = new FakeProcesses { EndsWith = EndResult.Failed };
        // Parent 1 is not the SolidWorks being updated, so this process is offered to the user
        // rather than ended automatically.
        processes.Add(7000, SolidWorksStarted, parent: 1);
        var view = new FakeView { ClickEnd = true };
        var timing = Quick with { Ceiling = TimeSpan.FromSeconds(30) };

        var waited = Stopwatch.StartNew();
        var outcome = await Wait(processes, view, timing);

        // The wait finishes well before the 30-second ceiling, which shows a failed end stops the
        // wait instead of offering the end again.
        Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10));
        Assert.False(outcome.Proceed);
        Assert.Equal(["windowless 7000"], processes.Ends);
        Assert.Equal([7000], outcome.OrphanKillFailedPids);
        Assert.Empty(outcome.EndedOnRequestPids);
    }

    [Fact]
    public async Task An_end_the_user_agreed_to_is_dropped_when_the_offer_changes_before_it_is_carried_out()
    {
        var processes = new FakeProcesses();
        processes.Add(7000, SolidWorksStarted, window: true, responding: false);
        var view = new FakeView { ClickEnd = true, ClickOnce = true };
        // A second window hangs between the click and the next look, so the offer now names it too.
        view.Clicked = () => processes.Add(7001, SolidWorksStarted, window: true, responding: false);

        // With HungBeforeEnding at zero, "End it" is offered at once. With ClickOnce, later offers
        // that name both windows are refused, so nothing ends them and the wait does not proceed.
        var outcome = await Wait(processes, view, Quick with { HungBeforeEnding = TimeSpan.Zero });

        Assert.False(outcome.Proceed);
        Assert.Empty(processes.Ends);
    }

    [Fact]
    public void With_automatic_ending_turned_off_a_leftover_is_offered_to_the_user_instead()
    {
        // Calls the policy directly with a leftover that would be ended automatically if
        // endLeftovers were true.
        var leftover = new SolidWorksInstance(
            new SolidWorksProcessSnapshot(SolidWorks, SolidWorksStarted, HasVisibleWindow: false, IsResponding: true),
            SolidWorksRole.Leftover, InState: TimeSpan.FromMinutes(1), HungFor: TimeSpan.Zero);

        var block = SolidWorksBlockPolicy.Decide([leftover], SolidWorksWaitTiming.Default, endLeftovers: false);

        Assert.Equal(SolidWorksBlockAction.OfferToEnd, block.Action);
    }

    private static Task<SolidWorksWaitOutcome> Wait(FakeProcesses processes, FakeView view, SolidWorksWaitTiming? timing = null) =>
        new SolidWorksExit(processes, view, Text, _ => { }, timing ?? Quick, endLeftovers: true).WaitAsync(SolidWorks);

    private sealed class FakeProcesses : ISolidWorksProcesses
    {
        private readonly List<SolidWorksProcessSnapshot> _running = [];
        private readonly Dictionary<int, int> _parents = [];
        /// <summary>
        /// Seeded with the updated SolidWorks and the launcher's own pid, so StartedUtcOf answers
        /// for them even when Add reports nothing. TryAdd keeps the first value, so Add never
        /// overwrites them.
        /// </summary>
        private readonly Dictionary<int, DateTime> _started = new() { [SolidWorks] = SolidWorksStarted, [Environment.ProcessId] = LauncherStarted };

        public EndResult EndsWith { get; init; } = EndResult.Killed;

        public List<string> Ends { get; } = [];

        public void Add(int pid, DateTime started, int? parent = null, bool window = false, bool responding = true, bool reportStart = true)
        {
            _running.Add(new SolidWorksProcessSnapshot(pid, started, window, responding));
            if (parent is { } p)
                _parents[pid] = p;
            if (reportStart)
                _started.TryAdd(pid, started);
        }

        /// <summary>
        /// Returns a copy, so a later End removing entries does not change a list the caller
        /// already holds.
        /// </summary>
        public IReadOnlyList<SolidWorksProcessSnapshot> Running() => _running.ToList();

        public IReadOnlyDictionary<int, int> ParentOf() => _parents;

        public DateTime? StartedUtcOf(int pid) => _started.TryGetValue(pid, out var started) ? started : null;

        public EndResult EndWindowless(int pid) => End("windowless", pid);

        public EndResult EndHung(int pid) => End("hung", pid);

        public void BringForward(IEnumerable<int> pids) { }

        /// <summary>
        /// Records every attempt, whether it succeeds or fails. Only a Killed result removes the
        /// process, so a failed end leaves it running for the next look.
        /// </summary>
        private EndResult End(string how, int pid)
        {
            Ends.Add($"{how} {pid}");
            if (EndsWith is EndResult.Killed)
                _running.RemoveAll(p => p.Pid == pid);
            return EndsWith;
        }
    }

    private sealed class FakeView : ISolidWorksWaitView
    {
        /// <summary>Whether the user presses "End it" whenever it is offered.</summary>
        public bool ClickEnd { get; init; }

        /// <summary>Whether the user presses "End it" only the first time it is offered.</summary>
        public bool ClickOnce { get; init; }

        /// <summary>What happens on the machine right after the user pressed "End it".</summary>
        public Action? Clicked { get; set; }

        public List<string> Asked { get; } = [];

        public void Wait(string stage, int percent) { }

        public void Ask(string reason, string action, Action act)
        {
            Asked.Add(reason);
            // Clicks only for the "End it" action, and with ClickOnce only on the first such
            // offer. Every other request is recorded but not acted on.
            if (ClickEnd && action == Text.EndIt && !(ClickOnce && _clicks > 0))
            {
                _clicks++;
                act();
                // Runs after act(), so the machine change happens after the agreement has been
                // recorded.
                Clicked?.Invoke();
            }
        }

        private int _clicks;
    }
}
