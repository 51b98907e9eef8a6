/*
 * Runs the launcher executable end to end through a LauncherMachine, which holds an install
 * directory, fake bundles that record each run with its arguments, and a log and a JSON result
 * file. Each test passes command-line arguments to the launcher, then checks the exit code, the
 * installed version, the recorded bundle runs and the result file. Covered cases are a plain
 * update, a replace (uninstall, then install, with a rollback on failure), a bad checksum, a
 * missing pid, a missing bundle, and an installer that succeeds without changing the version.
 */
using System.Text.Json;
using Xunit;

namespace Vellafen.Tests.UpdateLauncher;

/// <summary>
/// Vellafen.UpdateLauncher.exe run as the add-in starts it, under mono (the window needs a display:
/// run under xvfb-run). One class, so the runs do not overlap.
/// </summary>
public class LauncherRunTests
{
    /// <summary>
    /// The test process's own pid is what every run passes as --sw-pid.
    /// </summary>
    private static readonly string SolidWorksPid = Environment.ProcessId.ToString();

    [Fact]
    public void An_update_installs_the_bundle_relaunches_SolidWorks_and_writes_the_result()
    {
        using var machine = new LauncherMachine();
        machine.Install("1.4.0");
        // Where PluginUpdateService downloads the bundle (UpdatePaths.Bundle), and its arguments.
        var bundle = machine.Bundle(Path.Combine(machine.Updates, "Vellafen.Bundle.exe"), "bundle", installs: "1.5.0");
        // This fake installs nothing. The launcher's relaunch of it is recorded in BundleRuns as
        // "SLDWORKS " with no arguments.
        var solidWorks = machine.Bundle("SLDWORKS", installs: null);

        var (exit, _) = machine.Run(
            "--bundle", bundle,
            "--sw-pid", SolidWorksPid,
            "--sw-exe", solidWorks,
            "--log", machine.LogFile,
            "--sha256", LauncherMachine.Sha256Of(bundle).ToLowerInvariant(),
            "--expected-version", new Version(1, 5, 0).ToString(),
            "--install-dir", machine.InstallDir);

        Assert.Equal(0, exit);
        // Versions are read back in four-part form: the bundle declared 1.5.0 and the install
        // reads 1.5.0.0.
        Assert.Equal("1.5.0.0", machine.Installed);
        // Order matters: the bundle is run silently with /quiet /norestart before SolidWorks is
        // relaunched.
        Assert.Equal(["bundle /quiet /norestart", "SLDWORKS "], machine.BundleRuns);
        var result = JsonDocument.Parse(File.ReadAllText(machine.ResultFile)).RootElement;
        Assert.Equal("installed", result.GetProperty("outcome").GetString());
        Assert.Equal("1.5.0.0", result.GetProperty("installedVersion").GetString());
        Assert.Equal(0, result.GetProperty("installExitCode").GetInt32());
        Assert.True(result.GetProperty("relaunched").GetBoolean());
    }

    [Fact]
    public void A_replace_removes_the_installed_bundle_then_installs_the_selected_build()
    {
        using var machine = new LauncherMachine();
        machine.Install("1.5.0");
        var installed = machine.Bundle("installed", installs: "1.5.0");
        var selected = machine.Bundle("selected", installs: "1.3.0");

        var (exit, _) = machine.Run(Replace(machine, installed, selected, "1.3.0"));

        Assert.Equal(0, exit);
        Assert.Equal("1.3.0.0", machine.Installed);
        // The replace first runs the installed bundle with /uninstall, then installs the selected
        // one.
        Assert.Equal(["installed /uninstall /quiet /norestart", "selected /quiet /norestart"], machine.BundleRuns);
    }

    [Fact]
    public void A_replace_whose_install_fails_puts_the_previous_build_back_and_exits_42()
    {
        using var machine = new LauncherMachine();
        machine.Install("1.5.0");
        var installed = machine.Bundle("installed", installs: "1.5.0");
        // Exit code 1 and no installed version: the install of the selected build fails outright.
        var selected = machine.Bundle("selected", installs: null, exitCode: 1);

        var (exit, _) = machine.Run(Replace(machine, installed, selected, "1.3.0"));

        // Exit 42 marks a replace that was rolled back; the version check shows 1.5.0 is in place
        // again.
        Assert.Equal(42, exit);
        Assert.Equal("1.5.0.0", machine.Installed);
        // The rollback runs the copy kept before the removal, not the removed original.
        Assert.Equal(
            ["installed /uninstall /quiet /norestart", "selected /quiet /norestart", "installed /quiet /norestart"],
            machine.BundleRuns);
    }

    [Fact]
    public void A_replace_whose_uninstaller_fails_after_removing_the_add_in_still_installs_the_selected_build()
    {
        using var machine = new LauncherMachine();
        machine.Install("1.5.0");
        // The uninstaller returns 1, but the replace is expected to carry on rather than stop at
        // that exit code.
        var installed = machine.Bundle("installed", installs: "1.5.0", exitCode: 1);
        var selected = machine.Bundle("selected", installs: "1.3.0");

        var (exit, _) = machine.Run(Replace(machine, installed, selected, "1.3.0"));

        Assert.Equal(0, exit);
        Assert.Equal("1.3.0.0", machine.Installed);
    }

