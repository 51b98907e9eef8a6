/*
 * Checks the update launcher's install rules. The first rule is whether an offered build outranks
 * the installed one, where a short version equal to a four-part one does not. The second is
 * whether an install reached its target. The third is how many times an install is retried while
 * another installer holds the machine.
 */
extern alias launcher;

using launcher::Vellafen.UpdateLauncher;
using Xunit;

namespace Vellafen.Tests.UpdateLauncher;

public class InstallRulesTests
{
    [Fact]
    public void The_same_build_does_not_outrank_the_installed_one_so_it_is_replaced()
    {
        // "1.5.0" from the add-in and the assembly's "1.5.0.0" are one build.
        Assert.False(InstalledBuild.OutranksInstalled("1.5.0", "1.5.0.0"));
        // A higher patch number outranks the installed build.
        Assert.True(InstalledBuild.OutranksInstalled("1.5.1", "1.5.0.0"));
        // Nothing readable installed: a plain install, never a removal.
        Assert.True(InstalledBuild.OutranksInstalled("1.5.0", null));
    }

    [Fact]
    public void Only_the_expected_build_counts_as_reached()
    {
        Assert.True(InstalledBuild.ReachedTarget("2.1", "2.1.0.0"));
        // A differing fourth part is not the target, so the match must be exact.
        Assert.False(InstalledBuild.ReachedTarget("2.1.0", "2.1.0.1"));
        // Nothing readable installed means the target was not reached.
        Assert.False(InstalledBuild.ReachedTarget("2.1.0", null));
    }

    [Fact]
    public void Another_install_starting_first_is_retried_but_at_most_three_runs_in_all()
    {
        var runs = 0;

        // The run callback always reports another install running, and the log callback discards
        // its messages.
        var code = WindowsInstallerIdle.RunWhenIdle(
            () => { runs++; return WindowsInstallerIdle.AnotherInstallRunning; }, () => false, TimeProvider.System, _ => { });

        // Three runs, then the last result is returned instead of retrying forever.
        Assert.Equal(3, runs);
        Assert.Equal(WindowsInstallerIdle.AnotherInstallRunning, code);
    }
}
