namespace Vellafen.AddIn.Core.Drawings.Toolbox;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution.Journal;

/// <summary>
/// Where working copies of drawings are written: a snapshots folder beside the user's drawing records
/// (<see cref="DrawingRecordsLocation.ForThisUser"/>). The store hands out fresh copy paths and removes
/// the copies again; one copy may be kept in a kept folder beside them, where it stays for
/// <see cref="KeptDays"/> days. The store only ever touches files directly under its own root.
/// </summary>
public sealed class DrawingSnapshotStore
{
    public const string SnapshotsFolder = "snapshots";
    public const string KeptFolder = "kept";
    public const int KeptDays = 7;

    public static readonly TimeSpan KeptFor = TimeSpan.FromDays(KeptDays);

    private const string CopyNameFormat = "N";

    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new object();
    private readonly HashSet<string> _taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public DrawingSnapshotStore(DrawingRecords records, Func<DateTimeOffset> clock)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Made a full path so Owned can compare it with the full directory of a given copy.
        Root = Path.GetFullPath(Path.Combine(records.Root, SnapshotsFolder));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public static DrawingSnapshotStore InAppData() =>
        new DrawingSnapshotStore(DrawingRecordsLocation.ForThisUser(), () => DateTimeOffset.UtcNow);

    public string Root { get; }

    private string KeptRoot => Path.Combine(Root, KeptFolder);

    /// <summary>A fresh path for a working copy, taken by this store.</summary>
    public string NextCopy()
    {
        // The path is only reserved; no file is created here.
        string copy = Path.Combine(Root, Guid.NewGuid().ToString(CopyNameFormat) + ".SLDDRW");
        lock (_gate)
        {
            _taken.Add(copy);
        }
        return copy;
    }

    public void Discard(string copy)
    {
        // Throws for a path outside the root before anything is removed.
        Owned(copy);
        lock (_gate)
        {
            _taken.Remove(copy);
        }
        Delete(copy);
    }

    public void DiscardAllBut(string kept)
    {
        List<string> others;
        lock (_gate)
        {
            // Snapshot taken under the lock; Discard takes the lock again per copy, so it runs
            // outside.
            others = _taken.Where(copy => !string.Equals(copy, kept, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        foreach (string copy in others)
            Discard(copy);
    }

    /// <summary>
    /// Copies <paramref name="copy"/> into the kept folder and returns the kept path; null when it
    /// could not be kept.
    /// </summary>
    public string? Keep(string copy)
    {
        Owned(copy);
        string kept = Path.Combine(KeptRoot, Path.GetFileName(copy));
        try
        {
            Directory.CreateDirectory(KeptRoot);
            File.Copy(copy, kept, true);
            // The write time is set to now so that, on this clock, a kept copy stays for seven
            // days from the keep and not from its last edit.
            File.SetLastWriteTimeUtc(kept, _clock().UtcDateTime);
            return kept;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Logger.Error($"[DrawingSnapshots] '{copy}' could not be kept for the user: {ex.GetType().Name}: {ex.Message}", null);
            return null;
        }
    }

    /// <summary>
    /// Removes every working copy, and every kept copy older than <see cref="KeptFor"/>.
    /// </summary>
    public void Empty()
    {
        try
        {
            if (!Directory.Exists(Root))
                return;

            // Every file directly under the root is removed, including copies this store never
            // handed out, but not the kept folder.
            foreach (string copy in Directory.EnumerateFiles(Root).ToList())
                Discard(copy);

            if (!Directory.Exists(KeptRoot))
                return;

            DateTime expired = _clock().UtcDateTime - KeptFor;
            // Kept copies are deleted only after seven days; for example, one kept on day 1 goes
            // on the first Empty after day 8.
            foreach (string kept in Directory.EnumerateFiles(KeptRoot).Where(kept => File.GetLastWriteTimeUtc(kept) < expired).ToList())
                Delete(kept);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Logger.Warn($"[DrawingSnapshots] {Root} could not be emptied: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void Delete(string copy)
    {
        try
        {
            File.Delete(copy);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Logger.Warn($"[DrawingSnapshots] '{copy}' was not removed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void Owned(string copy)
    {
        // Only files directly under the root pass; a file in the kept folder or in another
        // subfolder throws.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(copy)), Root, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"'{copy}' is not a copy under {Root}, so it is not the snapshot store's to touch", nameof(copy));
    }
}
