using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Version;

using Version = System.Version;

/// <summary>
/// Downloads the update bundle from the VELLAFEN backend, verifies it, and hands it to
/// Vellafen.UpdateLauncher.exe (a real exe in the install folder) with --sw-pid. The launcher
/// waits for SolidWorks to exit, installs the bundle, and starts SolidWorks again.
/// </summary>
public sealed class PluginUpdateService
{
    /// <summary>
    /// The stage folder is wiped and refilled on every apply, so nothing else may be kept under it.
    /// </summary>
    private const string LauncherStageFolder = "update-launcher";
    private const string ExitForUpdateLabel = "exit SolidWorks for the update";
    private const string ExitRequested = "SolidWorks asked to exit";
    private const string PartialSuffix = ".partial";

    private static readonly TimeSpan DefaultExitGrace = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan DefaultShutdownGrace = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Static and volatile: set from the shutdown callback and read after an await on another
    /// thread, with no lock around either.
    /// </summary>
    private static volatile bool _solidWorksExiting;

    private readonly InstallerTransfer _transfer;
    private readonly TimeProvider _clock;

    /// <summary>
    /// 0 or 1, changed only through Interlocked so two panels cannot start overlapping downloads.
    /// </summary>
    private int _downloadInProgress;
    /// <summary>
    /// Set to 1 by BeginApplyUpdate and released either on a failed start or by
    /// ExitSolidWorksOrAbandonAsync; a successful start leaves it held.
    /// </summary>
    private int _applyInProgress;
    private Process? _launcher;
    /// <summary>
    /// Set only after a hash match in this process, so a bundle left on disk by an earlier session
    /// cannot be applied without being hashed again.
    /// </summary>
    private string? _verifiedSha256;

    public PluginUpdateService()
        : this(InstallerDownload.FromAsync)
    {
    }

    /// <summary>
    /// Tests inject the transport and the clock. Production defaults live in
    /// <see cref="Vellafen.AddIn.Core.Api.InstallerDownload"/> and <see cref="TimeProvider.System"/>.
    /// </summary>
    internal PluginUpdateService(
        Func<string, long, CancellationToken, Task<HttpResponseMessage>> fetchInstaller,
        TimeProvider clock)
    {
        // Both dependencies are checked before the transfer is built, so a null fails at
        // construction rather than on the first download.
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _transfer = new InstallerTransfer(
            fetchInstaller ?? throw new ArgumentNullException(nameof(fetchInstaller)),
            RequireAllowedInstallerHost,
            _clock);
    }

    internal PluginUpdateService(
        Func<string, long, CancellationToken, Task<HttpResponseMessage>> fetchInstaller)
        : this(fetchInstaller, TimeProvider.System)
    {
    }

    /// <summary>True while a download is running, so the panel can show a progress screen instead of start over.</summary>
    public bool IsDownloadInProgress => Interlocked.CompareExchange(ref _downloadInProgress, 0, 0) == 1;

    /// <summary>
    /// Records that SolidWorks has begun shutting down, so the wait for it to exit is extended
    /// by <see cref="ShutdownGrace"/>.
    /// </summary>
    public static void MarkSolidWorksExiting()
    {
        _solidWorksExiting = true;
    }

    /// <summary>
    /// How long we wait for SolidWorks to shut itself down before reporting that it is still open.
    /// Environment-derived for the e2e tests, never tunable by the server.
    /// Default <b>120&#160;s</b>.
    /// </summary>
    public static TimeSpan ExitGrace =>
        EnvNumbers.PositiveSeconds("VELLAFEN_UPDATE_EXIT_GRACE_SECONDS", DefaultExitGrace);

    /// <summary>
    /// The extra grace once SolidWorks is seen to be exiting.
    /// An environment-derived test knob like <see cref="ExitGrace"/>, never the server's to set.
    /// Default <b>60&#160;s</b>.
    /// </summary>
    public static TimeSpan ShutdownGrace =>
        EnvNumbers.PositiveSeconds("VELLAFEN_UPDATE_SHUTDOWN_GRACE_SECONDS", DefaultShutdownGrace);

