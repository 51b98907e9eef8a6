namespace Vellafen.Drawings.Reference;

public sealed class AttachmentResolver
{
}
