namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// How a rebuild went, judged from what the model's own feature tree recorded.
/// </summary>
/// <remarks>
/// The distinction between <see cref="Warning"/> and <see cref="Blocking"/> is the
/// point of carrying more than pass/fail.
/// </remarks>
public enum FeatureErrorState
{
    /// <summary>There was no feature to read an error from.</summary>
    NoFeature,

    /// <summary>The rebuild left no error anywhere in the tree.</summary>
    Clean,

    /// <summary>Something in the tree recorded a warning the rebuild accepted.</summary>
    Warning,

    /// <summary>An operation failed to produce its feature.</summary>
    Blocking,

    /// <summary>
    /// No error read back disproved the rebuild, but the tally could not be trusted:
    /// reading the feature tree depends on COM enumeration.
    /// </summary>
    Unread,
}
