namespace Vellafen.Shared;

/// <summary>
/// THE length authority for a standard's name, measured in characters.
/// </summary>
public static class DrawingStandardNameLimits
{
    /// <summary>A standard name is at least this long; one letter does not name a standard.</summary>
    public const int MinChars = 2;

    /// <summary>A standard name is at most this many characters.</summary>
    public const int MaxChars = 60;

    /// <summary>True when <paramref name="name"/>'s length is a standard name's.</summary>
    public static bool Fits(string name)
    {
        // Length only, untrimmed: the typed value is what is measured.
        int length = name.Length;
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two, and spaces count like letters. A null name throws here.
        return length >= MinChars && length <= MaxChars;
    }
}
