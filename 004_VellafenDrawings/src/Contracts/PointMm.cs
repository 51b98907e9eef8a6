namespace Vellafen.Drawings.Contracts;

public readonly record struct PointMm
{
}
