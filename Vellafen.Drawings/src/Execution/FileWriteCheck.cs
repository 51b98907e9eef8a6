using System;
using System.IO;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The state of a file captured BEFORE the writer acts, so a later check can tell whether the writer changed it.
/// </summary>
/// <remarks>
/// A save may land on a path that already holds a file, so the writer's return is never the test. A file that
/// was there before counts as rewritten when its length, its write instant or its content digest differs; one
/// that was not counts as written as soon as it holds bytes.
/// </remarks>
internal sealed record FileWriteCheck(string Path, long Length, DateTime WrittenUtc, string? Sha256)
{
    /// <summary>
    /// The state of a file at rest under a path, before the writer acts - or an empty record where there is none.
    /// </summary>
    public static FileWriteCheck Before(string path)
    {
        var info = new FileInfo(path);
        // A missing file is recorded with zero length, the minimum instant and no digest, so any
        // later non-empty file counts as written.
        return info is null || !info.Exists
            ? new FileWriteCheck(path, 0, DateTime.MinValue, null)
            : new FileWriteCheck(path, info.Length, info.LastWriteTimeUtc, Sha256Hex.OfFile(path));
    }

    /// <summary>
    /// True when the file on disk now holds bytes and differs from the one captured before the writer acted.
    /// </summary>
    public bool Landed()
    {
        var info = new FileInfo(Path);
        // An empty or absent file never counts as landed, even when the file captured earlier was
        // also missing.
        if (info is null || !info.Exists || info.Length <= 0)
        {
            return false;
        }

        string? before = Sha256;
        // Length and write instant are compared before the digest, so the file is only hashed
        // again when both match.
        return before is null
            || info.Length != Length
            || info.LastWriteTimeUtc != WrittenUtc
            || !string.Equals(Sha256Hex.OfFile(Path), before, StringComparison.OrdinalIgnoreCase);
    }
}
