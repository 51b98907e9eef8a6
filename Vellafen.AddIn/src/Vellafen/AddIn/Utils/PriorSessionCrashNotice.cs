using System.Linq;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// In-memory (never persisted) carrier for the notice shown when the previous session's host
/// process died (<see cref="SessionExitKind.HostCrashed"/>).
/// </summary>
internal static class PriorSessionCrashNotice
{
    // Minutes resolution is the useful granularity here.
    private const string CrashTimeFormat = "MMM d, HH:mm";

    /// <summary>
    /// Where SolidWorks keeps its auto-recover copies; the exact path depends on the installed
    /// version and the Backup/Recover options.
    /// </summary>
    internal const string AutoRecoverFolderHint = @"%APPDATA%\SolidWorks\SOLIDWORKS <version>\swxauto (Tools > Options > Backup/Recover shows the exact path)";

    /// <summary>The notice text to show, or null when the previous session ended cleanly.</summary>
    internal static string? Message { get; private set; }

    /// <summary>The local date/time the prior session was last seen alive ("May 9, 14:05"), or
    /// null when the heartbeat is unknown.</summary>
    internal static string? CrashedAtDisplay { get; private set; }

    /// <summary>
    /// The notice exists exactly when a message was recorded; CrashedAtDisplay alone can be null
    /// even after a crash.
    /// </summary>
    internal static bool PreviousSessionCrashed => Message is not null;

    /// <summary>Record (and log as an error) the outcome of the session investigation.</summary>
    internal static void Record(IReadOnlyList<SessionExit> exits)
    {
        // Clearing first means a later Record with no crash, or a null list, leaves no stale
        // notice from an earlier call.
        Message = null; // reset before re-recording
        CrashedAtDisplay = null;
        if (exits is null) return;

        // Only the first HostCrashed exit is reported; any further crashes in the list are
        // ignored.
        SessionExit? crash = exits.FirstOrDefault(e => e.Kind == SessionExitKind.HostCrashed);
        if (crash is null) return;

        // Invariant culture keeps the month name in English regardless of the user's locale, e.g.
        // "May 9, 14:05".
        CrashedAtDisplay = crash.LastHeartbeatUtc?.ToLocalTime().ToString(CrashTimeFormat, System.Globalization.CultureInfo.InvariantCulture);

        // A crash with no known heartbeat still produces a notice, with a generic time phrase
        // instead of a date.
        string when = CrashedAtDisplay ?? "an earlier session";
        Message = "SolidWorks stopped unexpectedly during your last VELLAFEN session (" + when + "). Any unsaved changes from that session are not in your file. SolidWorks keeps auto-recover copies at " + AutoRecoverFolderHint + ". Turning on auto-save (Tools > Options > Backup/Recover) is the best protection for long runs.";
        Logger.Error("[SessionSentinel] " + Message);
    }

    /// <summary>Clear the crash notice.</summary>
    internal static void Clear()
    {
        Message = null;
        CrashedAtDisplay = null;
    }
}

/// <summary>
/// Remembers the failure an operation step hit and how often the retried run hit the SAME one, so
/// the run summary can report repeated failures before a recovery.
/// </summary>
public sealed class RepeatedFailureLog
{
    private string? _outstanding;
    private int _repeats;
    private readonly object _gate = new();

    /// <summary>
    /// True when <paramref name="failure"/> is a new one (not recorded yet); false when it repeats
    /// the outstanding one (each repeat counted).
    /// </summary>
    public bool IsNew(string failure)
    {
        lock (_gate)
        {
            // Ordinal comparison counts only exact text matches as repeats; differing case or
            // wording starts a new failure.
            if (string.Equals(_outstanding, failure, StringComparison.Ordinal))
            {
                _repeats++;
                return false;
            }

            _outstanding = failure;
            // A different failure replaces the outstanding one, so its repeat count is lost rather
            // than reported.
            _repeats = 0;
            return true;
        }
    }

    /// <summary>
    /// A step succeeded. Returns the repeat count of the outstanding failure (0 when it failed
    /// exactly once) or null when nothing was outstanding.
    /// </summary>
    public int? Recovered()
    {
        lock (_gate)
        {
            if (_outstanding is null) return null;
            // Three calls with the same text then Recovered returns 2, since the first occurrence
            // is not a repeat.
            int repeats = _repeats;
            _outstanding = null;
            _repeats = 0;
            return repeats;
        }
    }
}
