namespace Vellafen.Drawings.Execution;

public sealed record UndimensionedView
{
}
