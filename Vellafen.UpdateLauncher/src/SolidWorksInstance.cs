namespace Vellafen.UpdateLauncher;

/// <summary>
/// A running SLDWORKS.exe with the role it was given and how long it has been watched in that
/// role (<see cref="InState"/>) and hung (<see cref="HungFor"/>).
/// </summary>
internal sealed record SolidWorksInstance(SolidWorksProcessSnapshot Process, SolidWorksRole Role, TimeSpan InState, TimeSpan HungFor)
{
    public int Pid => Process.Pid;

    /// <summary>A window that does not answer; a process without a window is never hung.</summary>
    public bool IsHung => Process.HasVisibleWindow && !Process.IsResponding;

    /// <summary>One line for the log.</summary>
    public string Describe() =>
        FormattableString.Invariant(
            $"pid={Pid} role={Role} window={Process.HasVisibleWindow} responding={Process.IsResponding} started={Process.StartedUtc?.ToString("o") ?? "unknown"} for={InState.TotalSeconds:F0}s{(IsHung ? $" hung={HungFor.TotalSeconds:F0}s" : "")}");
}
