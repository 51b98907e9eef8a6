namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A custom property captured by value: whether it exists, its stored text and its resolved value.
/// </summary>
public readonly record struct HeldProperty(
    bool Present,
    string Stored,
    string Resolved)
{
    /// <summary>
    /// The absent value uses empty strings rather than null, so callers can read Stored and
    /// Resolved without a null check.
    /// </summary>
    public static HeldProperty Absent { get; } = new(false, "", "");
}
