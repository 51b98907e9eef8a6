namespace Vellafen.Shared;

/// <summary>
/// Bounded recovery policy for <c>lockConflict</c>.
/// </summary>
public static class ModelThrottle
{
    /// <summary>How long the counter window is: large enough that no normal
    /// conversation comes near it, and small enough that somebody hammering an
    /// expensive tool is back within a minute.</summary>
    public const int WindowSeconds = 60;

    /// <summary>
    /// The same 60 seconds as WindowSeconds, exposed as a TimeSpan.
    /// </summary>
    public static TimeSpan Window => TimeSpan.FromSeconds(WindowSeconds);
}
