using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// File helpers for cache data kept under the profile folders.
/// </summary>
internal static class CacheFileIo
{
    /// <summary>The Vellafen machine profile under Roaming AppData.</summary>
    internal static string VellafenCacheDir(string subfolder) => VellafenFolders.Current.Roaming(subfolder);

    /// <summary>The Vellafen machine profile under Local AppData.</summary>
    internal static string VellafenLocalDataDir(string subfolder) => VellafenFolders.Current.Local(subfolder);

    /// <summary><c>true</c> for an isolated run (CI / test harness) whose folders are redirected.</summary>
    internal static bool IsIsolatedRun() => VellafenFolders.Current.IsRedirected;

    /// <summary>
    /// Lowercase hex, two digits per byte, always 64 characters.
    /// </summary>
    internal static string Sha256Hex(string input)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        var sb = new StringBuilder(capacity: 64);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Writes <paramref name="contents"/> to <paramref name="filePath"/> via a sibling <c>.tmp</c>
    /// file moved into place with overwrite. A crash mid-write leaves only the <c>.tmp</c> file
    /// on disk, so a reader never observes a partially-written snapshot. The ensure directory
    /// existed step makes the helper self-contained — callers do not need to pre-create the
    /// parent directory.
    /// </summary>
    internal static void WriteAtomic(string filePath, string contents)
    {
        // A bare file name has no directory part, and it is then written in the working directory.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // A fixed temp name, so two writers to one target share the same temp file.
        var tmp = filePath + ".tmp";
        File.WriteAllText(tmp, contents, Encoding.UTF8);
        // Overwrite lets the move replace an earlier snapshot instead of failing because the file
        // exists.
        File.Move(tmp, filePath, overwrite: true);
    }

    /// <summary>Best-effort delete that swallows IO errors so we never throw during teardown.</summary>
    internal static void TryDeleteSilently(string path)
    {
        // Any exception is swallowed, not only IO ones, including a missing file or a locked one.
        try { File.Delete(path); } catch { /* Never fail on cleanup. */ }
    }
}
