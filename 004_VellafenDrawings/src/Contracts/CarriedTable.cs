namespace Vellafen.Drawings.Contracts;

public sealed record CarriedTable
{
}
