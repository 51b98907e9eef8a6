namespace Vellafen.Drawings.Qa;

public sealed record VisualRevision
{
}