    /// <summary>
    /// Downloads the installer into the resume cache. Until the installer is on disk we will not
    /// send SolidWorks away. The caller passes the hash from the same offer it built the panel from,
    /// so the bytes are verified against exactly the release they were offered.
    /// </summary>
    /// <param name="installerUrl">Full URL (versioned, so the offer is immutable).</param>
    /// <param name="expectedSha256">Required: the same offer's hash. An installer is never trusted unverifiable.</param>
    public async Task<string> DownloadInstallerAsync(
        string installerUrl,
        string expectedSha256,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(installerUrl))
            throw new ArgumentException("Installer URL is required.", nameof(installerUrl));
        // Checked before the host and before the busy flag, so a bad offer never claims the
        // download slot.
        if (!InstallerDigest.IsSha256Hex(expectedSha256?.Trim()))
            throw new ArgumentException(
                "The server did not publish a valid SHA-256 for this installer, so it cannot be verified.",
                nameof(expectedSha256));
        RequireAllowedInstallerHost(installerUrl);

        // The flag is claimed after validation; from here every exit path must reach the finally
        // block that clears it.
        if (Interlocked.CompareExchange(ref _downloadInProgress, 1, 0) != 0)
            throw new InvalidOperationException("A download is already in progress.");

        // Named by the hash it is expected to be, so resuming is this same call after a dropped connection.
        var tempPath = PartialBundleFor(expectedSha256);
        var keepPartial = false;
        // Cleared first so a failure in this call cannot leave the hash of an earlier bundle
        // approved for BeginApplyUpdate.
        _verifiedSha256 = null;

        try
        {
            // The partial file and the bundle both live under this root, and it may not exist on a
            // first run.
            Directory.CreateDirectory(UpdatePaths.Root);

            // Already have this exact installer — say so instead of downloading it again.
            if (await Task.Run(() => TryReuseVerifiedBundle(expectedSha256, progress), cancellationToken)
                .ConfigureAwait(ConfigureAwaitOptions.ForceYielding))
                return UpdatePaths.Bundle;

            // Only one offer's bytes are useful to us: never accumulate them.
            DiscardPartialsExcept(tempPath);

            // Keep whatever arrives even if the stream dies: the next attempt asks for the rest.
            keepPartial = true;
            // True when the transfer continued an existing partial, which is the only case where a
            // hash mismatch earns a second try.
            var resumed = await _transfer
                .ToAsync(installerUrl, tempPath, resume: true, progress, cancellationToken)
                .ConfigureAwait(false);
            keepPartial = false;

            var actualSha256 = Sha256Hex.OfFile(tempPath);

            // A resumed download is a new HTTP response. If its bytes do not hash, never mix old
            // prefix bytes with whatever the server returned next — start the whole transfer again once.
            if (resumed && !Matches(actualSha256, expectedSha256))
            {
                Logger.Warn("PluginUpdateService: the resumed download does not hash; downloading it again from the start.");
                // Deleting first makes the second transfer start from byte zero even though resume
                // stays on; it does not loop, a second mismatch throws below.
                File.Delete(tempPath);
                await _transfer.ToAsync(installerUrl, tempPath, resume: true, progress, cancellationToken)
                    .ConfigureAwait(false);
                actualSha256 = Sha256Hex.OfFile(tempPath);
            }

            // Reached with either the first hash or the retried one; a mismatch leaves keepPartial
            // false, so the finally deletes the bad bytes.
            if (!Matches(actualSha256, expectedSha256))
            {
                throw new InvalidOperationException(
                    "Update integrity check failed: the downloaded installer does not match the expected " +
                    "signature. The download may be corrupt or tampered with. Please try again.");
            }

            Logger.Info("PluginUpdateService: installer SHA-256 verified against server hash.");

            // Whatever went wrong now, the download itself succeeded: keep it for a retry.
            keepPartial = true;
            await InstallerTransfer.MoveIntoPlaceAsync(tempPath, UpdatePaths.Bundle, cancellationToken)
                .ConfigureAwait(false);
            // Under Mono the launcher can start the bundle only with its execute bit; Windows has none (README).
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                File.SetUnixFileMode(UpdatePaths.Bundle, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Cleared after the move, so the partial path is now free; the finally skips cleanup
            // anyway because _verifiedSha256 is set next.
            keepPartial = false;

            _verifiedSha256 = actualSha256;
            return UpdatePaths.Bundle;
        }
        finally
        {
            // A paused or dropped download keeps its partial, so the next attempt resumes it.
            if (!keepPartial && _verifiedSha256 == null)
            {
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch (Exception cleanupErr)
                {
                    Logger.Warn($"PluginUpdateService: could not delete {tempPath} ({cleanupErr.Message}).");
                }
            }

            // Released last, after cleanup, so a new download cannot start while the old partial
            // is still being deleted.
            Interlocked.Exchange(ref _downloadInProgress, 0);
        }
    }

