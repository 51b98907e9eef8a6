namespace Vellafen.UpdateLauncher;

/// <summary>One SLDWORKS.exe as a single sweep saw it.</summary>
/// <param name="StartedUtc">Null when the process's start time cannot be read (another session or elevation).</param>
internal sealed record SolidWorksProcessSnapshot(int Pid, DateTime? StartedUtc, bool HasVisibleWindow, bool IsResponding);
