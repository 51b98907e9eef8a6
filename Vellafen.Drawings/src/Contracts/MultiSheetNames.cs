// Contracts/Geometry.cs
namespace Vellafen.Drawings.Contracts;

public static class MultiSheetNames
{
    public const string Prefix = "Sheet";
    public const string First = "Sheet1";

    /// <summary>
    /// Maps a zero-based index to a one-based sheet name: 0 gives "Sheet1", 1 gives "Sheet2". Any
    /// index of zero or below returns "Sheet1".
    /// </summary>
    public static string For(int index)
    {
        return index > 0 ? Prefix + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : First;
    }
}
