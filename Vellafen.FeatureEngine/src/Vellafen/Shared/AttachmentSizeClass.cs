namespace Vellafen.Shared;

/// <summary>The size class an attachment is held to.</summary>
public enum AttachmentSizeClass
{
    Document,
    Image,
    Cad,
}
