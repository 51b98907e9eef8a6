namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which models the balloons of a BOM are allowed to point at: the models the BOM lists, matched by
/// their full path or by their file name stem.
/// </summary>
internal sealed class BomBalloonTargetFilter
{
    /// <summary>
    /// Both sets compare ignoring case, so path and stem lookups are case-insensitive.
    /// </summary>
    private readonly HashSet<string> _fullPaths;
    private readonly HashSet<string> _stems;

    public BomBalloonTargetFilter(IEnumerable<string?> modelPaths)
    {
        _fullPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string? raw in modelPaths)
        {
            // Blank entries are skipped and others trimmed, so whitespace around a path does not
            // stop it matching.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string path = raw.Trim();
            _fullPaths.Add(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            // A path with no file name part adds a full path but no stem.
            if (!string.IsNullOrWhiteSpace(stem)) _stems.Add(stem);
        }
    }

    /// <summary>
    /// Counts distinct full paths, not stems.
    /// </summary>
    public int Count => _fullPaths.Count;
    public bool IsEmpty => _fullPaths.Count == 0;

    /// <summary>
    /// A component path matches when it is one of the listed full paths, or when its file name stem
    /// is the stem of one of them, so a different directory prefix does not keep it out.
    /// </summary>
    public bool Contains(string? componentPath)
    {
        if (string.IsNullOrWhiteSpace(componentPath)) return false;
        // The component path is not trimmed here, unlike the listed paths.
        if (_fullPaths.Contains(componentPath)) return true;
        string stem = Path.GetFileNameWithoutExtension(componentPath);
        return !string.IsNullOrWhiteSpace(stem) && _stems.Contains(stem);
    }

    /// <summary>
    /// Does a balloon's component path chain — root component first — pass through a model the BOM
    /// lists? The chain is checked from its innermost component outwards.
    /// </summary>
    public bool ContainsAny(IReadOnlyList<string> componentPathChain)
    {
        // Walking from the end checks the innermost component first; the answer is the same either
        // way, only how soon it returns differs.
        for (int index = componentPathChain.Count - 1; index >= 0; index--)
            if (Contains(componentPathChain[index])) return true;
        return false;
    }
}
