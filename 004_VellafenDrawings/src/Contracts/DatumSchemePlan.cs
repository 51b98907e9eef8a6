namespace Vellafen.Drawings.Contracts;

public sealed class DatumSchemePlan
{
}
