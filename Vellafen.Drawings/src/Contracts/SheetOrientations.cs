using System;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The closed orientation set of 1.11: <c>landscape</c> when width &gt;= height, otherwise
/// <c>portrait</c>. A square holds rather than turns (1.11.1.9), so the only reading is the
/// one this class states.
/// </summary>
public static class SheetOrientations
{
    public const string Landscape = "landscape";
    public const string Portrait = "portrait";

    /// <summary>
    /// Width equal to height gives landscape, so a square sheet never reads as portrait.
    /// </summary>
    public static string Of(double width, double height) => width >= height ? Landscape : Portrait;

    /// <summary>Exact after trimming and folding case. Holds no dictionary - the closed set
    /// has two members and one comparison (0.11).</summary>
    public static bool IsPortrait(string? orientation)
        => string.Equals(orientation?.Trim(), Portrait, StringComparison.OrdinalIgnoreCase);
}
