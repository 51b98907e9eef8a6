namespace Vellafen.Drawings.Execution.Toolbox;

public enum ProgramOpState
{
    Deviated,
    Missed,
    Satisfied,
    Skipped,
    Succeeded,
    Corrected,
    Dispatched,
    Did,
    NoEffect,
}
