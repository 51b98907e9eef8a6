/*
 * Outcomes that ISolidWorksProcesses reports when asked to end a process.
 */
namespace Vellafen.UpdateLauncher;

internal enum EndResult
{
    Ended,
    AlreadyGone,
    HasWindow,
    NotHung,
    Survived,
    Refused,
    Killed,
    Closed,
    Failed,
    SurvivedGrace,
    NotOurs,
}
