/*
 * Runs an add-in update outside SolidWorks in one of two modes, chosen by the arguments. Without
 * --replace-bundle, it shows a progress window and drives RunUpdateAsync: wait for SolidWorks to
 * exit, check the bundle's SHA-256 and hold the file open, then wait for Windows Installer to be
 * idle. It then either runs the bundle elevated or, when the target does not outrank the installed
 * build, reruns this executable elevated with --replace-bundle. That elevated run keeps a copy of
 * the installed bundle, removes it, installs the new one and rolls back on failure, reporting the
 * state it left through exit codes 41 to 43. Both modes log through one static writer opened by
 * OpenLog.
 */
using System.Diagnostics;

using System.Runtime.InteropServices;

using System.Security.Cryptography;

using System.Text.Json;

using Vellafen.Shared;

using Vellafen.UpdateLauncher;

namespace Vellafen.UpdateLauncher;

internal static class Program
{
    private const int SuccessExitCode = 0;
    /// <summary>
    /// Also returned when the bundle file is missing, not only for bad arguments.
    /// </summary>
    private const int ErrorInvalidArgs = 2;
    /// <summary>
    /// The generic failure code the interactive mode returns from every other failed path.
    /// </summary>
    private const int ErrorInstallFailed = 3;
    /// <summary>
    /// The outcome string that marks success. Any other outcome makes the result file carry the
    /// install log tail.
    /// </summary>
    private const string InstalledOutcome = "installed";
    // Exit codes from a `--replace-bundle` run, which is the half of the update
    // that needs rights. The non-elevated launcher reads them to tell the
    // user which of the three states the machine was left in — and it can only
    // do that honestly if the code means what it says.
    private const int ReplaceRemoveFailed = 41;   // installed build untouched, nothing changed
    private const int ReplaceRolledBack = 42;     // rolled back to the build you were already on
    private const int ReplaceLeftNothingInstalled = 43; // removed and could not even put it back
    // Copy of the installed bundle kept while a replace is in flight, so a
    // failed one can be rolled back.
    private const string PreviousBundleFileName = "previous-bundle.exe";
    // ERROR_CANCELLED; UseShellExecute surfaces a denied UAC prompt as this.
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// IsInstallSuccess looks codes up here. Anything else counts as failure, including -1 from a
    /// bundle that did not start.
    /// </summary>
    private static readonly int[] InstallerSuccessExitCodes =
    {
        0,      // generic success
        3010,   // success, reboot required
        1641,   // installer initiated a restart; app update is still good
    };

    private static readonly LauncherText Text = LauncherText.English;

    /// <summary>
    /// Shared by every Log call. OpenLog sets it, and its LogDisposer closes it and sets it back to
    /// null, so Log writes nothing before OpenLog or after disposal.
    /// </summary>
    private static StreamWriter? _log;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// Style flags ORed into MessageBoxW's type: one OK button, a warning icon, and the box kept
    /// above other windows. The boxes are shown with no owner window.
    /// </summary>
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONWARNING = 0x00000030;
    private const uint MB_TOPMOST = 0x00040000;