    /// <summary>
    /// The expected hash is trimmed and case is ignored, so "ABC…" from the server matches
    /// lowercase output from the hasher.
    /// </summary>
    private static bool Matches(string actualSha256, string expectedSha256) =>
        string.Equals(actualSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: hash "AB12…" gives "&lt;bundle&gt;.ab12….partial", so the same offer always resumes
    /// into the same file whatever its casing.
    /// </summary>
    private static string PartialBundleFor(string expectedSha256) =>
        UpdatePaths.Bundle + "." + expectedSha256.Trim().ToLowerInvariant() + PartialSuffix;

    private static void DiscardPartialsExcept(string kept)
    {
        // Only files ending ".partial" directly in the root are touched; the verified bundle and
        // the ledger are kept.
        foreach (var leftover in Directory.EnumerateFiles(UpdatePaths.Root, "*" + PartialSuffix))
        {
            if (string.Equals(leftover, kept, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                File.Delete(leftover);
            }
            catch (Exception err)
            {
                Logger.Warn($"PluginUpdateService: could not delete {leftover} ({err.Message}).");
            }
        }
    }

    /// <summary>
    /// Refuses before any I/O unless <see cref="InstallerUrlPolicy"/> allows the installer URL.
    /// </summary>
    private static void RequireAllowedInstallerHost(string url)
    {
        if (!InstallerUrlPolicy.IsAllowed(url, out var blockedBecause))
            throw new InvalidOperationException("Refusing to download update — " + blockedBecause + ".");
    }

    /// <summary>
    /// True when the exact installer already sits in the cache (an earlier run).
    /// Reusing it skips a re-download and any failure mode on the way.
    /// </summary>
    private bool TryReuseVerifiedBundle(string expectedSha256, IProgress<DownloadProgress>? progress)
    {
        // A missing cache is the normal first-run case and is not logged.
        if (!File.Exists(UpdatePaths.Bundle))
            return false;

        long length;
        string hash;
        try
        {
            // Any read or hash failure falls back to a fresh download instead of failing the call.
            length = new FileInfo(UpdatePaths.Bundle).Length;
            hash = Sha256Hex.OfFile(UpdatePaths.Bundle);
        }
        catch (Exception err)
        {
            Logger.Warn($"PluginUpdateService: could not hash the cached installer ({err.Message}); downloading again.");
            return false;
        }

        if (!Matches(hash, expectedSha256))
            return false;

        // Reuse counts as verification in this session, so BeginApplyUpdate accepts the cached
        // bundle.
        _verifiedSha256 = hash;
        // A reused file reports itself as complete, e.g. 5 000 000 of 5 000 000 bytes, so the
        // panel shows 100 %.
        progress?.Report(new DownloadProgress(length, length));
        Logger.Info("PluginUpdateService: reusing the already-downloaded installer (SHA-256 matches the server hash).");
        return true;
    }

    /// <summary>
    /// Starts Vellafen.UpdateLauncher.exe (real console app), which waits for SolidWorks to exit, installs,
    /// and relaunches SolidWorks.
    /// </summary>
    public void BeginApplyUpdate(SldWorks swApp, Version targetVersion)
    {
        if (targetVersion is null)
            throw new ArgumentNullException(nameof(targetVersion));

        if (Interlocked.CompareExchange(ref _applyInProgress, 1, 0) != 0)
            throw new InvalidOperationException("Update is already being applied.");

        try
        {
            // A second attempt replaces the launcher from a previous one rather than competing for the same bundle.
            StopLauncher();

            if (!File.Exists(UpdatePaths.Bundle))
                throw new FileNotFoundException("Installer has not been downloaded yet.", UpdatePaths.Bundle);

            // Only a bundle verified in this session is handed to the launcher, together with its hash.
            var expectedSha256 = _verifiedSha256;
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                throw new InvalidOperationException(
                    "The downloaded installer was not verified in this session. Please download the update again.");
            }

            var launcher = ResolveUpdateLauncherPath();
            if (string.IsNullOrEmpty(launcher) || !File.Exists(launcher))
            {
                throw new FileNotFoundException(
                    "Vellafen.UpdateLauncher.exe was not found next to the add-in. Reinstall VELLAFEN or run the bundle manually.",
                    launcher ?? "Vellafen.UpdateLauncher.exe");
            }

            // Run a staged copy, so the install folder the launcher updates holds none of its running files.
            var runsFrom = StageLauncherInTemp(launcher) ?? launcher;

            // The add-in runs inside SolidWorks, so this process id is the one the launcher waits
            // to exit.
            var swPid = Process.GetCurrentProcess().Id;
            var swExe = ResolveSolidWorksExecutable(swApp);
            // Local time stamps the log name, e.g. update_20240131_142500.log; two applies within
            // one second share a name.
            var logPath = Path.Combine(UpdatePaths.Logs, FormattableString.Invariant($"update_{DateTime.Now:yyyyMMdd_HHmmss}.log"));

            // Arguments go through ArgumentList, which quotes each element exactly once.
            var psi = new ProcessStartInfo
            {
                FileName = runsFrom,
                UseShellExecute = true,
                CreateNoWindow = true,
                ArgumentList =
                {
                    "--bundle", UpdatePaths.Bundle,
                    "--sw-pid", swPid.ToString(),
                    "--sw-exe", swExe,
                    "--log", logPath,
                    "--sha256", expectedSha256,
                    "--expected-version", targetVersion.ToString(),
                    "--install-dir",
                },
            };

            // Point the launcher at its real home, not wherever the copy happens to execute from.
            psi.ArgumentList.Add(Path.GetDirectoryName(launcher) ?? "");

            Logger.Info($"PluginUpdateService: starting launcher: {runsFrom} --bundle \"{UpdatePaths.Bundle}\" --sw-pid {swPid}");

            // Recorded before the launch, not after it: a launcher that dies between those two
            // statements must still count as an attempt.
            UpdateAttemptLedger.RecordAttempt(targetVersion);

            // With UseShellExecute the start may go through an elevation prompt; a null process is
            // treated as a refused start.
            var proc = Process.Start(psi);
            if (proc is null)
                throw new InvalidOperationException("Failed to start Vellafen.UpdateLauncher (UAC cancelled?).");

            _launcher = proc;
            Logger.Info($"PluginUpdateService: launcher pid={proc.Id}, target={targetVersion}");
        }
        catch
        {
            // Only failures release the apply flag; after a successful start it stays set until
            // the exit wait decides.
            Interlocked.Exchange(ref _applyInProgress, 0);
            throw;
        }
    }

    private static void RequestSolidWorksExit(ISldWorks swApp)
    {
        Logger.Info("PluginUpdateService: requesting SolidWorks ExitApp");
        swApp.ExitApp();
    }

    /// <summary>
    /// Asks SolidWorks to exit on its own thread through the settled gate, then waits to see
    /// whether it did rather than trusting the call.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the apply was abandoned — the pane shows an error — and
    /// <see langword="false"/> otherwise.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="swApp"/> or <paramref name="solidWorksThread"/> is null.</exception>
    public async Task<bool> ExitSolidWorksOrAbandonAsync(ISldWorks swApp, ISolidWorksThreadDispatcher solidWorksThread)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        ArgumentNullException.ThrowIfNull(solidWorksThread);

        var exit = solidWorksThread.PostWhenSettled(
            ExitForUpdateLabel,
            () =>
            {
                RequestSolidWorksExit(swApp);
                return ExitRequested;
            });

        var abandonedBecause = await WhySolidWorksIsStillOpenAsync(exit).ConfigureAwait(false);

        // The apply may have been released while we waited — then there is nothing to abandon.
        if (Interlocked.CompareExchange(ref _applyInProgress, 0, 1) != 1)
            return false;

        Logger.Warn(
            $"PluginUpdateService: {abandonedBecause} — releasing the pane. The launcher is left running:"
            + " it waits far longer than this grace by design.");
        return true;
    }

