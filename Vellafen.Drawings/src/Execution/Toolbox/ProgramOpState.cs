namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>How one op of a program ran (the executor's four states; the readers' names for them are the same values).</summary>
public enum ProgramOpState
{
    Deviated,
    Missed,
    Satisfied,
    Skipped,
    Succeeded = Satisfied,
    Corrected = Deviated,
    Dispatched = Satisfied,
    Did = Satisfied,
    NoEffect = Missed,
}
