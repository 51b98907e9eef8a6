namespace Vellafen.Drawings.Contracts;

public sealed record ViewAxisFrame
{
}
