namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The mark value families across every <c>SelectMulti</c> caller share.
/// </summary>
/// <remarks>
/// SolidWorks treats a <c>-1</c> mark as a match-anything value. A caller tagging two
/// targets in one batch must keep every mark distinct and nonnegative, or the engine's
/// own tags match a caller's <c>-1</c> and act on geometry the caller named
/// independently.
/// </remarks>
public static class SelectionMarks
{
    /// <summary>
    /// Match every entity regardless of mark. No write ever sends it.
    /// </summary>
    public const int All = -1;

    /// <summary>
    /// The unmarked value. A batch's first target needs no tag of its own.
    /// </summary>
    public const int Unmarked = 0;

    /// <summary>
    /// The first marked target. Every follow-on target in the same batch takes a
    /// value above this.
    /// </summary>
    public const int First = 1;
}
