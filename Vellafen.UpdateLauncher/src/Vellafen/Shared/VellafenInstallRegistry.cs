namespace Vellafen.Shared;

/// <summary>
/// Where VELLAFEN records its machine-wide installation: the Windows registry
/// keys under <c>HKLM\SOFTWARE\VELLAFEN</c>.
/// </summary>
public static class VellafenInstallRegistry
{
    /// <summary>Where VELLAFEN's machine-wide keys live: <c>SOFTWARE\VELLAFEN</c>.</summary>
    public const string RootKey = @"SOFTWARE\VELLAFEN";
    /// <summary>Name of the value that holds the per-machine bundle's upgrade code.</summary>
    public const string BundleUpgradeCode = "BundleUpgradeCode";
}
