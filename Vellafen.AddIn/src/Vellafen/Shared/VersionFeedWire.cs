/*
 * Lists the field names of the version feed: newest version, installer address and SHA-256 hash,
 * release notes and environment.
 */
namespace Vellafen.Shared;

public static class VersionFeedWire
{
    public const string LatestVersion = "latestVersion";
    public const string InstallerUrl = "installerUrl";
    public const string InstallerSha256 = "installerSha256";
    public const string ReleaseNotes = "releaseNotes";
    public const string Environment = "environment";
}
