using Vellafen.Shared;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
///     Reserves the file names a capture writes its temporaries under.
/// </summary>
/// <remarks>
///     Every capture step writes and then deletes scratch PNGs. They belong under the app-scoped transient directory
///     returned by <see cref="VellafenFolders" />.
/// </remarks>
internal static class ScreenshotTempFiles {
    private const string CaptureFolderName = "screenshots";

    /// <summary>
    ///     Reserves a collision-safe PNG path. The caller writes the file and deletes it once uploaded.
    /// </summary>
    internal static string Reserve(string prefix) {
        var directory = CaptureRoot();
        // CreateDirectory does nothing when the directory already exists, so every reservation can
        // call it.
        Directory.CreateDirectory(directory);

        // A new GUID in "n" format (32 hex digits, no dashes) keeps two captures with the same
        // prefix from sharing a path.
        return Path.Combine(directory, ScreenshotDefaults.ImageFileName($"{prefix}_{Guid.NewGuid():n}"));
    }

    /// <summary>
    ///     Deletes a temporary, swallowing an I/O or access failure.
    /// </summary>
    internal static void TryDelete(string path) {
        try {
            // File.Delete does not throw for a missing file, so a second delete is harmless. Only
            // I/O and access failures are swallowed; any other exception still propagates.
            File.Delete(path);
        }
        catch (IOException) {
        }
        catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    ///     Every capture directory lives here - one place for the reservations to agree on.
    /// </summary>
    private static string CaptureRoot() => VellafenFolders.Current.Transient(CaptureFolderName);
}
