using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The outcome of resolving a prompt request's attachments.
/// </summary>
internal sealed record AttachmentPayloadResolution(
    IReadOnlyList<FileAttachment> Attachments,
    IReadOnlyList<string> Missing
);

/// <summary>
/// Resolves the attachments a prompt request names: inline <c>data</c> entries pass
/// through, chunked entries are taken from the completed-upload cache. A chunked entry
/// that is not in the cache resolves to nothing and is reported as missing.
/// </summary>
internal static class AttachmentPayloadResolver
{
    /// <summary>
    /// Attachments are returned in request order; a null payload or one without an attachments
    /// array yields two empty lists.
    /// </summary>
    public static AttachmentPayloadResolution Resolve(
        JObject payload,
        AttachmentChunkReassembler chunkReassembler
    )
    {
        // The cache is required even when the payload has no chunked entries.
        ArgumentNullException.ThrowIfNull(chunkReassembler);

        List<FileAttachment> attachments = [];
        List<string> missing = [];
        if (payload?["attachments"] is not JArray array)
            return new AttachmentPayloadResolution(attachments, missing);

        foreach (JToken item in array)
        {
            string fileName = item["fileName"]?.ToString() ?? "attachment";
            string contentType = item["contentType"]?.ToString() ?? "application/octet-stream";
            string inlineData = item["data"]?.ToString();

            // Inline data takes precedence, so an entry with both data and an attachmentId never
            // touches the cache.
            if (!string.IsNullOrEmpty(inlineData))
            {
                attachments.Add(
                    new FileAttachment
                    {
                        FileName = fileName,
                        ContentType = contentType,
                        Data = inlineData,
                    }
                );
                continue;
            }

            string attachmentId = item["attachmentId"]?.ToString();
            FileAttachment assembled = string.IsNullOrEmpty(attachmentId)
                ? null
                : chunkReassembler.TakeCompleted(attachmentId);
            // Missing entries are reported by file name, so the defaulted name "attachment" can
            // appear more than once.
            if (assembled is null)
                missing.Add(fileName);
            else
                attachments.Add(assembled);
        }

        return new AttachmentPayloadResolution(attachments, missing);
    }
}
