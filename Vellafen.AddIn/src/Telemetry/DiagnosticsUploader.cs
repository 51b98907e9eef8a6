using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Version;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Telemetry;

// Self-service diagnostics. When a user reports "it doesn't work", the useful evidence is the
// update, crash and install logs. This uploads those logs over the user's own authenticated
// session, so support starts with the evidence instead of a request for it.
//
// Runs once per session, on a thread, a delay after startup — and never presents anything to
// the user except the fact that it happened.
internal static class DiagnosticsUploader
{
    private const string EndpointPath = "/api/v1/diagnostics";

    // Per-file and total caps, so one verbose file can't make the upload enormous and a user's
    // archive of old logs can't either. The TAIL is what's kept — the failure is at the end.
    private const int PerFileCapBytes = 256 * 1024;   // 256 KB per file
    private const int TotalCapBytes = 2 * 1024 * 1024; // 2 MB across the whole bundle

    // Don't send a file last written longer ago than this, and don't re-upload a file we
    // already sent (tracked by path+length+mtime).
    private const int MaxFileAgeDays = 14;

    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    private static int _started;
    private static CancellationTokenSource? _stop;

    private static string LogsDir => UpdatePaths.Logs;

    // Send-state file kept in the logs folder.
    private static string MarkerPath => Path.Combine(LogsDir, ".diag-uploaded.json");

    // The per-user MSI trace, so a user reporting a failed install also sends the file that
    // explains it.
    private static string InstallLogPath => InstallDiagnostics.MsiTraceLogPath;

