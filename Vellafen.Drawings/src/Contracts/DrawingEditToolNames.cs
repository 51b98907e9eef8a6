using System.Linq;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The closed set of modes a drawing edit runs in: an automatic refinement pass
/// or a user's request.
/// </summary>
public static class DrawingEditModes
{
    /// <summary>
    /// These are the wire values of the mode, compared exactly, so the spelling must not change.
    /// </summary>
    public const string AutoRefine = "auto_refine";
    public const string UserRequested = "user_requested";

    public static readonly IReadOnlyList<string> All = [AutoRefine, UserRequested];
}

/// <summary>
/// The closed set of ways one drawing view can be aligned against another, or
/// released to move freely.
/// </summary>
public static class DrawingViewAlignments
{
    /// <summary>
    /// These share their spellings with the dimension orientations but form a separate vocabulary
    /// that also holds release.
    /// </summary>
    public const string Horizontal = "horizontal";
    public const string Vertical = "vertical";
    public const string Release = "release";

    public static readonly IReadOnlyList<string> All = [Horizontal, Vertical, Release];

    /// <summary>
    /// The alignment's canonical lower-case spelling, or null when it is one this
    /// vocabulary does not know.
    /// </summary>
    public static string? Canonical(string? alignment)
    {
        // Null or blank gives an empty token, which is not in All, so it canonicalizes to null.
        var token = (alignment ?? "").Trim().ToLowerInvariant();
        return All.Contains(token) ? token : null;
    }

    /// <summary>
    /// Whether the alignment needs a target view to align against — horizontal
    /// and vertical do, release does not.
    /// </summary>
    public static bool NeedsTargetView(string? alignment)
    {
        // Matching runs after canonicalization, so " Vertical " needs a target; an unknown
        // alignment needs none.
        var canonical = Canonical(alignment);
        return canonical == Horizontal || canonical == Vertical;
    }
}
