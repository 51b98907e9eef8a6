using System;
using System.IO;
using System.Reflection;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Registry;

/// <summary>
/// Fingerprint of on-disk inputs that feed the prompt surfaces but are invisible to
/// <see cref="RegistryVersion.GetCurrentVersion"/>: the per-version SolidWorks API JSON under
/// <c>Core/Registry/SolidWorksAPI/**/*.json</c> and the policy prose under
/// <c>Core/Registry/Templates/**/*.md</c>, so a correction to any of them can redraw an open
/// conversation without a process restart.
/// </summary>
/// <remarks>
/// The fingerprint hashes file paths and last-write times; it is rescanned at most once per
/// refresh interval.
/// </remarks>
public static class RegistryFilesystemFingerprint
{
    /// <summary>
    /// The shortest time between two scans; reads in between return the cached fingerprint.
    /// </summary>
    private static readonly TimeSpan MinRefreshInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The value hashed for a registry file the scan found but could not read, so a skipped file
    /// still changes the fingerprint.
    /// </summary>
    private const string UnreadableEntry = "registry-entry-unreadable";

    private static readonly object Lock = new();

    private static DateTime _lastScanUtc = DateTime.MinValue;

    private static long _cachedFingerprint;

    /// <summary>
    /// The latest reading of the registry on disk. Returns zero when the assembly directory cannot
    /// be found or the scan fails. Within ten seconds of the last scan the cached reading is returned.
    /// </summary>
    public static long Current
    {
        get
        {
            lock (Lock)
            {
                var now = DateTime.UtcNow;
                // Scans are at least ten seconds apart; at startup _lastScanUtc is MinValue, so
                // the first read always scans.
                if (now - _lastScanUtc < MinRefreshInterval)
                    return _cachedFingerprint;
                _lastScanUtc = now;

                // The scan runs under the lock, so concurrent readers wait for it instead of
                // starting their own.
                _cachedFingerprint = ComputeUnlocked();
                return _cachedFingerprint;
            }
        }
    }

    /// <summary>Resets the cache (used by tests to observe a scan the moment a file changes).</summary>
    public static void ResetCacheForTests()
    {
        lock (Lock)
        {
            _lastScanUtc = DateTime.MinValue;
            _cachedFingerprint = 0;
        }
    }

    private static long ComputeUnlocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Zero doubles as the failure value, so a failed scan compares equal to another failed
            // scan and triggers no redraw.
            if (string.IsNullOrEmpty(dir)) return 0;

            var registryDir = Path.Combine(dir, "Core", "Registry");
            var apiDir = Path.Combine(registryDir, "SolidWorksAPI");
            var tmplDir = Path.Combine(registryDir, "Templates");

            // HashCode is seeded per process, so fingerprints are only comparable within one run
            // and must not be persisted.
            var hash = new HashCode();
            AccumulateTree(ref hash, apiDir, "*.json");
            AccumulateTree(ref hash, tmplDir, "*.md");

            return hash.ToHashCode();
        }
        catch (Exception ex)
        {
            try { Logger.Debug("RegistryFilesystemFingerprint: scan failed: " + ex.Message); } catch { }
            return 0;
        }
    }

    private static void AccumulateTree(ref HashCode hash, string root, string pattern)
    {
        if (!Directory.Exists(root)) return;
        try
        {
            // Enumeration order feeds the hash, so the same files listed in another order could
            // give a different fingerprint.
            var files = Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories);
            foreach (var file in files)
            {
                // Files under an "archive" folder are left out of the fingerprint.
                if (file.IndexOf(
                        $"{Path.DirectorySeparatorChar}archive{Path.DirectorySeparatorChar}",
                        StringComparison.OrdinalIgnoreCase) >= 0) continue;
                try
                {
                    long lastWrite = File.GetLastWriteTimeUtc(file).Ticks;
                    // Paths hash case-insensitively, so a case-only rename does not change the
                    // fingerprint, but a new write time does.
                    hash.Add(StringComparer.OrdinalIgnoreCase.GetHashCode(file));
                    hash.Add(lastWrite);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable file is counted into the hash rather than skipped silently.
                    hash.Add(UnreadableEntry);
                    Logger.Debug("RegistryFilesystemFingerprint: '" + file + "' is unreadable, so " +
                                 "the fingerprint records that rather than skipping it: " + ex.GetType().Name);
                }
            }
        }
        catch
        {
            // Transient enumeration issues are tolerated: the fingerprint is a redraw signal,
            // not a correctness-critical input.
        }
    }
}
