namespace Vellafen.Shared;

/// <summary>How an attachment is handed to the model.</summary>
public enum AttachmentDelivery
{
    InlineText,
    Image,
    Pdf,
    DocumentBlock,
    BinaryDocument,
    ClaudeImageBase64 = Image,
}
