namespace Vellafen.Drawings.Execution;

public sealed record ValueCellPairing
{
}
