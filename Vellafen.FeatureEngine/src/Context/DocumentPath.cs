namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Recognises whether two path strings reach the same file.
/// </summary>
public static class DocumentPath
{
    /// <summary>Same file, by full path or by file identity.</summary>
    public static Boolean SameFile(String left, String right)
        => Same(left, right) || DocumentPath.IsPath(left) && DocumentPath.IsPath(right)
            && FileIdentity.Of(left) is { } a && FileIdentity.Of(right) is { } b && a == b;

    /// <summary>
    /// Two strings that are not usable paths are never the same, even when the strings are equal.
    /// </summary>
    public static Boolean Same(String left, String right)
    {
        String? a = Canonical(left);
        String? b = Canonical(right);
        return a is not null && b is not null && String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The full path of a candidate, or null when it is not a usable path.</summary>
    public static String? Canonical(String? candidate)
        => !IsPath(candidate) ? null : Path.GetFullPath(candidate!);

    /// <summary>
    /// Only blank input and invalid path characters are rejected here; Path.GetFullPath can still
    /// throw on other malformed input.
    /// </summary>
    private static Boolean IsPath([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] String? candidate)
        => !String.IsNullOrWhiteSpace(candidate)
            && candidate!.IndexOfAny(Path.GetInvalidPathChars()) < 0;
}