    /// <summary>
    /// Waits out the exit grace and says why SolidWorks is still open: either <c>ExitApp</c> never
    /// ran and is withdrawn, or this add-in is still executing after it.
    /// </summary>
    private async Task<string> WhySolidWorksIsStillOpenAsync(SolidWorksSettledGate.SettledWork exit)
    {
        var waited = ExitGrace;
        await Task.Delay(waited, _clock).ConfigureAwait(false);

        // Withdrawing succeeds only when the queued ExitApp has not run yet, so ExitApp never runs
        // after the pane gives up.
        if (exit.TryWithdraw())
            return $"SolidWorks did not settle within {waited.TotalSeconds:F0}s, so ExitApp never ran and is withdrawn";

        // Example with defaults: 120 s plus 60 s once shutdown has begun, reported as 180 s.
        if (_solidWorksExiting)
        {
            await Task.Delay(ShutdownGrace, _clock).ConfigureAwait(false);
            waited += ShutdownGrace;
        }

        return $"this add-in is still executing {waited.TotalSeconds:F0}s after ExitApp, so SolidWorks has not exited yet";
    }

    private void StopLauncher()
    {
        var launcher = _launcher;
        // Cleared before the kill attempt, so a launcher that cannot be stopped is still forgotten
        // and disposed.
        _launcher = null;
        if (launcher is null)
            return;

        try
        {
            if (!launcher.HasExited)
            {
                Logger.Warn($"PluginUpdateService: stopping the launcher from the previous attempt (pid={launcher.Id}).");
                launcher.Kill(entireProcessTree: true);
            }
        }
        catch (Exception err)
        {
            Logger.Warn($"PluginUpdateService: could not stop the previous launcher ({err.Message}).");
        }
        finally
        {
            launcher.Dispose();
        }
    }

