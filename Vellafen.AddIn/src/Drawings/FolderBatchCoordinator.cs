/*
 * Derives a display name for a folder and turns a list of model paths into batch items, each
 * created with false and no configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Batch Create's planning support: naming the folder and building the
/// queue of models it will carry out.
/// </summary>
public static class FolderBatchCoordinator
{
    public static string? NameOf(string? folderPath)
    {
        return folderPath is { } path ? Named(path) : null;
    }

    static string Named(string folderPath)
    {
        // Trailing separators are trimmed first, so "/parts/" yields "parts" rather than an empty
        // name.
        var name = Path.GetFileName(
            folderPath.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        // A path of only separators, such as "/", trims to an empty string and has no leaf, so the
        // path itself is returned.
        return name is { Length: > 0 } leaf
            && !string.IsNullOrWhiteSpace(leaf)
                ? leaf
                : folderPath;
    }

    internal static IReadOnlyList<BatchItem> QueueOf(
        IReadOnlyList<string> modelPaths)
    {
        ArgumentNullException.ThrowIfNull(modelPaths);

        // Blank or whitespace paths are dropped, while the order and any duplicates of the rest
        // are kept.
        return modelPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => new BatchItem(p, false, Configuration: null))
            .ToList();
    }
}
