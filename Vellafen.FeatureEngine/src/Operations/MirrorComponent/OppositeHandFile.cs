namespace Vellafen.FeatureEngine.Operations.MirrorComponent;

/// <summary>
/// Says which file an opposite-hand mirror landed in: a new file named from the source and the
/// suffix, another file, or the source file itself (no opposite-hand version was made).
/// </summary>
internal static class OppositeHandFile
{
    public static string Describe(string? sourcePath, string suffix, string? mirrorPath)
    {
        var source = sourcePath ?? "";
        var expected = string.IsNullOrEmpty(source)
            ? null
            : Path.GetFileNameWithoutExtension(source) + suffix + Path.GetExtension(source);
        if (string.IsNullOrWhiteSpace(mirrorPath))
            return expected is null
                ? "opposite-hand file not saved yet"
                : $"opposite-hand file not saved yet; expected '{expected}'";
        var mirrorName = Path.GetFileName(mirrorPath);
        if (!string.IsNullOrEmpty(source) && Context.DocumentPath.Same(source, mirrorPath!))
            return $"same file as the source '{mirrorName}': no opposite-hand version was made";
        return string.Equals(mirrorName, expected, StringComparison.OrdinalIgnoreCase)
            ? $"new opposite-hand file '{mirrorName}'"
            : $"opposite-hand file '{mirrorName}'";
    }
}
