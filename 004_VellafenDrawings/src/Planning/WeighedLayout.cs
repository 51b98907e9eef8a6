namespace Vellafen.Drawings.Planning;

public sealed record WeighedLayout
{
}
