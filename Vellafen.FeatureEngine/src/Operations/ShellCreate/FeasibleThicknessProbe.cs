namespace Vellafen.FeatureEngine.Operations.ShellCreate;

/// <summary>
/// The largest wall thickness a probe found the shell to accept, how many trials it ran,
/// and why it stopped early (null when it ran to completion).
/// </summary>
public readonly record struct FeasibleThicknessProbe(double LargestAcceptedMm, int TrialsRun, string? StoppedBecause = null)
{
    /// <summary>
    /// A zero value means no trial thickness was accepted.
    /// </summary>
    public bool Found => LargestAcceptedMm > 0;

    /// <summary>
    /// Null StoppedBecause means the probe ran to completion, as the record's summary states.
    /// </summary>
    public bool Completed => StoppedBecause is null;
}
