/*
 * Turns persisted attachment references back into inline base64 attachments by downloading each
 * referenced object through the chat persistence service. A reference is skipped if it is null,
 * has no key, downloads as null or empty bytes, or fails to download. The returned list can
 * therefore be shorter than the input, and it never holds a null entry.
 */
using Vellafen.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FileAttachment = Vellafen.AddIn.Core.Bridge.FileAttachment;

// ReSharper disable once CheckNamespace
#nullable enable
namespace Vellafen.AddIn.Core.Chat;

/// <summary>
/// Reference attachments persist as {fileName, mimeType, S3Key}. Resending on a later turn must
/// read the file straight from S3, otherwise the backend's ResolveAttachments hydrates a thin
/// parent message down to files: [] and the turn proceeds blind.
/// </summary>
public sealed class PersistedAttachmentHydrator
{
    private readonly ChatPersistenceService _chatPersistence;

    public PersistedAttachmentHydrator(ChatPersistenceService chatPersistence)
    {
        // The persistence service is required, so construction fails at once rather than on the
        // first hydrate.
        _chatPersistence = chatPersistence ?? throw new ArgumentNullException(nameof(chatPersistence));
    }

    public async Task<List<FileAttachment>> HydrateAsync(
        IEnumerable<ChatAttachment>? references,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var hydrated = new List<FileAttachment>();
        // A null sequence yields an empty list, not null, so callers can iterate the result
        // directly.
        if (references is null)
        {
            return hydrated;
        }

        foreach (var reference in references)
        {
            if (reference is null || string.IsNullOrWhiteSpace(reference.S3Key))
            {
                continue;
            }

            // Each download is handled on its own. Any exception, including one raised by
            // cancellation, is logged and the loop moves on to the next reference.
            try
            {
                var bytes = await _chatPersistence
                    .DownloadAttachmentBytesAsync(reference.S3Key, cancellationToken)
                    .ConfigureAwait(false);

                if (bytes is null || bytes.Length == 0)
                {
                    Utils.Logger.Warn($"[Attachments] S3 hydrate skipped empty payload for {reference.S3Key}");
                    continue;
                }

                // Missing names and content types fall back to generic defaults, so the attachment
                // can still be sent.
                hydrated.Add(new FileAttachment
                {
                    FileName = string.IsNullOrWhiteSpace(reference.FileName) ? "attachment" : reference.FileName,
                    ContentType = string.IsNullOrWhiteSpace(reference.ContentType)
                        ? "application/octet-stream"
                        : reference.ContentType,
                    Data = Convert.ToBase64String(bytes)
                });
            }
            catch (Exception ex)
            {
                Utils.Logger.Warn($"[Attachments] S3 hydrate failed for {reference.S3Key}: {ex.Message}");
            }
        }

        return hydrated;
    }
}
