namespace Vellafen.Drawings.Model;

/// <summary>
/// Which of a set of files the build machine cannot read. A single read is governed by the
/// machine's network patience, not by Vellafen's: a path whose host has dropped off VPN is
/// not refused, it blocks the call until the host gives up, and give-up is on the order of a
/// minute. Asked one at a time that silences the drawing for a minute per file. Asked all
/// together, one query per volume on its own thread, they finish inside one of those waits
/// between them; <see cref="NotFound"/> waits for the slowest, up to <see cref="Budget"/>.
/// </summary>
public static class ReferencedFileProbe
{
    /// <summary>
    /// How long the machine has before a blocked read is a logic flaw. Three seconds is an order
    /// above the worst local read and below the first double-click; past it
    /// <see cref="NotFound"/> reports every file not yet answered for as missing, since an
    /// 'unverified' warning is reached for and honoured while a frozen caller is neither.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Production path: the real disk with the default three-second budget.
    /// </summary>
    public static IReadOnlySet<string> NotFound(IReadOnlyCollection<string> files)
        => NotFound(files, ReferencedFilesOnDisk.Instance, Budget);

    /// <param name="budget">
    /// How long to wait before the files not yet answered for are reported as missing.
    /// </param>
    public static IReadOnlySet<string> NotFound(
        IReadOnlyCollection<string> files,
        IReferencedFiles disk,
        TimeSpan budget)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(disk);

        // One check per volume root, compared without case, so every file on a stalled share waits
        // on a single query for that share rather than one each.
        var checks = files
            .GroupBy(RootOf, StringComparer.OrdinalIgnoreCase)
            .Select(root =>
            {
                // The list is taken before the thread starts, so a timed-out check still has the
                // exact files to report as missing.
                var asked = root.ToList();
                return (asked, Verdict: OnItsOwnThread(() => AbsentUnder(root.Key, asked, disk)));
            })
            .ToList();

        // Whichever lands first, the verdicts or the budget.
        Task.WhenAny(Task.WhenAll(checks.Select(check => check.Verdict)), Task.Delay(budget)).Wait();

        // Case-insensitive to match the grouping, so the same path written twice in different case
        // is reported once.
        var absent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (asked, verdict) in checks)
        {
            // A check that faulted or is still running reports its whole group as missing; only a
            // finished check narrows the group to the files it found absent.
            absent.UnionWith(verdict.IsCompletedSuccessfully ? verdict.Result : asked);
        }
        return absent.ToReadOnlySet();
    }

    /// <summary>
    /// <see cref="Task.Run"/> draws its threads from the pool; a check that hangs must not be
    /// able to hold up the checks behind it, so each gets a thread of its own.
    /// </summary>
    private static Task<IReadOnlyList<string>> OnItsOwnThread(Func<IReadOnlyList<string>> probe) =>
        Task.Factory.StartNew(probe, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// The files under one volume that cannot be read. When the volume itself does not answer,
    /// every file under it is reported without asking for each one; otherwise each file is asked.
    /// </summary>
    private static IReadOnlyList<string> AbsentUnder(
        string root,
        IReadOnlyList<string> files,
        IReferencedFiles disk)
    {
        // An empty root means a relative path, which has no volume to ask, so each file is asked
        // on its own.
        if (root.Length > 0 && !disk.RootAnswers(root))
        {
            return files;
        }
        return files.Where(file => !disk.Exists(file)).ToList();
    }

    /// <summary>
    /// Files with no root all fall into one group under the empty key.
    /// </summary>
    private static string RootOf(string file) => Path.GetPathRoot(file) ?? "";
}
