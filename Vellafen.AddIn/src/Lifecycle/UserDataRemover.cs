using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Lifecycle;

/// <param name="Removed">How many artefacts came off the machine.</param>
/// <param name="FreedBytes">How much space they were holding.</param>
/// <param name="Failed">Artefacts that could not be removed, named for the record — a file a running
/// session still had open will not give up its name, and the uninstall reports that rather than
/// discarding it.</param>
internal readonly record struct UserDataRemoval(
    int Removed,
    long FreedBytes,
    IReadOnlyList<string> Failed
)
{
    /// <summary>
    /// Binary megabytes, so a FreedBytes of 3,145,728 reads as "3.0 MB".
    /// </summary>
    private const double BytesPerMegabyte = 1024.0 * 1024.0;

    /// <summary>The artefacts that stayed.</summary>
    public string UnremovedItems => string.Join(", ", Failed);

    /// <summary>
    /// Invariant formatting keeps the decimal separator a dot whatever the user's culture, so the
    /// report reads the same on every machine.
    /// </summary>
    public string Describe =>
        FormattableString.Invariant(
            $"removed {Removed} item(s), freed {FreedBytes / BytesPerMegabyte:N1} MB"
        )
        + (
            Failed.Count == 0
                ? ""
                : FormattableString.Invariant(
                    $"; {Failed.Count} could not be removed: {UnremovedItems}"
                )
        );
}

/// <summary>
/// Deletes the Add-in's own artefacts, through the inventory
/// (<see cref="VellafenUserData.RemovedOnUninstall"/>).
/// </summary>
internal static class UserDataRemover
{
    /// <param name="includeContent">Also take the user's content — everything in
    /// <see cref="VellafenUserData.All"/>, not only what the uninstall always removes. The caller
    /// decides.</param>
    public static UserDataRemoval Remove(bool includeContent)
    {
        // Everything when asked for, otherwise only what the uninstall always takes.
        var artefacts = includeContent
            ? VellafenUserData.All
            : (IReadOnlyList<UserDataItem>)VellafenUserData.RemovedOnUninstall.ToList();

        var removed = 0;
        var freed = 0L;
        var failed = new List<string>();

        foreach (var artefact in artefacts)
        {
            try
            {
                var path = VellafenDataPaths.Of(artefact);

                // An artefact that is already gone is neither counted nor reported as a failure,
                // so a second run over a cleaned machine reports zero removed and nothing failed.
                var present = artefact.IsDirectory ? Directory.Exists(path) : File.Exists(path);
                if (!present) continue;

                // The size is taken before deleting, because afterwards there is nothing left to
                // measure. A size that cannot be read comes back as 0 and does not stop the
                // delete.
                var size = SizeOf(path, artefact.IsDirectory);

                if (artefact.IsDirectory)
                    Directory.Delete(path, recursive: true);
                else
                    File.Delete(path);

                // These are counted only once the delete has returned. A delete that throws adds
                // the artefact to the failures and leaves both totals untouched.
                removed++;
                freed += size;
            }
            catch (Exception ex)
            {
                // A file the running session still has open will not give up its name. Named, so
                // the report says which ones stayed.
                failed.Add(artefact.Name + " (" + ex.GetType().Name + ")");
            }
        }

        return new(removed, freed, failed);
    }

    private static long SizeOf(string path, bool isDirectory)
    {
        try
        {
            // For a directory, every file at any depth is summed. A single unreadable entry makes
            // the whole directory read as 0.
            if (!isDirectory) return new FileInfo(path).Length;

            return new DirectoryInfo(path)
                .EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(file => file.Length);
        }
        catch
        {
            // A size is for the readout; its absence costs nothing.
            return 0L;
        }
    }
}
