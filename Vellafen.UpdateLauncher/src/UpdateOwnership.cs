namespace Vellafen.UpdateLauncher;

/// <summary>
/// Which SLDWORKS.exe processes belong to this update: the SolidWorks being updated itself, or
/// one it started, and in both cases one that was already running when the launcher started.
/// Start times guard against reused pids: a pid alone names a process only while it lives.
/// </summary>
internal sealed class UpdateOwnership
{
    private readonly int _solidWorksPid;
    private readonly DateTime? _solidWorksStartedUtc;
    private readonly DateTime _launcherStartedUtc;
    private readonly IReadOnlyDictionary<int, int> _parentOf;

    public UpdateOwnership(int solidWorksPid, DateTime? solidWorksStartedUtc, DateTime launcherStartedUtc, IReadOnlyDictionary<int, int> parentOf)
    {
        _solidWorksPid = solidWorksPid;
        _solidWorksStartedUtc = solidWorksStartedUtc;
        _launcherStartedUtc = launcherStartedUtc;
        _parentOf = parentOf;
    }

    public bool Owns(SolidWorksProcessSnapshot process)
    {
        // Without both start times nothing can be told apart from a stranger with a reused pid.
        if (_solidWorksStartedUtc is not { } solidWorksStarted || process.StartedUtc is not { } started)
            return false;
        // Started after the launcher: someone opened it during the update, so it is not a leftover.
        if (started > _launcherStartedUtc)
            return false;
        if (process.Pid == _solidWorksPid)
            return started == solidWorksStarted;
        // A child cannot be older than its parent; an older one names a reused parent pid.
        return _parentOf.TryGetValue(process.Pid, out var parent) && parent == _solidWorksPid && started >= solidWorksStarted;
    }
}
