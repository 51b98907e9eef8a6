namespace Vellafen.Drawings.Contracts;

public sealed class BriefFeature
{
}
