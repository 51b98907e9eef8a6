namespace Vellafen.UpdateLauncher;

/// <summary>
/// The bar while the quiet installer runs, which reports no progress of its own: it starts at the
/// installing stage's 30% and closes in on, but never reaches, the restart stage's 90%.
/// </summary>
internal static class InstallerProgressEstimate
{
    public static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

    private const int Start = 30;
    private const int Ceiling = 89;

    /// <summary>Half of the way left is covered every <see cref="HalfWay"/>.</summary>
    private static readonly TimeSpan HalfWay = TimeSpan.FromSeconds(45);

    public static int PercentAfter(TimeSpan elapsed)
    {
        var left = Math.Pow(0.5, Math.Max(0, elapsed.TotalSeconds) / HalfWay.TotalSeconds);
        return Start + (int)((Ceiling - Start) * (1 - left));
    }
}
