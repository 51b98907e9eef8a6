namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// A reference file picked in the side panel: the attachment's identity
/// (AttachmentId + FileName) plus its file type.
/// </summary>
internal sealed record PickedReferenceFilePayload(string AttachmentId, string FileName, string FileType);
