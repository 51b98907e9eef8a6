using Microsoft.Win32;
using Vellafen.Shared;

namespace Vellafen.UpdateLauncher;

/// <summary>An installed bundle as Windows lists it for removal.</summary>
/// <param name="CachePath">The cached copy of the bundle that removes (and reinstalls) it.</param>
internal sealed record InstalledBundle(string Code, string Version, string CachePath);

/// <summary>
/// The bundles Windows lists under <c>SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall</c>,
/// in both registry views, each naming the upgrade codes of its family.
/// </summary>
internal static class InstalledBundles
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// The one installed bundle of this family with a cached copy on disk; null when the family is
    /// unknown, or when none or more than one names it, since then it is not known which to remove.
    /// </summary>
    public static InstalledBundle? SoleMemberOf(string? family)
    {
        if (string.IsNullOrWhiteSpace(family))
            return null;
        var members = new Dictionary<string, InstalledBundle>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var uninstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(UninstallKey);
            foreach (var code in uninstall?.GetSubKeyNames() ?? [])
            {
                using var entry = uninstall!.OpenSubKey(code);
                var upgradeCodes = entry?.GetValue("BundleUpgradeCode") switch
                {
                    string one => new[] { one },
                    string[] several => several,
                    _ => [],
                };
                if (!upgradeCodes.Any(c => BundleFamily.Same(c, family!)))
                    continue;
                if (entry!.GetValue("BundleCachePath") is string cachePath && File.Exists(cachePath))
                    members[code] = new InstalledBundle(code, entry.GetValue("BundleVersion") as string ?? "", cachePath);
            }
        }
        return members.Count == 1 ? members.Values.Single() : null;
    }
}