    public static string ResolveUpdateLauncherPath()
    {
        // The launcher ships next to this assembly.
        var installDir = Path.GetDirectoryName(typeof(PluginUpdateService).Assembly.Location);
        if (string.IsNullOrEmpty(installDir))
            return "";

        var path = Path.Combine(installDir, "Vellafen.UpdateLauncher.exe");
        // An empty string, never null, means not found; BeginApplyUpdate treats both the same way.
        return File.Exists(path) ? path : "";
    }

    /// <summary>
    /// Copies the launcher out of the install folder so it can run during the very apply it performs.
    /// Returns the staged path, or <c>null</c> when staging failed and the caller should run in place.
    /// </summary>
    private static string? StageLauncherInTemp(string installedLauncherPath)
    {
        try
        {
            var sourceDir = Path.GetDirectoryName(installedLauncherPath);
            if (string.IsNullOrEmpty(sourceDir))
                return null;

            var stageDir = CacheFileIo.VellafenLocalDataDir(LauncherStageFolder);

            // Copies from a previous run are removed first, so the stage holds only this one.
            try
            {
                if (Directory.Exists(stageDir))
                    Directory.Delete(stageDir, recursive: true);
            }
            catch
            {
                // A previous launcher may still have one of its own files open.
            }

            Directory.CreateDirectory(stageDir);

            // Missing files are skipped; only the exe decides whether staging succeeded. On net48 the
            // launcher loads the assemblies it references from beside it: those found here, and theirs,
            // are staged with it.
            var pending = new Queue<string>(["Vellafen.UpdateLauncher.exe", "Vellafen.UpdateLauncher.exe.config"]);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0)
            {
                var file = pending.Dequeue();
                var source = Path.Combine(sourceDir, file);
                if (!seen.Add(file) || !File.Exists(source))
                    continue;

                File.Copy(source, Path.Combine(stageDir, file), overwrite: true);
                if (file.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var reference in System.Reflection.Assembly.ReflectionOnlyLoadFrom(source).GetReferencedAssemblies())
                    pending.Enqueue(reference.Name + ".dll");
            }

            var staged = Path.Combine(stageDir, "Vellafen.UpdateLauncher.exe");
            if (!File.Exists(staged))
                return null;

            Logger.Info($"PluginUpdateService: staged launcher to {staged}");
            return staged;
        }
        catch (Exception err)
        {
            Logger.Warn($"PluginUpdateService: launcher staging failed ({err.Message}); running in place.");
            return null;
        }
    }

    public static string ResolveSolidWorksExecutable(SldWorks? swApp)
    {
        try
        {
            var fromApi = swApp?.GetExecutablePath();
            if (!string.IsNullOrWhiteSpace(fromApi) && File.Exists(fromApi))
                return fromApi;
        }
        catch (Exception err)
        {
            Logger.Warn($"PluginUpdateService: GetExecutablePath failed: {err.Message}");
        }

        // Newest release first, so the first installed year wins when several are present; each
        // registry failure just moves to the next year.
        foreach (var year in new[] { "2026", "2025", "2024", "2023", "2022", "2021", "2020" })
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    $@"SOFTWARE\SolidWorks\SOLIDWORKS {year}\Setup");
                if (key?.GetValue("SolidWorks Folder") is not string folder || string.IsNullOrWhiteSpace(folder))
                    continue;

                var candidate = Path.Combine(folder.TrimEnd('\\'), "SLDWORKS.exe");
                if (File.Exists(candidate))
                    return candidate;
            }
            catch
            {
            }
        }

        // Returned without checking it exists, as the last resort after the API and the registry.
        return @"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\SLDWORKS.exe";
    }
}

/// <summary>
/// Download progress, whether or not the server stated a length.
/// </summary>
public readonly struct DownloadProgress
{
    public DownloadProgress(long bytesReceived, long? totalBytes)
    {
        BytesReceived = bytesReceived;
        TotalBytes = totalBytes;
    }

    /// <summary>Cumulative bytes of the installer written to disk so far.</summary>
    public long BytesReceived { get; }

    /// <summary>Total bytes, when the response declared a length.</summary>
    public long? TotalBytes { get; }

    /// <summary>0–100 when the length is known; <c>null</c> when it was not — never a fabricated 100.</summary>
    public int? Percent
    {
        get
        {
            // A missing, zero or negative length yields null rather than dividing by it.
            if (TotalBytes is null or <= 0)
                return null;
            // Capped at 100 for a stream that runs past the declared length; e.g. 750 of 1000
            // bytes gives 75.
            return (int)Math.Min(100L, BytesReceived * 100 / TotalBytes.Value);
        }
    }
}
