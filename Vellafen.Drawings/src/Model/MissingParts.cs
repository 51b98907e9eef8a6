using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// The component paths SolidWorks could not resolve, set aside from the rest of what an assembly
/// study reports.
/// </summary>
public sealed record MissingParts(IReadOnlyList<string> Files)
{
    private const char VirtualOwner = '^';

    private const string ShareRootPrefix = @"\\";

    /// <summary>Nothing of the assembly's was set aside.</summary>
    public static MissingParts None { get; } = new([]);

    /// <summary>Whether anything was set aside at all.</summary>
    public bool Any => Files.Count > 0;

    /// <summary>The directory most of them sit in, or the empty string where there are none.</summary>
    public string Location => Locations().FirstOrDefault() ?? "";

    /// <summary>The directories among them beyond <see cref="Location"/>.</summary>
    public int OtherLocations => Math.Max(0, Locations().Count - 1);

    /// <summary>Whether <paramref name="file"/>, compared without regard to case, is among them.</summary>
    public bool Holds(string file)
    {
        // Paths differing only in case match, as on a Windows file system.
        return Files.Contains(file, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether any of <paramref name="componentPaths"/> is among them.</summary>
    public bool AnyAmong(IEnumerable<string> componentPaths)
    {
        return componentPaths.Any(Holds);
    }

    /// <summary>Whether everything <paramref name="missing"/> set aside is among them, and these set something aside.</summary>
    public bool Covers(MissingParts missing)
    {
        // An empty set covers nothing, even another empty set.
        return Any && missing.Files.All(Holds);
    }

    /// <summary>
    /// Whether a component shows no geometry: it is suppressed or has no extents.
    /// </summary>
    public static bool ShowsNoGeometry(IndexedComponent component)
    {
        // A component with no path is passed on here but dropped by OfType<string> in Among.
        return component.Suppressed || component.Extents == null;
    }

    /// <summary>
    /// Sets aside what assembly answers could not read and carry the rest.
    /// </summary>
    /// <param name="components">The assembly's components as they appear in its own description.</param>
    /// <param name="notFound">The subset of the paths handed to it that SolidWorks could not resolve.</param>
    public static MissingParts Among(
        IEnumerable<IndexedComponent> components,
        Func<IReadOnlyCollection<string>, IReadOnlySet<string>> notFound)
    {
        ArgumentNullException.ThrowIfNull(components);
        return AmongUnloaded(
            components.Where(ShowsNoGeometry).Select(component => component.Path).OfType<string>(),
            notFound);
    }

    /// <summary>
    /// Sets aside what a load reported it could not resolve and carries the rest, where the set
    /// aside is nothing the components show.
    /// </summary>
    /// <param name="filesSolidWorksDidNotLoad">Every file the load reported as not readable, in any of its reports.</param>
    /// <param name="notFound">The subset of the checked paths that do not exist on this machine.</param>
    public static MissingParts AmongUnloaded(
        IEnumerable<string> filesSolidWorksDidNotLoad,
        Func<IReadOnlyCollection<string>, IReadOnlySet<string>> notFound)
    {
        ArgumentNullException.ThrowIfNull(filesSolidWorksDidNotLoad);
        ArgumentNullException.ThrowIfNull(notFound);
        // Duplicates differing only in case collapse to the first spelling, so notFound sees each
        // file once.
        var attempted = filesSolidWorksDidNotLoad
            .Where(IsAFileOnDisk)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (attempted.Count == 0)
        {
            // Skips the notFound call entirely when nothing qualifies.
            return None;
        }
        var absent = notFound(attempted);
        // Only files notFound reports absent are kept, sorted case-insensitively so the list comes
        // out the same across runs.
        var missing = attempted.Where(absent.Contains).OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToList();
        return missing.Count == 0 ? None : new MissingParts(missing);
    }

    /// <summary>Whether the value is a fully qualified path whose file name carries no virtual-owner mark.</summary>
    private static bool IsAFileOnDisk(string path)
    {
        return path.Length > 0
               && Path.IsPathFullyQualified(path)
               && !ComponentFiles.NameOf(path).Contains(VirtualOwner);
    }

    /// <summary>
    /// The missing parts among <paramref name="files"/>, first-come order preserved.
    /// </summary>
    public static MissingParts Of(IEnumerable<string> files)
    {
        var distinct = files
            .Where(IsAFileOnDisk)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Unlike AmongUnloaded, this keeps first-come order and does no existence check.
        return distinct is { Count: > 0 }
            ? new MissingParts(distinct)
            : None;
    }

    /// <summary>
    /// Where a path's home is: a share's root for a share path, its directory otherwise.
    /// </summary>
    public static string LocationOf(string file)
    {
        // For a share path the root is the server and share: \\srv\share\a\b.sldprt groups under
        // \\srv\share, so files in different folders of one share count as one location.
        return file.StartsWith(ShareRootPrefix, StringComparison.Ordinal)
            ? Path.GetPathRoot(file) ?? file
            : Path.GetDirectoryName(file) ?? file;
    }

    /// <summary>The paths' homes, leading with the majority's, ties in order of name.</summary>
    private IReadOnlyList<string> Locations()
    {
        // Majority first, ties by name, so Location is stable: two files in C:\B and two in C:\A
        // give C:\A.
        return Files.GroupBy(LocationOf, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(location => location.Count())
            .ThenBy(location => location.Key, StringComparer.OrdinalIgnoreCase)
            .Select(location => location.Key)
            .ToList();
    }
}
