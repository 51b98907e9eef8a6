using System.Collections.Concurrent;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Whether a superseded document is still the host's "you have this document modified" record,
/// which has to be settled as the document is repointed rather than left to surface later as a
/// prompt.
///
/// Paths are compared in their canonical form (see <c>DocumentPath</c>), case-insensitively.
/// A supersession is recorded at the write, not read off the path's shape: only a path this
/// instance has recorded through <see cref="Record"/> can be reported as superseded.
/// </summary>
public static class HostWrittenBacking
{
    /// <summary>Every backing path this instance has recorded as written, in canonical form.</summary>
    private static readonly ConcurrentDictionary<string, byte> Written = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records the backing the host writes for an unsaved document. The comparand of
    /// <see cref="SupersededBy"/>. A path that has no canonical form is not recorded.
    /// </summary>
    public static void Record(string writtenPath)
    {
        // A path with no canonical form is dropped here, so it can never later be reported as
        // superseded.
        var canonical = DocumentPath.Canonical(writtenPath);
        if (canonical != null)
            Written[canonical] = 0;
    }

    /// <summary>
    /// Whether <paramref name="savedTo"/> supersedes the document that was at
    /// <paramref name="pathBeforeSave"/>:
    ///   1. re-saving to the path the document already has is not a supersession;
    ///   2. giving a different path to a document whose path was recorded as written retires
    ///      that record and returns the old path so the caller can repoint;
    ///   3. a path that was never recorded supersedes nothing.
    /// The record is consumed by the repoint it reports.
    /// </summary>
    public static string? SupersededBy(string? pathBeforeSave, string? savedTo)
    {
        // Both sides go through the same canonical form, so spelling differences in case or
        // separators do not read as a new path.
        var held = DocumentPath.Canonical(pathBeforeSave);
        var given = DocumentPath.Canonical(savedTo);
        if (held == null || given == null || DocumentPath.Same(held, given))
            return null;

        // TryRemove makes the report one-shot: a second save away from the same path returns null,
        // so only one caller repoints.
        return Written.TryRemove(held, out _) ? held : null;
    }

    /// <summary>
    /// Deletes a file this call is retiring, so that closing the document afterwards does not
    /// prompt about a file the caller just replaced. Refused for a file the instance still has
    /// open. A failure to delete is swallowed rather than thrown out of a close path.
    /// </summary>
    public static bool Discard(string? orphan)
    {
        // A missing file counts as not discarded, so a second call for the same path returns false
        // rather than throwing.
        if (string.IsNullOrWhiteSpace(orphan) || !File.Exists(orphan))
            return false;

        var app = SwApplicationContext.Current;
        // Deleting a file still open in the host would pull the backing out from under a live
        // document.
        if (app is not null && OpenDocument.At(app, orphan) is not null)
            return false;

        // Any delete failure leaves the file in place and reports false; the caller's save has
        // already happened either way.
        try
        {
            File.Delete(orphan);
            return true;
        }
        catch (Exception)
        {
            // A locked or read-only file does not change what the caller's save was asked to do.
            return false;
        }
    }
}
