using System.Collections.Concurrent;

namespace Vellafen.Drawings.Model;

/// <summary>
/// The volumes the machine can read, each answer held for a minute. A volume that disappears
/// between minutes is rediscovered within one, while a stalled volume is not asked again for
/// every file under it. Files themselves are asked every time.
/// </summary>
public sealed class ReferencedFilesOnDisk : IReferencedFiles
{
    /// <summary>
    /// Longer holds keep a stalled share from being asked again; shorter ones notice a share coming
    /// back sooner.
    /// </summary>
    private static readonly TimeSpan Remembered = TimeSpan.FromMinutes(1);

    public static ReferencedFilesOnDisk Instance { get; } =
        new(TimeProvider.System, Directory.Exists, File.Exists);

    /// <summary>The dependencies, each a seam a test may take one apart from the rest.</summary>
    public ReferencedFilesOnDisk(
        TimeProvider clock,
        Func<string, bool> rootExists,
        Func<string, bool> fileExists)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _rootExists = rootExists ?? throw new ArgumentNullException(nameof(rootExists));
        _fileExists = fileExists ?? throw new ArgumentNullException(nameof(fileExists));
    }

    private readonly TimeProvider _clock;
    private readonly Func<string, bool> _rootExists;
    private readonly Func<string, bool> _fileExists;
    private readonly ConcurrentDictionary<string, RootAnswer> _roots = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A volume's answer is held for <see cref="Remembered"/> and asked again after that. The
    /// clock is read once and shared with the write that caches the verdict, so the entry's age
    /// is measured against the same instant it was stored with.
    /// </summary>
    public bool RootAnswers(string root)
    {
        // One instant for both the age test and any new entry, so a refreshed entry is never older
        // than the moment it was judged.
        var now = _clock.GetUtcNow();
        var held = _roots.AddOrUpdate(
            root,
            _ => Ask(root, now),
            (_, held) => now - held.Asked < Remembered ? held : Ask(root, now));
        // The Lazy makes the slow directory query run at most once per entry even when AddOrUpdate
        // calls its factory more than once under contention; concurrent callers block on the same
        // answer instead of each querying.
        return held.Answers.Value;
    }

    public bool Exists(string file) => _fileExists(file);

    /// <summary>
    /// The query is deferred into the Lazy so that building a candidate entry inside AddOrUpdate
    /// costs nothing until its value is read.
    /// </summary>
    private RootAnswer Ask(string root, DateTimeOffset now) =>
        new(now, new Lazy<bool>(() => _rootExists(root)));

    private sealed record RootAnswer(DateTimeOffset Asked, Lazy<bool> Answers);
}
