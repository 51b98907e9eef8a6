/*
 * Declares a single hold state, Open, for an assembly.
 */
namespace Vellafen.Drawings.Execution;

public enum AssemblyHold
{
    Open,
}
