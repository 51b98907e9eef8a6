/*
 * Detects whether Windows Installer is busy and runs an installation only once it is idle. Busy
 * probes the global mutex. WaitUntilIdleAsync polls a busy check through a TimeProvider for up to
 * Patience. RunWhenIdle waits, runs, and repeats while the run reports that another installation
 * got there first.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.UpdateLauncher;

/// <summary>
/// Whether Windows Installer is busy with another installation, told by the
/// global mutex <c>Global\_MSIExecute</c>.
/// </summary>
internal static class WindowsInstallerIdle
{
    /// <summary>
    /// Windows Installer's result code when another installation is already in progress.
    /// </summary>
    internal const int AnotherInstallRunning = 1618;

    /// <summary>
    /// Total runs allowed, counting the first.
    /// </summary>
    internal const int RunsWhileAnotherInstallStartsFirst = 3;

    internal static readonly TimeSpan Patience = TimeSpan.FromMinutes(10);

    internal static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);

    private const string ExecuteMutex = @"Global\_MSIExecute";

    internal static bool Busy()
    {
        try
        {
            // Only the mutex's existence matters. The opened handle is released at once.
            if (!Mutex.TryOpenExisting(ExecuteMutex, out var mutex))
                return false;
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied means the mutex exists, so it counts as busy.
            return true;
        }
    }

    internal static async Task WaitUntilIdleAsync(
        Func<bool> busy,
        TimeProvider clock,
        Action<string> log)
    {
        // When idle at the start, returns without logging.
        if (!busy())
            return;
        log("Another Windows installation is running; waiting for it to finish.");
        var started = clock.GetTimestamp();
        while (busy())
        {
            // After Patience, the wait gives up and the caller proceeds anyway.
            if (clock.GetElapsedTime(started) >= Patience)
            {
                log($"WARN: the other installation was still running after {Patience}; starting anyway.");
                return;
            }
            // The delay goes through the clock, so the supplied TimeProvider controls both the
            // waiting and the elapsed time.
            await Task.Delay(Poll, clock).ConfigureAwait(false);
        }
        log($"The other installation finished after {clock.GetElapsedTime(started):mm\\:ss}.");
    }

    internal static int RunWhenIdle(
        Func<int> run,
        Func<bool> busy,
        TimeProvider clock,
        Action<string> log)
    {
        var startsFirst = 1;
        while (true)
        {
            // Blocks the calling thread until the wait finishes.
            WaitUntilIdleAsync(busy, clock, log).GetAwaiter().GetResult();
            var code = run();
            // For example, 1618 on runs one and two triggers new waits, and the third run's code
            // is returned whatever it is. Any other code returns at once.
            if (code != AnotherInstallRunning || startsFirst == RunsWhileAnotherInstallStartsFirst)
                return code;
            log("Another Windows installation started first; running again once it finishes.");
            startsFirst++;
        }
    }
}