    public static void ScheduleStartupUpload()
    {
        // Exchange makes this idempotent: only the first call in a process schedules anything,
        // later calls return at once, even after Stop.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        var stop = new CancellationTokenSource();
        _stop = stop;

        // The token passed here keeps the task from starting at all if Stop ran first; the try
        // below covers cancellation during the delay or the upload.
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellable wait so the uploader is never on the startup path.
                await Task.Delay(StartupDelay, stop.Token).ConfigureAwait(false);
                await UploadPendingAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The session ended during the grace period. The marker is untouched, so the
                // next session sends this bundle whole.
                Logger.Debug("DiagnosticsUploader: the session ended before the bundle was sent; it is kept for the next one.");
            }
            catch (Exception ex)
            {
                // Any failure here is swallowed to a debug line; the marker stays unsaved, so the
                // next session retries the same files.
                Logger.Debug("DiagnosticsUploader: startup upload skipped: " + ex.Message);
            }
        }, stop.Token);
    }

    public static void Stop()
    {
        // Exchange to null makes Stop safe to call twice or concurrently: only one caller cancels
        // and disposes the source.
        CancellationTokenSource? stop = Interlocked.Exchange(ref _stop, null);
        if (stop == null)
        {
            return;
        }
        stop.Cancel();
        stop.Dispose();
    }

    private static async Task UploadPendingAsync(CancellationToken cancellationToken)
    {
        string baseUrl = VellafenApiBase.TryGetBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return; // dev build with no backend configured
        }

        JObject marker = LoadMarker();
        List<Candidate> candidates = CollectCandidates(marker);
        if (candidates.Count == 0)
        {
            return;
        }

        // The payload carries the running version, the machine name, and each file's scrubbed
        // tail, truncation flag and its last write time in round-trip "o" format.
        var root = new JObject
        {
            ["pluginVersion"] = VersionCheckService.RunningVersion.ToString(),
            ["machine"] = SafeMachineName(),
            ["files"] = new JArray(candidates.Select(c => new JObject
            {
                ["name"] = c.Name,
                ["content"] = c.Content,
                ["truncated"] = c.Truncated,
                ["lastWriteUtc"] = c.LastWriteUtc.ToString("o", CultureInfo.InvariantCulture)
            }))
        };

        string body = root.ToString(Formatting.None);

        using HttpResponseMessage? response = await VellafenApiClient.SendAuthedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + EndpointPath)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            },
            cancellationToken,
            VellafenApiTimeouts.Background).ConfigureAwait(false);

        if (response == null)
        {
            // Not signed in yet, or no network. Leave the marker untouched so the next session
            // sends exactly the same bundle — with anything newer in it.
            Logger.Debug("DiagnosticsUploader: not signed in — diagnostics kept locally for a later session.");
            return;
        }

        if (!response.IsSuccessStatusCode)
        {
            // Leave the marker untouched; the next session tries again.
            Logger.Debug($"DiagnosticsUploader: upload returned {(int)response.StatusCode}; will retry next session.");
            return;
        }

        // The marker is written only after a success status, so a failed or refused upload is
        // never recorded as sent.
        foreach (Candidate c in candidates)
        {
            // Record the length and mtime the file had when it was picked, so an unchanged
            // file is skipped next time.
            marker[c.MarkerKey] = new JObject
            {
                ["len"] = c.SourceLength,
                ["mtime"] = c.LastWriteUtc.Ticks
            };
        }
        SaveMarker(marker);
        Logger.Info($"DiagnosticsUploader: uploaded {candidates.Count} diagnostic file(s).");
    }

    /// <summary>
    /// Picks the files worth sending, newest first, bounded by per-file and total caps, and skips
    /// anything already uploaded unchanged. Returns an empty list when there is nothing new.
    /// </summary>
    internal static List<Candidate> CollectCandidates(JObject marker)
    {
        var candidates = new List<Candidate>();
        long totalBytes = 0;
        // With MaxFileAgeDays = 14, a file last written 15 days ago is dropped even if it was
        // never sent.
        DateTime cutoff = DateTime.UtcNow.AddDays(-MaxFileAgeDays);

        var paths = new List<string>();
        try
        {
            // Update logs and crash reports from the logs folder.
            if (Directory.Exists(LogsDir))
            {
                paths.AddRange(Directory.GetFiles(LogsDir, "update_*.log"));
                paths.AddRange(Directory.GetFiles(LogsDir, "crash_*.txt"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn("[Diagnostics] the log folder could not be listed, so the bundle omits update and crash logs: "
                        + ex.GetType().Name);
        }

        if (File.Exists(InstallLogPath))
        {
            paths.Add(InstallLogPath);
        }

        // Files whose timestamp can't be read get DateTime.MinValue, so they fall before the
        // cutoff and are left out.
        foreach (FileInfo fi in paths.Select(p => new FileInfo(p))
                     .Where(fi => SafeLastWriteUtc(fi) >= cutoff)
                     .OrderByDescending(SafeLastWriteUtc))
        {
            try
            {
                DateTime mtime = fi.LastWriteTimeUtc;
                // The key is the lower-cased full path, so the same file reached with different
                // casing matches one marker entry.
                string markerKey = fi.FullName.ToLowerInvariant();

                if (marker[markerKey] is JObject m
                    && m.Value<long?>("len") == fi.Length
                    && m.Value<long?>("mtime") == mtime.Ticks)
                {
                    // Already sent this exact file. Logs are append-only, so a changed length
                    // means there is genuinely something new to send.
                    continue;
                }

                // The cap is checked before each read, so the last file added can overshoot: at
                // 1.9 MB, a 256 KB tail still goes in and the total becomes 2.156 MB. Counts are
                // chars, not bytes.
                if (totalBytes >= TotalCapBytes)
                {
                    break; // newest files already filled the budget
                }

                var (content, truncated) = ReadTail(fi.FullName, PerFileCapBytes);
                // An empty file produces no candidate and no marker entry, so it is looked at
                // again next session.
                if (content.Length == 0)
                {
                    continue;
                }

                totalBytes += content.Length;
                candidates.Add(new Candidate
                {
                    MarkerKey = markerKey,
                    Name = fi.Name,
                    Content = content,
                    Truncated = truncated,
                    SourceLength = fi.Length,
                    LastWriteUtc = mtime
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One busy or unreadable file must not cost the rest of the bundle.
                Logger.Warn("[Diagnostics] a bundle member was unreadable and is missing from the upload: " + ex.GetType().Name);
            }
        }

        return candidates;
    }

    /// <summary>
    /// Reads at most the last <paramref name="capBytes"/> of a file as text, so a verbose log
    /// neither blows the size budget nor sends the user's whole history. The TAIL is the part a
    /// support engineer needs — the failure is what happened most recently.
    /// </summary>
    private static (string Text, bool Truncated) ReadTail(string path, int capBytes)
    {
        using FileStream fs = SharedFileRead.Open(path);
        // A 1 MB log with the 256 KB cap is read from 768 KB on; seeking by bytes can land
        // mid-character, so the first decoded character may be garbled.
        bool truncated = fs.Length > capBytes;
        if (truncated)
        {
            fs.Seek(-capBytes, SeekOrigin.End);
        }

        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string text = reader.ReadToEnd();
        string content = DiagnosticsRedaction.Redact(text);
        // The marker goes in front only when bytes were dropped, so support can tell a partial
        // file from a whole one.
        return (truncated ? "...[tail]\n" + content : content, truncated);
    }

    // Last-uploaded marker, kept beside the logs: it's this client's send-state, not a log.

    private static JObject LoadMarker()
    {
        try
        {
            if (File.Exists(MarkerPath))
            {
                // The marker maps lower-cased paths to {len, mtime ticks}; parsing failure is
                // caught and treated as an empty map.
                return JObject.Parse(File.ReadAllText(MarkerPath, Encoding.UTF8));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt marker costs at most one re-send of what the previous bundle carried,
            // but it should not pass as silence.
            Logger.Warn("[Diagnostics] the upload marker was unreadable, so this bundle re-sends what the last one did: "
                        + ex.GetType().Name);
        }

        // An empty marker means every file in range counts as unsent.
        return new JObject();
    }

    private static void SaveMarker(JObject marker)
    {
        try
        {
            Directory.CreateDirectory(LogsDir);
            File.WriteAllText(MarkerPath, marker.ToString(Formatting.None), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leaving the marker unwritten costs at most one re-send of this bundle next session,
            // but it must not pass as silence.
            Logger.Warn("[Diagnostics] the upload marker was not written, so the next bundle re-sends this one: "
                        + ex.GetType().Name);
        }
    }

    private static DateTime SafeLastWriteUtc(FileInfo fi)
    {
        // A catch-all keeps a file that vanished or is locked from breaking the sort and filter in
        // CollectCandidates.
        try { return fi.LastWriteTimeUtc; } catch { return DateTime.MinValue; }
    }

    private static string SafeMachineName()
    {
        try { return Environment.MachineName; } catch { return "unknown"; }
    }

    internal sealed class Candidate
    {
        public string MarkerKey = "";
        public string Name = "";
        public string Content = "";
        public bool Truncated;
        public long SourceLength;
        public DateTime LastWriteUtc;
    }
}
