using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Copies of the files the user attaches.
///
/// A file the user picks stays where it is and is never written to. Each copy is written
/// into a folder of its own under <see cref="VellafenFolders.Transient"/>, which keeps the
/// original file name and lets a copy be cleared away without touching anything beside it.
/// </summary>
public static class AttachmentCopies
{
    /// <summary>
    /// Where the copies are kept.
    /// </summary>
    public static string Root => RootIn(VellafenFolders.Current);

    /// <summary>
    /// Each set of folders gives its own root, which lets the internal overloads run against a root
    /// other than the current one.
    /// </summary>
    internal static string RootIn(VellafenFolders folders) => folders.Transient("attachments");

    /// <summary>
    /// How soon after a copy's folder was made a file still counts as copied with it. The
    /// folder is made and the file is stamped at slightly different moments.
    /// </summary>
    private static readonly TimeSpan CopyWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Writes <paramref name="bytes"/> as a copy of a file the user attached, under a
    /// folder of its own so the original name is kept with it.
    /// </summary>
    public static string Write(string fileName, byte[] bytes) => Write(Root, fileName, bytes);

    /// <summary>
    /// Every call makes a fresh folder, so two attachments with the same name never overwrite each
    /// other. The caller owns the returned path.
    /// </summary>
    internal static string Write(string root, string fileName, byte[] bytes)
    {
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);

        // Only the file name part is kept, so a path passed in cannot place the copy outside its
        // own folder.
        var name = Path.GetFileName(fileName);
        // A name that ends in a separator gives an empty file name. The copy then falls back to a
        // stock name and keeps whatever extension the input had.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "attachment" + Path.GetExtension(fileName);
        }

        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);

        // Stamp the file with the folder's creation time, so the copy itself never counts
        // as something written into the folder afterwards.
        File.SetLastWriteTimeUtc(path, Directory.GetCreationTimeUtc(folder));
        return path;
    }

    /// <summary>
    /// Clears out copies that nothing acted on, and leaves any that something did.
    ///
    /// A copy counts as acted on if any file in its folder was written more than
    /// <see cref="CopyWindow"/> after the folder was made.
    /// </summary>
    public static void RemoveUntouched() => RemoveUntouched(Root);

    /// <summary>
    /// A root that was never made is not an error, because there is simply nothing to clear.
    /// </summary>
    internal static void RemoveUntouched(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            RemoveFolderIfUntouched(folder);
        }
    }

    /// <summary>
    /// Clears a single copy out, if nothing acted on it. Paths outside the attachment
    /// copies are ignored.
    /// </summary>
    public static void RemoveCopyIfUntouched(string copyPath) =>
        RemoveCopyIfUntouched(Root, copyPath);

    /// <summary>
    /// A path outside the root, or a folder already gone, does nothing here, so this can be called
    /// for any path at all.
    /// </summary>
    internal static void RemoveCopyIfUntouched(string root, string copyPath)
    {
        var folder = FolderOf(root, copyPath);
        if (folder != null && Directory.Exists(folder))
        {
            RemoveFolderIfUntouched(folder);
        }
    }

    /// <summary>
    /// Copies <paramref name="copyPath"/> into the folder <paramref name="besideCopyPath"/>
    /// lives in, so the pair are cleared away together. Both must be attachment copies; a
    /// file of the same name already there is left as it is.
    /// </summary>
    public static void PutBeside(string copyPath, string besideCopyPath) =>
        PutBeside(Root, copyPath, besideCopyPath);

    internal static void PutBeside(string root, string copyPath, string besideCopyPath)
    {
        // The destination folder is checked first, so the message names the file the caller meant
        // to pair with.
        var folder = FolderOf(root, besideCopyPath)
            ?? throw new InvalidOperationException(
                $"'{besideCopyPath}' is not an attachment copy, so nothing is put beside it");

        if (FolderOf(root, copyPath) == null)
        {
            throw new InvalidOperationException(
                $"'{copyPath}' is not an attachment copy, so it is not copied beside '{Path.GetFileName(besideCopyPath)}'");
        }

        var destination = Path.Combine(folder, Path.GetFileName(copyPath));
        // An existing file is left alone, so calling this twice is harmless, and anything already
        // written there keeps its later stamp.
        if (File.Exists(destination))
        {
            return;
        }

        // The copy is made before it is stamped. If the stamp were left off, the copy would carry
        // its write time and could keep the folder from being cleared.
        File.Copy(copyPath, destination);

        // Stamp the copy with the folder's creation time, so it counts as copied with the
        // folder rather than as written after it.
        File.SetLastWriteTimeUtc(destination, Directory.GetCreationTimeUtc(folder));
    }

    /// <summary>
    /// The folder a path sits in, only when that folder lies under the attachment copies'
    /// root.
    /// </summary>
    private static string? FolderOf(string root, string copyPath)
    {
        // A full path is used, so relative and dotted paths are judged by where they really point.
        var folder = Path.GetDirectoryName(Path.GetFullPath(copyPath));
        // The root is ended with exactly one separator, so a sibling folder whose name merely
        // starts with the root's name is not taken as inside it. The comparison ignores case
        // because Windows paths do.
        return folder != null
            && folder.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
                ? folder
                : null;
    }

    private static void RemoveFolderIfUntouched(string folder)
    {
        try
        {
            // The folder's creation time is the reference point, which is why every copied file is
            // stamped with that same time.
            var copiedUtc = Directory.GetCreationTimeUtc(folder);

            // Any file written after the copy was made means something acted on it, and
            // the folder is kept.
            var changedAfter = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .FirstOrDefault(file =>
                    File.GetLastWriteTimeUtc(file) - copiedUtc > CopyWindow);
            if (changedAfter != null)
            {
                Logger.Info(
                    $"[AttachmentCopies] kept '{folder}': '{Path.GetFileName(changedAfter)}' was written after the attachment was copied there.");
                return;
            }

            // This deletes recursively, so anything put beside the copy goes with it.
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still open or not deletable, so it is left for a later clean-up rather than
            // being forced.
            Logger.Debug($"[AttachmentCopies] '{folder}' is still held, so it survives this session: {ex.GetType().Name}");
        }
    }
}
