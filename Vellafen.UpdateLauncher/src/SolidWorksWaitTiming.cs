namespace Vellafen.UpdateLauncher;

/// <summary>
/// How long the wait for SLDWORKS.exe instances watches them before acting, how often it polls
/// and when it gives up.
/// </summary>
sealed record SolidWorksWaitTiming(
    TimeSpan LeftoverExit,
    TimeSpan BeforeAsking,
    TimeSpan HungBeforeEnding,
    TimeSpan Poll,
    TimeSpan Ceiling)
{
    /// <summary>
    /// The usual timing.
    /// </summary>
    public static SolidWorksWaitTiming Default { get; } = new(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(400), TimeSpan.FromMinutes(15));

    /// <summary>
    /// How long an instance in this role is watched before it may be ended or the user asked.
    /// </summary>
    public TimeSpan For(SolidWorksRole role) => role == SolidWorksRole.Leftover ? LeftoverExit : BeforeAsking;
}
