namespace Vellafen.Drawings.Qa;

using Contracts;

/// <summary>
/// The kind tokens a laid-out view carries about itself.
/// </summary>
public static class SheetViewKinds
{
    /// <summary>
    /// The laid-out view's own tokens for what it is: its type, its orientation with any leading
    /// star mark removed, and its likely orientation — each trimmed, with missing and empty ones
    /// left out.
    /// </summary>
    public static IReadOnlyList<string> Delivered(ViewLayoutInfo view) =>
        new[] { view.Type, view.Orientation?.Trim().TrimStart('*'), view.LikelyOrientation }
            .Select(token => token?.Trim())
            .OfType<string>()
            .Where(token => token.Length > 0)
            .ToList();
}
