namespace Vellafen.AddIn.Utils;

/// <summary>
/// The liveness-marker record for one loaded VELLAFEN session.
/// </summary>
internal sealed class SessionRecord
{
    /// <summary>
    /// Pid alone can be reused by a later process, so it is paired with ProcessStartUtc to identify
    /// the host.
    /// </summary>
    public int Pid { get; set; }

    /// <summary>The host process name.</summary>
    public string HostProcess { get; set; } = string.Empty;

    /// <summary>The host process start time (UTC), as text; guards against PID reuse.</summary>
    public string ProcessStartUtc { get; set; } = string.Empty;

    /// <summary>The last time the session was seen alive.</summary>
    public string LastHeartbeatUtc { get; set; } = string.Empty;

    /// <summary>Name of the session's current stage.</summary>
    public string Stage { get; set; } = string.Empty;

    /// <summary>The add-in version.</summary>
    public string AddInVersion { get; set; } = string.Empty;

    /// <summary>The batch last seen running, if any.</summary>
    public string? UnfinishedBatch { get; set; }
}
