using System.Reflection;

namespace Vellafen.AddIn.Core.Version;

/// <summary>
/// Which build of the add-in is running: its version, the release channel and the commit it was
/// built from (both stamped into the assembly as metadata; empty when a build carries none).
/// </summary>
public sealed record BuildIdentity(System.Version Version, string Channel, string Commit)
{
    private const string ChannelKey = "BuildChannel";
    private const string CommitKey = "BuildCommit";

    /// <summary>The running add-in's own build.</summary>
    public static BuildIdentity Running { get; } = Of(typeof(BuildIdentity).Assembly);

    /// <summary>Whether this is a debug build of the add-in.</summary>
    public static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }

    internal static BuildIdentity Of(Assembly assembly)
    {
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .GroupBy(attribute => attribute.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value ?? string.Empty, StringComparer.Ordinal);
        return new BuildIdentity(
            assembly.GetName().Version ?? new System.Version(0, 0, 0, 0),
            metadata.TryGetValue(ChannelKey, out var channel) ? channel : string.Empty,
            metadata.TryGetValue(CommitKey, out var commit) ? commit : string.Empty);
    }
}
