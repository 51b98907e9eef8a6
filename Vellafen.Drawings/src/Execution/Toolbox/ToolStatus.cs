/*
 * Nine statuses; OK and Done alias Ok, the status Verify checks before recounting.
 */
namespace Vellafen.Drawings.Execution.Toolbox;

public enum ToolStatus
{
    Noop,
    Unverified,
    Ok,
    Refused,
    Incomplete,
    Poisoned,
    Failed,
    Hung,
    Abandoned,
    OK = Ok,
    Done = Ok,
}