    [Fact]
    public void A_replace_with_a_tampered_bundle_removes_nothing_and_exits_41()
    {
        using var machine = new LauncherMachine();
        machine.Install("1.5.0");
        var installed = machine.Bundle("installed", installs: "1.5.0");
        var selected = machine.Bundle("selected", installs: "1.3.0");
        var args = Replace(machine, installed, selected, "1.3.0");
        // Replace puts the --sha256 value last, so this swaps in a hash that does not match the
        // selected bundle.
        args[^1] = new string('0', 64);

        var (exit, _) = machine.Run(args);

        Assert.Equal(41, exit);
        Assert.Equal("1.5.0.0", machine.Installed);
        // Not even the uninstall ran, so the hash is checked before anything is removed.
        Assert.Empty(machine.BundleRuns);
    }

    [Fact]
    public void Arguments_without_a_SolidWorks_pid_are_refused_before_anything_runs()
    {
        using var machine = new LauncherMachine();
        var bundle = machine.Bundle("bundle", installs: "1.5.0");

        // There is no --sw-pid, so the arguments are incomplete.
        var (exit, error) = machine.Run("--bundle", bundle, "--log", machine.LogFile);

        // On Windows the usage box is shown and the exit code is 2; mono has no user32 MessageBoxW,
        // so here the refusal ends at that box.
        Assert.NotEqual(0, exit);
        // The error output names MessageBoxW because mono fails when the usage box is shown.
        Assert.Contains("MessageBoxW", error);
        Assert.Empty(machine.BundleRuns);
        Assert.False(File.Exists(machine.ResultFile));
        // No log file either: the refusal comes before logging starts.
        Assert.False(File.Exists(machine.LogFile));
    }

    [Fact]
    public void A_missing_bundle_exits_2_and_says_so_in_the_result()
    {
        using var machine = new LauncherMachine();

        // The bundle path is never created.
        var (exit, _) = machine.Run(
            "--bundle", Path.Combine(machine.Updates, "Vellafen.Bundle.exe"), "--sw-pid", SolidWorksPid, "--log", machine.LogFile);

        Assert.Equal(2, exit);
        // The result file is still written, even though no install directory was given.
        Assert.Equal("bundle_missing", Outcome(machine));
    }

    [Fact]
    public void A_bundle_that_fails_its_SHA256_is_not_run_and_exits_3()
    {
        using var machine = new LauncherMachine();
        machine.Install("1.4.0");
        var bundle = machine.Bundle("bundle", installs: "1.5.0");

        var (exit, _) = machine.Run(
            "--bundle", bundle, "--sw-pid", SolidWorksPid, "--log", machine.LogFile,
            "--sha256", new string('0', 64), "--expected-version", "1.5.0", "--install-dir", machine.InstallDir);

        Assert.Equal(3, exit);
        Assert.Empty(machine.BundleRuns);
        Assert.Equal("1.4.0.0", machine.Installed);
        // The log states the reason, while the result file only records that the run ended.
        Assert.Contains("SHA-256 mismatch", machine.Log);
        Assert.True(File.Exists(machine.ResultFile));
    }

    [Fact]
    public void An_installer_that_succeeds_without_landing_the_version_is_a_failed_update()
    {
        using var machine = new LauncherMachine();
        machine.Install("1.4.0");
        // The installer runs and reports success, but the installed version stays at 1.4.0.
        var bundle = machine.Bundle("bundle", installs: null);

        var (exit, _) = machine.Run(
            "--bundle", bundle, "--sw-pid", SolidWorksPid, "--log", machine.LogFile,
            "--expected-version", "1.5.0", "--install-dir", machine.InstallDir);

        // This run exits with 3, the same code as a hash failure; only the result's outcome field
        // tells the two apart.
        Assert.Equal(3, exit);
        Assert.Equal(["bundle /quiet /norestart"], machine.BundleRuns);
        Assert.Equal("install_no_op", Outcome(machine));
    }

    /// <summary>
    /// Builds replace arguments with --sha256 and its value last, which the tampered-bundle test
    /// relies on when it overwrites args[^1].
    /// </summary>
    private static string[] Replace(LauncherMachine machine, string installed, string selected, string version) =>
    [
        "--replace-bundle", installed, "--bundle", selected, "--sw-pid", SolidWorksPid,
        "--install-dir", machine.InstallDir, "--expected-version", version, "--log", machine.LogFile,
        "--sha256", LauncherMachine.Sha256Of(selected),
    ];

    /// <summary>
    /// Reads the "outcome" string from the result file, so the test fails with an exception if the
    /// launcher wrote no result.
    /// </summary>
    private static string? Outcome(LauncherMachine machine) =>
        JsonDocument.Parse(File.ReadAllText(machine.ResultFile)).RootElement.GetProperty("outcome").GetString();
}