    [STAThread]
    public static int Main(string[] args)
    {
        // Parse returns null when --bundle is missing or the pid is absent or not positive. Usage
        // is then shown, and the launcher exits with 2 before any log is opened.
        var options = LauncherOptions.Parse(args);
        if (options is null)
        {
            MessageBoxW(IntPtr.Zero, LauncherOptions.Usage, "VELLAFEN Update", MB_OK | MB_ICONWARNING | MB_TOPMOST);
            return ErrorInvalidArgs;
        }

        // Re-entered elevated by RunElevatedReplaceAsync. No window, no UI loop — it is
        // a one-file operation, and starting WinForms here would only add risk.
        if (!string.IsNullOrWhiteSpace(options.ReplaceBundlePath))
        {
            // The elevated mode returns its own codes (0, 41, 42 or 43) before any WinForms setup.
            return ReplaceInstalledBuildElevated(options);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The Shown handler is the only writer, so this stays ErrorInstallFailed unless
        // RunUpdateAsync completes.
        int exitCode = ErrorInstallFailed;
        using var progress = new UpdateProgressForm(Text);
        // Work starts only once the window is on screen. ConfigureAwait(true) keeps each
        // continuation on the UI thread, where the progress form's calls are made.
        progress.Shown += async (_, _) =>
        {
            try
            {
                exitCode = await RunUpdateAsync(options, progress).ConfigureAwait(true);
            }
            finally
            {
                // The final stage stays readable for 1.5 s on success and 3 s otherwise. Closing
                // the form then ends Application.Run, and Main returns exitCode.
                await Task.Delay(exitCode == SuccessExitCode ? 1500 : 3000)
                    .ConfigureAwait(true);
                // The user may already have closed the window, and a disposed form must not be
                // closed again.
                if (!progress.IsDisposed)
                {
                    progress.Close();
                }
            }
        };
        Application.Run(progress);
        return exitCode;
    }

    /// <summary>
    /// Removal and the install, in one elevated process. Windows refuses to
    /// install over a build it treats as newer, so the installed build has to
    /// go first; if the install then fails, the previous build is put back.
    /// </summary>
    private static int ReplaceInstalledBuildElevated(LauncherOptions options)
    {
        // This mode skips RunUpdateAsync, so it opens its own log. When the parent passed its
        // --log path, both processes append to the same file.
        using var log = OpenLog(options.LogFilePath);
        // Non-null here because Main takes this branch only when --replace-bundle was given a
        // non-blank value.
        var installedBundle = options.ReplaceBundlePath!;
        Log($"Replace (elevated, pid={Environment.ProcessId}): " +
            $"removing {installedBundle}, installing {options.BundlePath}");

        // The bundle is hashed here again and held open (read-only sharing) until
        // the install has run, so the file that runs is the file that was hashed.
        FileStream? heldBundle = null;
        // Without --sha256 the bundle is neither hashed nor held open.
        if (!string.IsNullOrWhiteSpace(options.ExpectedSha256))
        {
            heldBundle = OpenMatchingBundle(options.BundlePath, options.ExpectedSha256);
            if (heldBundle is null)
            {
                Log("Replace: the bundle did not match its SHA-256, so nothing was removed.");
                // A mismatch returns 41 before the installed build is touched, which is exactly
                // what 41 tells the parent.
                return ReplaceRemoveFailed;
            }
        }

        // Disposing a null stream through using is allowed. The stream is released only when the
        // method returns, after the install and any rollback.
        using var heldBundleScope = heldBundle;

        // Resolved BEFORE the remove, from the same file the remove removes: once
        // it is gone this build cannot be put back at all.
        var previous = KeepACopyToRollBackTo(installedBundle);

        // The remove runs even when no rollback copy was kept; a failed install then ends in 43.
        var removeCode = RunBundle(installedBundle, "/uninstall /quiet /norestart");
        // Removal is judged by whether a version can still be read from the install directory, not
        // by removeCode. Any readable version means nothing was lost, so the result is 41.
        if (InstalledBuild.ReadVersion(options.InstallDirectory) is not null)
        {
            // Removal never left the machine bare, so this is the safe failure:
            // the user still has their build and can try again.
            Log($"Replace: removal exited {removeCode} and the add-in is still " +
                $"{(InstalledBuild.ReadVersion(options.InstallDirectory) is null ? "gone" : "present")}.");
            return ReplaceRemoveFailed;
        }

        // The install runs only once the old version is gone. Success needs both an accepted exit
        // code and ReachedTarget on the version read afterwards.
        var installCode = RunBundle(options.BundlePath, "/quiet /norestart");
        if (IsInstallSuccess(installCode)
            && InstalledBuild.ReachedTarget(options.ExpectedVersion, InstalledBuild.ReadVersion(options.InstallDirectory)))
        {
            Log("Replace: the selected channel's build is installed.");
            return 0;
        }

        // The remove was unavoidable; a failed install need not be final.
        Log($"Replace: installing {options.ExpectedVersion} exited {installCode} without landing it — rolling back.");
        // Without a copy there is nothing to reinstall, so the machine stays without the add-in.
        if (previous is null)
        {
            Log("Replace: no rollback copy was kept, so the machine is left without VELLAFEN.");
            return ReplaceLeftNothingInstalled;
        }

        // The kept copy is run as an installer. The rollback counts as done when it exits with an
        // accepted code and some version is readable again; which version is not checked.
        var restoreCode = RunBundle(previous, "/quiet /norestart");
        if (IsInstallSuccess(restoreCode) && InstalledBuild.ReadVersion(options.InstallDirectory) is not null)
        {
            Log("Replace: rolled back to the build that was here before.");
            return ReplaceRolledBack;
        }

        // Both the install and the rollback failed, so 43 is the only honest answer.
        Log($"Replace: rollback exited {restoreCode} and left nothing installed.");
        return ReplaceLeftNothingInstalled;
    }

    /// <summary>
    /// Opens the bundle so it cannot be written, renamed or deleted while open, and
    /// returns the stream when its SHA-256 matches; null otherwise.
    /// </summary>
    private static FileStream? OpenMatchingBundle(string bundlePath, string expectedSha256)
    {
        FileStream? stream = null;
        try
        {
            // FileShare.Read lets other processes read the file but not write, rename or delete it
            // while this stream is open.
            stream = new FileStream(bundlePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // HashData reads from the stream's current position to its end; the stream has just
            // been opened, so the whole file is hashed. ToHexString gives uppercase, hence the
            // case-insensitive compare against the trimmed expected value.
            var actualSha = Convert.ToHexString(SHA256.HashData(stream));
            if (string.Equals(actualSha, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Log("Replace: bundle SHA-256 verified.");
                // The caller owns the returned stream, which must stay open until the installer
                // has run.
                return stream;
            }

            Log($"ERROR: bundle SHA-256 mismatch (expected {expectedSha256}, actual {actualSha}).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"ERROR: could not read {bundlePath} to verify it: {ex.Message}");
        }

        // On a mismatch or a read failure the stream is closed, so nothing stays locked.
        stream?.Dispose();
        return null;
    }

    /// <summary>
    /// Copies the installed bundle somewhere the remove cannot reach, so a failed
    /// install has something to go back to. Null when it can't be kept — and then
    /// "install, verify, and put the old one back if it didn't" has no "old one".
    /// </summary>
    private static string? KeepACopyToRollBackTo(string installedBundlePath)
    {
        try
        {
            Directory.CreateDirectory(UpdatePaths.Root);
            // The name is fixed, and overwrite means each replace replaces the copy from the
            // previous one. It lives under UpdatePaths.Root, next to the launcher's result file.
            var destination = Path.Combine(UpdatePaths.Root, PreviousBundleFileName);
            File.Copy(installedBundlePath, destination, overwrite: true);
            Log($"Replace: kept {destination} to roll back to.");
            return destination;
        }
        catch (Exception ex)
        {
            Log($"WARN: could not keep a rollback copy of {installedBundlePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Hands RunBundleOnce to WindowsInstallerIdle.RunWhenIdle together with the Busy probe, the
    /// system clock and Log. The int it returns is treated by callers as the bundle's exit code.
    /// </summary>
    private static int RunBundle(string bundlePath, string arguments) =>
        WindowsInstallerIdle.RunWhenIdle(
            () => RunBundleOnce(bundlePath, arguments),
            WindowsInstallerIdle.Busy,
            TimeProvider.System,
            Log);

    /// <summary>
    /// Runs the bundle with no shell and no window, so it inherits this process's rights, and
    /// blocks until it exits. A null process gives -1, which IsInstallSuccess rejects.
    /// </summary>
    private static int RunBundleOnce(string bundlePath, string arguments)
    {
        Log("Running: " + bundlePath + " " + arguments);
        var startInfo = new ProcessStartInfo
        {
            FileName = bundlePath,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(startInfo);
        if (process is null)
        {
            Log("ERROR: Process.Start returned null.");
            return -1;
        }
        process.WaitForExit();
        Log($"Exit code: {process.ExitCode}");
        return process.ExitCode;
    }

    private static async Task<int> RunUpdateAsync(
        LauncherOptions options,
        UpdateProgressForm progress)
    {
        // Filled in as the run goes. The finally block writes it on every exit, and the log opened
        // next is still open while it does.
        var result = new UpdateResult();
        using var log = OpenLog(options.LogFilePath);
        // Set only when a hash is expected. It stays open until the finally block, so the
        // installer runs from the same bytes that were hashed.
        FileStream? heldBundle = null;

        try
        {
            Log($"VELLAFEN UpdateLauncher starting (pid={Environment.ProcessId})");
            Log("  bundle: " + options.BundlePath);
            Log($"  sw-pid: {options.SolidWorksProcessId}");
            Log($"  sw-exe: {options.SolidWorksExecutable}");
            Log($"  orphan-kill: {(SolidWorksExit.EndsLeftovers ? "enabled" : "disabled")}");

            // When the expected version does not outrank the installed one, Windows would not
            // install over it. The update then takes the elevated remove-and-install path instead
            // of running the bundle directly, and UpdateSteps shows the step list for that path.
            var installedBefore = InstalledBuild.ReadVersion(options.InstallDirectory);
            var replacesTheInstalledBuild =
                !InstalledBuild.OutranksInstalled(options.ExpectedVersion, installedBefore);
            var steps = new UpdateSteps(replacesTheInstalledBuild);

            progress.SetStage(
                "Preparing update...",
                "Please keep this window open. SolidWorks will restart automatically.",
                progressPercent: 5,
                activeStep: steps.Preparing);

            // A missing bundle ends the run before SolidWorks is waited on or anything is changed.
            // This path shows no message box and does not relaunch SolidWorks, but the result file
            // still records bundle_missing.
            if (!File.Exists(options.BundlePath))
            {
                Log("ERROR: bundle not found: " + options.BundlePath);
                result.Outcome = "bundle_missing";
                progress.MarkFailed("The downloaded VELLAFEN installer could not be found.");
                return ErrorInvalidArgs;
            }

            progress.SetStage(
                Text.Closing,
                Text.ClosingDetail,
                progressPercent: 15,
                activeStep: steps.ClosingSolidWorks);
            // Waits on the SolidWorks process named by --sw-pid. The PID lists in the outcome are
            // copied into the result whether or not the run proceeds.
            var outcome = await new SolidWorksExit(
                    SolidWorksProcesses.Live,
                    progress,
                    Text,
                    Log,
                    SolidWorksWaitTiming.Default,
                    SolidWorksExit.EndsLeftovers)
                .WaitAsync(options.SolidWorksProcessId)
                .ConfigureAwait(true);
            result.OrphanPidsKilled = outcome.OrphanPidsKilled;
            result.OrphanKillFailedPids = outcome.OrphanKillFailedPids;
            result.EndedOnRequestPids = outcome.EndedOnRequestPids;
            result.RealWindowPids = outcome.RealWindowPids;
            result.ForeignPids = outcome.ForeignPids;

            // Proceed false means some SolidWorks process survived, so nothing is installed and
            // SolidWorks is not relaunched.
            if (!outcome.Proceed)
            {
                Log(
                    $"ERROR: SLDWORKS.exe still running after grace period " +
                    $"(reason={outcome.AbortReason}) — aborting install (no partial upgrade).");
                result.Outcome = "aborted_solidworks_running";
                result.AbortReason = outcome.AbortReason;
                progress.MarkFailed("SolidWorks is still running, so VELLAFEN did not install over locked files.");
                var failedPids = outcome.OrphanKillFailedPids is { Count: > 0 } blockingPids
                    ? string.Join(", ", blockingPids)
                    : "";
                // The message is chosen in this order: a surviving window first, then a foreign
                // process, then a windowless leftover. When a window survives, the user is told to
                // close windows even if foreign processes also remain.
                var reason = outcome.RealWindowPids is { Count: > 0 }
                    ? "Please close all SolidWorks windows and start the update again from the VELLAFEN pane."
                    : outcome.ForeignPids is { Count: > 0 } foreignPids
                    ? "Another program is running SOLIDWORKS in the background " +
                      $"(SLDWORKS.exe pid {string.Join(", ", foreignPids)}). " +
                      "VELLAFEN did not end it, because it may hold that program's work. " +
                      "Close that program or end SLDWORKS.exe in Task Manager, then start " +
                      "the update again from the VELLAFEN pane. Nothing on this machine " +
                      "was changed."
                    : "SOLIDWORKS has no window open, so there is nothing to close: " +
                      "it is still running in the background and could not be ended automatically" +
                      (failedPids.Length > 0 ? $" (SLDWORKS.exe pid {failedPids})" : "") +
                      ". End SLDWORKS.exe in Task Manager, then start SOLIDWORKS again — " +
                      "VELLAFEN will offer the update once more. Nothing on this machine " +
                      "was changed.";
                MessageBoxW(
                    IntPtr.Zero,
                    "The VELLAFEN update was not installed because SolidWorks is still running.\n\n" +
                     reason,
                    "VELLAFEN Update",
                    MB_OK | MB_ICONWARNING | MB_TOPMOST);
                return ErrorInstallFailed;
            }

            var expectedSha = options.ExpectedSha256;
            // Without --sha256, no integrity check runs and the bundle is not held.
            if (!string.IsNullOrWhiteSpace(expectedSha))
            {
                // Held open with read-only sharing until the installer has run, so
                // the file cannot be replaced between the hash and the elevated run.
                heldBundle = new FileStream(options.BundlePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var actualSha = Convert.ToHexString(SHA256.HashData(heldBundle));
                if (!string.Equals(actualSha, expectedSha.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Log(
                        $"ERROR: bundle SHA-256 mismatch (expected {expectedSha}, " +
                        $"actual {actualSha}) — refusing to run elevated installer.");
                    result.Outcome = "integrity_check_failed";
                    result.AbortReason = "sha256_mismatch";
                    progress.MarkFailed("The installer failed an integrity check and was not run.");
                    MessageBoxW(
                        IntPtr.Zero,
                        "The VELLAFEN update was blocked because the downloaded installer failed " +
                        "an integrity check.\n\n" +
                        "For your safety it was not run. Please start the update again from the " +
                        "VELLAFEN pane.",
                        "VELLAFEN Update",
                        MB_OK | MB_ICONWARNING | MB_TOPMOST);
                    // SolidWorks was closed for the update, so it is reopened even though nothing
                    // was installed.
                    if (!string.IsNullOrWhiteSpace(options.SolidWorksExecutable)
                        && File.Exists(options.SolidWorksExecutable))
                    {
                        LaunchSolidWorks(options.SolidWorksExecutable);
                        result.Relaunched = true;
                    }
                    return ErrorInstallFailed;
                }

                Log("Bundle SHA-256 verified before elevated run.");
            }

            // Runs before both paths, so neither the direct installer nor the elevated replace
            // starts while another Windows Installer session is busy.
            await WaitForOtherInstallationsAsync(progress, steps).ConfigureAwait(true);

            if (replacesTheInstalledBuild)
            {
                // ReplaceInstalledBuildAsync sets the outcome, shows the message and relaunches
                // SolidWorks itself, so a false result only needs the return.
                if (!await ReplaceInstalledBuildAsync(
                        options,
                        installedBefore,
                        progress,
                        steps,
                        result).ConfigureAwait(true))
                {
                    return ErrorInstallFailed;
                }
            }
            else
            {
                var installCode = await RunBundleQuietAsync(
                        options.BundlePath,
                        progress,
                        steps)
                    .ConfigureAwait(true);
                result.InstallExitCode = installCode;
                // This code arrives only from the Win32Exception filter in RunBundleQuietAsync,
                // when the elevation prompt is declined.
                if (installCode == ErrorCancelled)
                {
                    Log("ERROR: the administrator prompt for the installer was declined.");
                    result.Outcome = "uac_declined";
                    result.AbortReason = "uac_declined";
                    progress.MarkFailed(Text.UacDeclined);
                    MessageBoxW(IntPtr.Zero, Text.UacDeclined, "VELLAFEN Update", MB_OK | MB_ICONWARNING | MB_TOPMOST);
                    RelaunchSolidWorksQuietly(options);
                    result.Relaunched = true;
                    return ErrorInstallFailed;
                }

                // A reboot-needed code such as 3010 passes here; only codes outside
                // InstallerSuccessExitCodes fail.
                if (!IsInstallSuccess(installCode))
                {
                    Log($"ERROR: bundle exited with code {installCode}");
                    result.Outcome = "install_failed";
                    progress.MarkFailed($"Installer exit code: {installCode}.");
                    NotifyInstallFailure(installCode, options);
                    result.Relaunched = true;
                    return ErrorInstallFailed;
                }
            }

            // Checked after both paths. An installer that reports success but leaves an older or
            // unreadable build still ends as install_no_op.
            var installedAfter = InstalledBuild.ReadVersion(options.InstallDirectory);
            result.InstalledVersion = installedAfter;
            if (!InstalledBuild.ReachedTarget(options.ExpectedVersion, installedAfter))
            {
                Log(
                    $"ERROR: the installer reported success but the installed build is " +
                    $"{installedAfter ?? "unreadable"}, not {options.ExpectedVersion}.");
                result.Outcome = "install_no_op";
                result.AbortReason = "version_unchanged";
                progress.MarkFailed(
                    $"The installer finished without applying {options.ExpectedVersion}.");
                NotifyNoOpInstall(options, installedAfter);
                result.Relaunched = true;
                return ErrorInstallFailed;
            }

            Log($"Install completed successfully (installed build {installedAfter ?? "unknown"}).");
            result.Outcome = InstalledOutcome;

            // SolidWorks is started only when its path was given and the file exists; otherwise
            // the user has to start it.
            if (!string.IsNullOrWhiteSpace(options.SolidWorksExecutable)
                && File.Exists(options.SolidWorksExecutable))
            {
                progress.SetStage(
                    "Restarting SolidWorks...",
                    "VELLAFEN is installed. SolidWorks is reopening now.",
                    progressPercent: 90,
                    activeStep: steps.RestartingSolidWorks);
                LaunchSolidWorks(options.SolidWorksExecutable);
                result.Relaunched = true;
            }
            else
            {
                Log("WARN: SolidWorks executable not found — user must start SolidWorks manually.");
            }

            progress.SetStage(
                "Update complete",
                "VELLAFEN has been updated. SolidWorks is reopening automatically.",
                progressPercent: 100,
                activeStep: "Finished");
            return SuccessExitCode;
        }
        catch (Exception ex)
        {
            // The catch-all records the exception type's name as the abort reason, for example
            // IOException, and still shows the failure message and relaunches SolidWorks.
            Log($"FATAL: {ex}");
            result.Outcome = "fatal";
            result.AbortReason = ex.GetType().Name;
            progress.MarkFailed("An unexpected update error occurred.");
            NotifyInstallFailure(null, options);
            result.Relaunched = true;
            return ErrorInstallFailed;
        }
        finally
        {
            // Released only here, once the installer has run and no further hashing or running is
            // pending.
            heldBundle?.Dispose();

            if (result.Outcome != InstalledOutcome)
            {
                // Only failed runs carry the tail, which keeps a successful result file small.
                result.InstallLogTail = InstallScriptLog.ReadTail(UpdatePaths.InstallScriptLog);
            }

            WriteUpdateResult(result);
        }
    }

    /// <summary>
    /// Shows why the update did not land so the user is not stranded with no
    /// SolidWorks window. Best-effort: a message-box failure must never
    /// be able to replace the error it was explaining.
    /// </summary>
    private static void NotifyInstallFailure(int? installCode, LauncherOptions options)
    {
        try
        {
            // The exit-code text appears only when a code is known; the fatal path passes null and
            // gets none.
            var code = installCode is int exit ? $" (installer exit code {exit})" : "";
            var logHint = string.IsNullOrWhiteSpace(options.LogFilePath)
                ? ""
                : "\n\nLog file:\n" + options.LogFilePath;
            MessageBoxW(
                IntPtr.Zero,
                "The VELLAFEN update could not be installed" + code + ".\n\n" +
                "SolidWorks will now reopen with your current VELLAFEN version. " +
                "Please try the update again, or contact VELLAFEN support if it keeps failing." +
                ManualInstallHint(options) + logHint,
                "VELLAFEN Update",
                MB_OK | MB_ICONWARNING | MB_TOPMOST);
        }
        catch (Exception ex)
        {
            Log("WARN: failed to show install-failure message: " + ex.Message);
        }

        // Relaunching has its own guard, so a failed message box cannot stop SolidWorks from
        // reopening.
        try
        {
            if (!string.IsNullOrWhiteSpace(options.SolidWorksExecutable)
                && File.Exists(options.SolidWorksExecutable))
            {
                LaunchSolidWorks(options.SolidWorksExecutable);
            }
        }
        catch (Exception ex)
        {
            Log("WARN: failed to relaunch SolidWorks after install failure: " + ex.Message);
        }
    }

    /// <summary>
    /// When the downloaded installer is still on disk, offers its path so the
    /// user can run it by hand.
    /// </summary>
    private static string ManualInstallHint(LauncherOptions options) =>
        File.Exists(options.BundlePath)
            ? "\n\nTo install it yourself, close SolidWorks and run:\n" + options.BundlePath
            : "";

    /// <summary>Explains an install that reported success but left the installed build unchanged.</summary>
    private static void NotifyNoOpInstall(LauncherOptions options, string? installedVersion)
    {
        // The message tells the user that the installed build counts as newer than or equal to the
        // target, the case Windows setup skips.
        try
        {
            var onVersion = string.IsNullOrWhiteSpace(installedVersion) ? "unknown" : installedVersion;
            var logHint = string.IsNullOrWhiteSpace(options.LogFilePath)
                ? ""
                : "\n\nLog file:\n" + options.LogFilePath;
            MessageBoxW(
                IntPtr.Zero,
                $"The VELLAFEN installer finished without applying version {options.ExpectedVersion}.\n\n" +
                 $"This machine is still on {onVersion}, which Windows treats as newer than or equal to " +
                 "the version being installed, so setup skipped it.\n\n" +
                 "Uninstall VELLAFEN from Apps & features, then install again — or contact VELLAFEN support." +
                 logHint,
                "VELLAFEN Update",
                MB_OK | MB_ICONWARNING | MB_TOPMOST);
        }
        catch (Exception ex)
        {
            Log("WARN: failed to show no-op message: " + ex.Message);
        }

        // Relaunching is guarded separately from the message, as in NotifyInstallFailure.
        try
        {
            if (!string.IsNullOrWhiteSpace(options.SolidWorksExecutable)
                && File.Exists(options.SolidWorksExecutable))
            {
                LaunchSolidWorks(options.SolidWorksExecutable);
            }
        }
        catch (Exception ex)
        {
            Log("WARN: failed to relaunch SolidWorks after a no-op install: " + ex.Message);
        }
    }

    private static void WriteUpdateResult(UpdateResult result)
    {
        // Written from a finally so an install that threw still says what happened,
        // and from here rather than from one of five Main paths that could
        // each forget.
        try
        {
            Directory.CreateDirectory(UpdatePaths.Root);
            // Serialized with the property names exactly as written here. writtenAtUtc uses the
            // round-trip format, and launcherVersion is empty when the assembly has no version.
            var payload = new
            {
                writtenAtUtc = DateTime.UtcNow.ToString("o"),
                outcome = result.Outcome,
                abortReason = result.AbortReason,
                orphanPidsKilled = result.OrphanPidsKilled,
                orphanKillFailedPids = result.OrphanKillFailedPids,
                endedOnRequestPids = result.EndedOnRequestPids,
                realWindowPids = result.RealWindowPids,
                foreignPids = result.ForeignPids,
                installExitCode = result.InstallExitCode,
                removeExitCode = result.RemoveExitCode,
                installedVersion = result.InstalledVersion,
                relaunched = result.Relaunched,
                // Empty unless the outcome is anything but "installed".
                installLogTail = result.InstallLogTail,
                launcherVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "",
            };
            // Overwrites any earlier result, so the file always describes the latest run.
            File.WriteAllText(UpdatePaths.LauncherResult, JsonSerializer.Serialize(payload));
            Log($"Wrote {UpdatePaths.LauncherResult} (outcome={result.Outcome}).");
        }
        catch (Exception ex)
        {
            Log($"WARN: failed to write {UpdatePaths.LauncherResult}: {ex.Message}");
        }
    }

    private static async Task<bool> ReplaceInstalledBuildAsync(
        LauncherOptions options,
        string? installedVersion,
        UpdateProgressForm progress,
        UpdateSteps steps,
        UpdateResult result)
    {
        // Called only when the target does not outrank the installed build, which installedVersion
        // describes.
        Log(
            $"Installed build {installedVersion ?? "unreadable"} is not below " +
            $"{options.ExpectedVersion}, " +
            "so Windows would refuse to replace it. Removing the installed bundle first.");

        // The one bundle recorded for this machine's family, not a scan for
        // whatever bundle is in the registry — and never while this launcher runs
        // from the directory the remove would delete.
        var stagedElsewhere = !RunningFrom(options.InstallDirectory);
        var bundle = stagedElsewhere
            ? InstalledBundles.SoleMemberOf(BundleFamily.Recorded())
            : null;
        // Null for two reasons: the launcher is not staged elsewhere, or no single installed
        // bundle was found. The log line and AbortReason say which one.
        if (bundle is null)
        {
            Log(
                stagedElsewhere
                    ? "ERROR: no single installed bundle names this machine's VELLAFEN family, " +
                        "so there is nothing safe to remove."
                    : "ERROR: this launcher is running from the install directory, so removing the " +
                        "installed bundle would delete the running executable.");
            result.Outcome = "replace_unavailable";
            result.AbortReason = stagedElsewhere
                ? "bundle_not_identified" : "launcher_not_staged";
            progress.MarkFailed("This build cannot be replaced automatically.");
            // Passing false selects the message that says nothing on the machine was changed.
            NotifyReplaceUnavailable(options, installedVersion, removalWasAttempted: false);
            result.Relaunched = true;
            return false;
        }

        progress.SetStage(
            "Switching VELLAFEN...",
            "Administrator permission may be required. Your account, chats and settings are kept.",
            progressPercent: 20,
            activeStep: steps.RemovingInstalledBuild);

        Log($"Replacing bundle {bundle.Code} version {bundle.Version} via {bundle.CachePath}");
        // This is the elevated child's exit code, or 41 when the child could not be started at
        // all.
        var replaceCode = await RunElevatedReplaceAsync(options, bundle.CachePath).ConfigureAwait(true);
        result.RemoveExitCode = replaceCode;
        if (replaceCode == SuccessExitCode)
        {
            Log("Replace: the selected channel's build is installed.");
            return true;
        }

        // Any code other than 0, 41 or 42 counts as the machine left bare. That covers 43 and also
        // any unexpected code, such as one from a crashed child.
        result.Outcome = replaceCode switch
        {
            ReplaceRolledBack => "replace_rolled_back",
            ReplaceRemoveFailed => "replace_failed",
            _ => "replace_left_bare", // 43 — the dangerous one
        };
        result.AbortReason = replaceCode switch
        {
            ReplaceRolledBack => "install_failed_rolled_back",
            ReplaceRemoveFailed => "uninstall_failed",
            _ => "install_failed_nothing_installed",
        };
        // Only a rollback gets the reassuring text; 41 and every other code share the generic one.
        progress.MarkFailed(replaceCode == ReplaceRolledBack
            ? "The switch did not finish, so your previous build was put back."
            : "VELLAFEN could not be switched to the selected channel.");
        NotifyReplaceFailed(options, installedVersion, replaceCode);
        result.Relaunched = true;
        return false;
    }

    /// <summary>
    /// One elevation, one window: this launcher re-runs itself elevated with
    /// `--replace-bundle`, which removes the installed bundle, installs the new
    /// one, and refuses to install when the removal fails.
    /// </summary>
    private static async Task<int> RunElevatedReplaceAsync(
        LauncherOptions options,
        string installedBundlePath)
    {
        // Elevation reruns this same executable, so its path must be known; without it, nothing is
        // attempted and 41 is returned.
        var self = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(self))
        {
            Log("ERROR: this launcher cannot locate its own executable, so it cannot elevate the replace.");
            return ReplaceRemoveFailed;
        }

        // runas is a shell verb, which is why UseShellExecute is true here.
        var startInfo = new ProcessStartInfo
        {
            FileName = self,
            UseShellExecute = true,
            CreateNoWindow = true,
            Verb = "runas",
        };
        // ArgumentList quotes each item on its own. The flag names match what
        // LauncherOptions.Parse reads in the child, and --sw-pid is passed because Parse rejects a
        // run without a positive pid. Missing values are passed as empty strings.
        startInfo.ArgumentList.Add("--replace-bundle");
        startInfo.ArgumentList.Add(installedBundlePath);
        startInfo.ArgumentList.Add("--bundle");
        startInfo.ArgumentList.Add(options.BundlePath);
        startInfo.ArgumentList.Add("--sw-pid");
        startInfo.ArgumentList.Add(options.SolidWorksProcessId.ToString());
        startInfo.ArgumentList.Add("--install-dir");
        startInfo.ArgumentList.Add(options.InstallDirectory ?? "");
        startInfo.ArgumentList.Add("--expected-version");
        startInfo.ArgumentList.Add(options.ExpectedVersion ?? "");
        startInfo.ArgumentList.Add("--log");
        startInfo.ArgumentList.Add(options.LogFilePath ?? "");
        // Passed only when present, so the child hashes the bundle again when the parent did.
        if (!string.IsNullOrWhiteSpace(options.ExpectedSha256))
        {
            startInfo.ArgumentList.Add("--sha256");
            startInfo.ArgumentList.Add(options.ExpectedSha256);
        }
        try
        {
            // A declined UAC prompt surfaces as an exception and is caught below, so it also maps
            // to 41, with nothing touched.
            using var proc = Process.Start(startInfo);
            if (proc is null)
            {
                Log("ERROR: the elevated replace did not start (UAC cancelled?).");
                return ReplaceRemoveFailed;
            }
            await proc.WaitForExitAsync().ConfigureAwait(true);
            Log($"Elevated replace exit code: {proc.ExitCode}");
            // The child's code is passed back unchanged, so 41, 42 and 43 reach the caller as the
            // child meant them.
            return proc.ExitCode;
        }
        catch (Exception ex)
        {
            Log("ERROR: the elevated replace could not run (" + ex.Message + ").");
            return ReplaceRemoveFailed;
        }
    }

    private static bool RunningFrom(string? directory)
    {
        // With no install directory given, the launcher is taken not to be running from it.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        var self = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(self))
        {
            return true; // cannot tell, so do not delete
        }

        // "VELLAFEN\" and "VELLAFEN" are the same directory and must match.
        return Path.GetFullPath(Path.GetDirectoryName(self) ?? "")
            .TrimEnd(Path.DirectorySeparatorChar)
            .Equals(
                Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
    }

    private static void NotifyReplaceUnavailable(
        LauncherOptions options,
        string? installedVersion,
        bool removalWasAttempted)
    {
        try
        {
            var onVersion = string.IsNullOrWhiteSpace(installedVersion) ? "unknown" : installedVersion;
            var logHint = string.IsNullOrWhiteSpace(options.LogFilePath)
                ? ""
                : "\n\nLog file:\n" + options.LogFilePath;
            // true selects the text for a half-finished removal, which points at the bundle to run
            // again. false selects the text saying nothing was changed.
            var remedy = removalWasAttempted
                ? "Removing it did not finish, so VELLAFEN here may be partly removed. " +
                    "Run the installer again from:\n" + options.BundlePath +
                    "\n\nIf that does not work, install the latest version from the VELLAFEN website."
                : "Uninstall VELLAFEN from Apps & features, then install again from the VELLAFEN website." +
                    "\n\nNothing on this machine was changed.";
            MessageBoxW(
                IntPtr.Zero,
                $"VELLAFEN could not switch this machine to version {options.ExpectedVersion}.\n\n" +
                 $"This machine is on {onVersion}, which Windows treats as newer than the build being " +
                 $"installed. {remedy}" + logHint,
                "VELLAFEN Update",
                MB_OK | MB_ICONWARNING | MB_TOPMOST);
        }
        catch (Exception ex)
        {
            Log("WARN: failed to show the replace-unavailable message: " + ex.Message);
        }

        RelaunchSolidWorksQuietly(options);
    }

    private static void NotifyReplaceFailed(
        LauncherOptions options,
        string? installedVersion,
        int replaceCode)
    {
        try
        {
            var logHint = string.IsNullOrWhiteSpace(options.LogFilePath)
                ? ""
                : "\n\nLog file:\n" + options.LogFilePath;
            var onVersion = string.IsNullOrWhiteSpace(installedVersion)
                ? "the build you had"
                : installedVersion;
            // One text per state: the old build put back (42), nothing touched (41), or the add-in
            // gone (43 and any other code), which points the user at the bundle path.
            var message = replaceCode switch
            {
                ReplaceRolledBack => $"{onVersion} was put back, so SolidWorks reopens on the channel " +
                    "you were already on. Try the switch again, or contact VELLAFEN support if it keeps failing.",
                ReplaceRemoveFailed => $"Nothing was replaced, so SolidWorks reopens on {onVersion}. " +
                    "Try the switch again, or contact VELLAFEN support if it keeps failing.",
                _ => "VELLAFEN could not be put back either, so SolidWorks reopens without it. " +
                    "Run the installer from:\n" + options.BundlePath +
                    "\n\nIf that does not work, install the latest version from the VELLAFEN website.",
            };
            MessageBoxW(
                IntPtr.Zero,
                "VELLAFEN could not switch to version " + options.ExpectedVersion + ".\n\n" +
                 message + logHint,
                "VELLAFEN Update",
                MB_OK | MB_ICONWARNING | MB_TOPMOST);
        }
        catch (Exception ex)
        {
            Log("WARN: failed to show the replace-failure message: " + ex.Message);
        }
        RelaunchSolidWorksQuietly(options);
    }

    /// <summary>
    /// Starts SolidWorks only when its path was given and exists. Any failure is logged and never
    /// thrown, so it cannot mask the failure already being reported.
    /// </summary>
    private static void RelaunchSolidWorksQuietly(LauncherOptions options)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(options.SolidWorksExecutable)
                && File.Exists(options.SolidWorksExecutable))
            {
                LaunchSolidWorks(options.SolidWorksExecutable);
            }
        }
        catch (Exception ex)
        {
            Log("WARN: failed to relaunch SolidWorks: " + ex.Message);
        }
    }

    private static async Task WaitForOtherInstallationsAsync(
        UpdateProgressForm progress,
        UpdateSteps steps)
    {
        // The waiting stage is shown only when an installation is already running at the start.
        // The wait itself runs either way.
        if (WindowsInstallerIdle.Busy())
        {
            progress.SetStage(
                Text.OtherInstallRunning,
                Text.OtherInstallRunningDetail,
                progressPercent: 30,
                activeStep: steps.Installing);
        }

        await WindowsInstallerIdle.WaitUntilIdleAsync(WindowsInstallerIdle.Busy, TimeProvider.System, Log)
            .ConfigureAwait(true);
    }

    private static async Task<int> RunBundleQuietAsync(
        string bundlePath,
        UpdateProgressForm progress,
        UpdateSteps steps)
    {
        progress.SetStage(
            "Installing VELLAFEN...",
            "Administrator permission may be required. The installer is applying the update.",
            progressPercent: 30,
            activeStep: steps.Installing);

        Log("Launching installer (elevated): " + bundlePath + " /quiet /norestart");
        Process? runningInstaller;
        try
        {
            // runas with the shell elevates the bundle itself; this process keeps its own rights.
            runningInstaller = Process.Start(new ProcessStartInfo
            {
                FileName = bundlePath,
                Arguments = "/quiet /norestart",
                UseShellExecute = true,
                Verb = "runas",
            });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return ErrorCancelled;
        }

        using var proc = runningInstaller;
        // -1 is not a success code, so a bundle that never started is reported as a failed
        // install.
        if (proc is null)
        {
            Log("ERROR: Process.Start returned null (UAC cancelled?).");
            return -1;
        }
        // The quiet installer reports no progress, so the bar advances on an
        // elapsed-time estimate while it runs.
        var installing = Stopwatch.StartNew();
        // The bar is redrawn after each poll interval from the time elapsed since the installer
        // started.
        while (!proc.HasExited)
        {
            await Task.Delay(InstallerProgressEstimate.Poll).ConfigureAwait(true);
            progress.SetStage(
                "Installing VELLAFEN...",
                "The installer is applying files, registry entries, and SolidWorks add-in registration.",
                progressPercent: InstallerProgressEstimate.PercentAfter(installing.Elapsed),
                activeStep: steps.Installing);
        }

        // Waiting once more after the loop makes sure the exit is fully processed before ExitCode
        // is read.
        await proc.WaitForExitAsync().ConfigureAwait(true);
        Log($"Bundle exit code: {proc.ExitCode}");
        return proc.ExitCode;
    }

    private static bool IsInstallSuccess(int exitCode) =>
        Array.IndexOf(InstallerSuccessExitCodes, exitCode) >= 0;

    /// <summary>
    /// Starts SolidWorks through the shell from its own folder and does not wait. A start failure
    /// throws to the caller, and only some callers guard it.
    /// </summary>
    private static void LaunchSolidWorks(string swExe)
    {
        Log("Starting SolidWorks: " + swExe);
        Process.Start(new ProcessStartInfo
        {
            FileName = swExe,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(swExe) ?? "",
        });
    }

    private static LogDisposer OpenLog(string? logFilePath)
    {
        // Without a --log path, a new file is made in UpdatePaths.Logs, named update_ followed by
        // the local time as yyyyMMdd_HHmmss.
        var path = string.IsNullOrWhiteSpace(logFilePath)
            ? Path.Combine(UpdatePaths.Logs, FormattableString.Invariant($"update_{DateTime.Now:yyyyMMdd_HHmmss}.log"))
            : logFilePath;
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Append mode with ReadWrite sharing lets the parent and its elevated child write the same
        // file. AutoFlush puts each line on disk as soon as it is written.
        _log = new StreamWriter(
            new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
            System.Text.Encoding.UTF8) { AutoFlush = true };
        // Disposing the returned object closes whatever _log holds. A second OpenLog replaces _log
        // without closing the earlier writer.
        return new LogDisposer();
    }

    private static void Log(string message)
    {
        // Timestamps use local time and the invariant culture, so the format does not change with
        // the user's locale.
        var line = FormattableString.Invariant($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        // The writer seeks to the end before every line, because another process may have appended
        // to the same file since this one last wrote.
        _log?.BaseStream.Seek(0, SeekOrigin.End);
        _log?.WriteLine(line);
    }

    private sealed class LogDisposer : IDisposable
    {
        public void Dispose()
        {
            _log?.Dispose();
            _log = null;
        }
    }

    private sealed class LauncherOptions
    {
        public required string BundlePath { get; init; }

        public required int SolidWorksProcessId { get; init; }

        public string? SolidWorksExecutable { get; init; }

        public string? LogFilePath { get; init; }

        public string? ExpectedSha256 { get; init; }

        public string? ExpectedVersion { get; init; }

        public string? InstallDirectory { get; init; }

        public string? ReplaceBundlePath { get; init; }

        public static string Usage =>
            "Usage: Vellafen.UpdateLauncher --bundle <path> --sw-pid <pid> " +
            "[--sw-exe <path>] [--log <path>] [--sha256 <hex>] " +
            "[--expected-version <version>] [--install-dir <path>] " +
            "[--replace-bundle <path>]";

        /// <summary>
        /// Flags are read in order, and a later repeat overwrites an earlier one. Unknown
        /// arguments, and a flag with no value after it, are skipped.
        /// </summary>
        public static LauncherOptions? Parse(string[] args)
        {
            string? bundle = null;
            int? pid = null;
            string? swExe = null;
            string? logPath = null;
            string? sha = null;
            string? expectedVersion = null;
            string? installDirectory = null;
            string? replaceBundle = null;

            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--bundle" when i + 1 < args.Length:
                        bundle = args[++i];
                        break;
                    case "--sw-pid" when i + 1 < args.Length:
                        // A --sw-pid value that does not parse is ignored, leaving any earlier
                        // value or null.
                        if (NumberTokens.TryReadCount(args[++i], out var parsedPid))
                        {
                            pid = parsedPid;
                        }

                        break;
                    case "--sw-exe" when i + 1 < args.Length:
                        swExe = args[++i];
                        break;
                    case "--log" when i + 1 < args.Length:
                        logPath = args[++i];
                        break;
                    case "--sha256" when i + 1 < args.Length:
                        sha = args[++i];
                        break;
                    case "--expected-version" when i + 1 < args.Length:
                        expectedVersion = args[++i];
                        break;
                    case "--install-dir" when i + 1 < args.Length:
                        installDirectory = args[++i];
                        break;
                    case "--replace-bundle" when i + 1 < args.Length:
                        replaceBundle = args[++i];
                        break;
                }
            }

            // Only the bundle and a positive SolidWorks pid are required; every other option may
            // stay null.
            if (string.IsNullOrWhiteSpace(bundle) || pid is null or <= 0)
            {
                return null;
            }

            return new LauncherOptions
            {
                BundlePath = bundle,
                SolidWorksProcessId = pid.Value,
                SolidWorksExecutable = swExe,
                LogFilePath = logPath,
                ExpectedSha256 = sha,
                ExpectedVersion = expectedVersion,
                InstallDirectory = installDirectory,
                ReplaceBundlePath = replaceBundle,
            };
        }
    }

    private sealed class UpdateResult
    {
        /// <summary>
        /// Stays "unknown" only if no path sets an outcome; every return in RunUpdateAsync sets
        /// one.
        /// </summary>
        public string Outcome { get; set; } = "unknown";

        public string AbortReason { get; set; } = "";

        public List<int> OrphanPidsKilled { get; set; } = new();

        /// <summary>
        /// Per-PID failure set: leftovers that could not be ended. Kept as its own
        /// field (not collapsed into OrphanPidsKilled) so a successful kill is never
        /// reported as a failure.
        /// </summary>
        public List<int> OrphanKillFailedPids { get; set; } = new();

        /// <summary>SolidWorks processes that exited once asked to close.</summary>
        public List<int> EndedOnRequestPids { get; set; } = new();

        /// <summary>A surviving window still had a title after the reaper's grace period.</summary>
        public List<int> RealWindowPids { get; set; } = new();

        /// <summary>
        /// A surviving SLDWORKS.exe with no window this user can see, such as one in
        /// another Windows session or at a different elevation level than the launcher's.
        /// </summary>
        public List<int> ForeignPids { get; set; } = new();

        /// <summary>
        /// Set only on the direct install path; the replace path records its code in
        /// RemoveExitCode.
        /// </summary>
        public int? InstallExitCode { get; set; }

        /// <summary>
        /// Exit code of the elevated replace step, when there was one, so 41, 42
        /// and 43 say which state the machine was left in.
        /// </summary>
        public int? RemoveExitCode { get; set; }

        public string? InstalledVersion { get; set; }

        public bool Relaunched { get; set; }

        /// <summary>
        /// The tail of the install script's own log, copied here so the result file
        /// is self-contained. Empty unless the outcome is anything but "installed".
        /// </summary>
        public string InstallLogTail { get; set; } = "";
    }
}
