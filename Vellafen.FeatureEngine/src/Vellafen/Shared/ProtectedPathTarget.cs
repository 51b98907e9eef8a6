namespace Vellafen.Shared;

/// <summary>
/// The document a save is about to write, identified by its full path.
///
/// <para>
/// Several files can share a filename and live in different directories, so a bare filename is not
/// an identity; the rules match on the whole path.
/// </para>
/// </summary>
public readonly record struct ProtectedPathTarget(string Path, bool PathIsReadable)
{
    /// <summary>A document whose path could not be read.</summary>
    public static readonly ProtectedPathTarget Unreadable = new("", false);

    /// <summary>
    /// A null path becomes an empty but readable path, which Evaluate treats as an unsaved document
    /// and allows, not as Unreadable.
    /// </summary>
    public static ProtectedPathTarget At(string? path) => new((path ?? "").Trim(), true);

    /// <summary>Whether the document has a readable, non-empty path.</summary>
    public bool IsSavedToDisk => PathIsReadable && Path.Length > 0;
}
