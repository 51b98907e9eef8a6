/*
 * Bit flags meant to combine, as the cut-list tool's QaUser | Edit does.
 */
namespace Vellafen.Drawings.Execution.Toolbox;

[Flags]
public enum ToolHops
{
    None = 0,
    Edit = 1,
    QaUser = 2,
    Compile = 4,
    Amend = 8,
    QaAuto = 16,
    Optional = 32,
    Task = 64,
}
