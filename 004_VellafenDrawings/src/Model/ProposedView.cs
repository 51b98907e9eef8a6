namespace Vellafen.Drawings.Model;

public sealed record ProposedView
{
}
