using System;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The file-name arithmetic done over component names and paths: which stem a path resolves to,
/// and whether two component names name the same part. A path may separate directories with
/// either slash, so the base-name split is here once rather than per caller.
/// </summary>
public static class ComponentFiles
{
    /// <summary>The two directory separators a path in the pipeline may carry.</summary>
    private static readonly char[] Separators = { '\\', '/' };

    /// <summary>The file the path names: whatever follows its last directory separator.</summary>
    public static string NameOf(string path) => path[(path.LastIndexOfAny(Separators) + 1)..];

    /// <summary>
    /// The stem a path names: its base name with the extension removed; null when the path names
    /// no file at all.
    /// </summary>
    public static string? StemOf(string? path)
    {
        // Null or "" names no file. A path ending in a separator reaches the final check instead.
        if (path is not { Length: > 0 } existing)
        {
            return null;
        }

        var name = NameOf(existing).AsSpan();
        var dot = name.LastIndexOf('.');
        // dot > 0 keeps a leading dot, so ".gitignore" stays whole, while "part.sldprt" becomes
        // "part".
        if (dot > 0)
        {
            name = name[..dot];
        }

        return name.Length == 0 ? null : name.ToString();
    }

    /// <summary>
    /// The component name without its "^owning-assembly" suffix. A name with no suffix, or one
    /// that starts with the marker, comes back unchanged.
    /// </summary>
    public static string LocalNameOf(string name)
    {
        System.ArgumentNullException.ThrowIfNull(name);
        // Only the first '^' splits the name. Anything after it, including more markers, counts as
        // suffix.
        var separator = name.IndexOf(OwningAssembly);
        // A marker at position 0 would leave an empty local name, so the whole name is kept
        // instead.
        return separator > 0 ? name[..separator] : name;
    }

    /// <summary>
    /// Whether two component names name the same part: both are non-empty and equal ignoring
    /// letter case, either as written or once their owning-assembly suffixes are dropped.
    /// </summary>
    public static bool AreTheSamePart(string one, string other)
        => one is not null
            && one.Length > 0
            && other is not null
            && other.Length > 0
            && (string.Equals(one, other, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(LocalNameOf(one), LocalNameOf(other), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>The marker that separates a component name from the assembly that owns it.</summary>
    private const char OwningAssembly = '^';
}
