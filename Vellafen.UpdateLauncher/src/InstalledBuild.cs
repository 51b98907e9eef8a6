using System.Reflection;

namespace Vellafen.UpdateLauncher;

/// <summary>
/// The build installed in the add-in's install directory: the assembly version of its
/// <c>Vellafen.AddIn.dll</c>, the version the running add-in reports as its own.
/// </summary>
internal static class InstalledBuild
{
    private const string AddInAssembly = "Vellafen.AddIn.dll";

    /// <summary>The installed version, or null when nothing readable is installed there.</summary>
    public static string? ReadVersion(string? installDirectory)
    {
        if (string.IsNullOrWhiteSpace(installDirectory))
            return null;
        var path = Path.Combine(installDirectory, AddInAssembly);
        if (!File.Exists(path))
            return null;
        try
        {
            return AssemblyName.GetAssemblyName(path).Version?.ToString();
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the expected version is above the installed one, so Windows installs it over it.
    /// Nothing readable installed, or no expected version to compare, counts as above.
    /// </summary>
    public static bool OutranksInstalled(string? expectedVersion, string? installedVersion) =>
        Parse(expectedVersion) is not { } expected || Parse(installedVersion) is not { } installed || expected > installed;

    /// <summary>
    /// Whether the installed build is the expected one. With no expected version, any readable
    /// installed build is.
    /// </summary>
    public static bool ReachedTarget(string? expectedVersion, string? installedVersion)
    {
        if (Parse(installedVersion) is not { } installed)
            return false;
        return string.IsNullOrWhiteSpace(expectedVersion) || Parse(expectedVersion) == installed;
    }

    /// <summary>Unset components read as 0, so "2.1" and the assembly's "2.1.0.0" are the same build.</summary>
    private static Version? Parse(string? text) =>
        Version.TryParse(text?.Trim(), out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
}
