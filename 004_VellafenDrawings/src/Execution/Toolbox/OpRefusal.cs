namespace Vellafen.Drawings.Execution.Toolbox;

public sealed record OpRefusal
{
}
