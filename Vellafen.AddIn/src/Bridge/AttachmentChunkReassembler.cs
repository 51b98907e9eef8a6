using System.Collections.Concurrent;
using System.Text;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Joins chunked attachment uploads (a large image or document is sent as several chunks)
/// back into one complete attachment.
/// </summary>
internal sealed class AttachmentChunkReassembler
{
    /// <summary>Drop a partially-received upload idle for this long (a client that died mid-stream).</summary>
    private static readonly TimeSpan PartialTtl = TimeSpan.FromMinutes(10);

    /// <summary>How long a completed attachment stays claimable by its request.</summary>
    private static readonly TimeSpan CompletedTtl = TimeSpan.FromMinutes(30);

    private readonly TimeProvider _timeProvider;

    public AttachmentChunkReassembler()
        : this(TimeProvider.System) { }

    /// <param name="timeProvider">Clock abstraction so TTL eviction is testable.</param>
    public AttachmentChunkReassembler(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    private readonly ConcurrentDictionary<string, PartialUpload> _partials = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CompletedUpload> _completed = new(StringComparer.Ordinal);

    /// <summary>
    /// Buffers one chunk. Every rejection is reported as a failed outcome for that
    /// attachment rather than thrown, so it does not sink the request it is riding.
    /// </summary>
    public ChunkOutcome AddChunk(
        string attachmentId,
        string fileName,
        string contentType,
        int index,
        int total,
        long totalBytes,
        string sha256,
        string data
    )
    {
        // Each call first sweeps idle partials and stale completed uploads, so expiry happens only
        // as chunks arrive; with no traffic, nothing is evicted.
        EvictExpired();

        // Validation runs before GetOrAdd, so a rejected chunk never creates state for a new id.
        if (string.IsNullOrEmpty(attachmentId))
            return new ChunkOutcome(true, true, "missing attachmentId");
        if (total <= 0 || index < 0 || index >= total)
            return new ChunkOutcome(true, true, "invalid chunk index/total");

        // The declared size is bounded by the ceiling of the attachment's size class.
        long maxBytes = AttachmentMediaTypes.MaxBytesFor(AttachmentMediaTypes.SizeClassOf(contentType, fileName));
        // Zero or negative sizes are rejected too: a declared size of 0 could never match a
        // decoded payload.
        if (totalBytes <= 0 || totalBytes > maxBytes)
            return new ChunkOutcome(true, true, OversizeError(maxBytes));

        // The hash is required: it is checked once every chunk has arrived.
        if (string.IsNullOrEmpty(sha256))
            return new ChunkOutcome(true, true, "missing integrity hash");

        // A "finished" chunk with no data would complete the upload on missing input.
        if (data == null)
            return new ChunkOutcome(true, true, "missing chunk data");

        // Defaults are applied before the consistency check, so a chunk with an empty name and one
        // with "attachment" count as the same declaration.
        string declaredName = string.IsNullOrEmpty(fileName) ? "attachment" : fileName;
        string declaredType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;

        // The first chunk to arrive fixes the metadata; every later chunk must repeat it exactly.
        PartialUpload partial = _partials.GetOrAdd(
            attachmentId,
            _ => new PartialUpload
            {
                FileName = declaredName,
                ContentType = declaredType,
                Total = total,
                TotalBytes = totalBytes,
                Sha256 = sha256,
                LastActivityUtc = _timeProvider.GetUtcNow().UtcDateTime,
            }
        );

        // Chunks of one upload may arrive concurrently; the lock serializes them, since Chunks is
        // a plain Dictionary.
        lock (partial)
        {
            // Any disagreement abandons the whole upload, not just this chunk, because it is no
            // longer clear which declaration the hash belongs to.
            if (
                partial.Total != total
                || partial.TotalBytes != totalBytes
                || !string.Equals(partial.Sha256, sha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(partial.FileName, declaredName, StringComparison.Ordinal)
                || !string.Equals(partial.ContentType, declaredType, StringComparison.OrdinalIgnoreCase)
            )
            {
                _partials.TryRemove(attachmentId, out _);
                return new ChunkOutcome(true, true, "inconsistent chunk metadata");
            }

            partial.LastActivityUtc = _timeProvider.GetUtcNow().UtcDateTime;
            // A resent index overwrites the earlier chunk instead of counting twice toward Total.
            partial.Chunks[index] = data;

            // The held base64 is bounded by the base64 length of the size-class ceiling
            // during reception, so an oversized stream fails early instead of after
            // every chunk has arrived.
            long heldBase64 = partial.Chunks.Values.Sum(static chunk => (long)chunk.Length);
            // Example: a 3 MB ceiling allows 4 MB of held base64 (4 characters per 3 bytes), so a
            // stream declaring a small size but sending more is cut off here.
            if (heldBase64 > AttachmentMediaTypes.Base64Length(maxBytes))
            {
                _partials.TryRemove(attachmentId, out _);
                return new ChunkOutcome(true, true, OversizeError(maxBytes));
            }

            // Count equals Total only when every index 0..Total-1 is present, since indexes
            // outside that range were rejected above.
            if (partial.Chunks.Count < partial.Total)
                return new ChunkOutcome(false, false, null);

            // Finish runs inside the lock, so no later chunk for this id can interleave with
            // assembly.
            return Finish(attachmentId, partial);
        }
    }

    // Rendered in megabytes: raw byte counts are unreadable to the user.
    private static string OversizeError(long maxBytes) => "attachment exceeds the " + AttachmentMediaTypes.Megabytes(maxBytes) + " limit";

    private ChunkOutcome Finish(string attachmentId, PartialUpload partial)
    {
        // Capacity is only a hint; capped at int.MaxValue so the cast cannot overflow.
        StringBuilder base64 = new((int)Math.Min(partial.TotalBytes * 2, int.MaxValue));
        for (int i = 0; i < partial.Total; i++)
        {
            // Guards the join order; chunks are appended by index, not by arrival.
            if (!partial.Chunks.TryGetValue(i, out string chunk))
            {
                _partials.TryRemove(attachmentId, out _);
                return new ChunkOutcome(true, true, $"missing chunk {i}");
            }

            base64.Append(chunk);
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(base64.ToString());
        }
        catch (FormatException)
        {
            _partials.TryRemove(attachmentId, out _);
            return new ChunkOutcome(true, true, "corrupt base64 payload");
        }

        // Checked before hashing so a truncated or padded payload is reported as a length error
        // rather than a hash error.
        if (bytes.Length != partial.TotalBytes)
        {
            _partials.TryRemove(attachmentId, out _);
            return new ChunkOutcome(true, true, "byte length mismatch");
        }

        if (!string.Equals(Sha256Hex.Of(bytes), partial.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _partials.TryRemove(attachmentId, out _);
            return new ChunkOutcome(true, true, "hash mismatch");
        }

        // The partial is removed before the completed entry is stored, so a repeated final chunk
        // starts a new partial instead of re-finishing.
        _partials.TryRemove(attachmentId, out _);
        _completed[attachmentId] = new CompletedUpload(
            new FileAttachment
            {
                FileName = partial.FileName,
                ContentType = partial.ContentType,
                Data = Convert.ToBase64String(bytes),
            },
            _timeProvider.GetUtcNow().UtcDateTime
        );
        // Re-encoding normalizes the base64 (for example, stray whitespace accepted by the decoder
        // is dropped).
        return new ChunkOutcome(true, false, null);
    }

    /// <summary>The completed attachment, or null when the id is unknown or not yet complete. Does not consume it.</summary>
    public FileAttachment PeekCompleted(string attachmentId)
    {
        if (string.IsNullOrEmpty(attachmentId))
            return null;
        return _completed.TryGetValue(attachmentId, out CompletedUpload upload) ? upload.Attachment : null;
    }

    /// <summary>Drops any partial and completed state for an id (a rejected or cancelled prompt stream).</summary>
    public void Discard(string attachmentId)
    {
        if (string.IsNullOrEmpty(attachmentId))
            return;
        _partials.TryRemove(attachmentId, out _);
        _completed.TryRemove(attachmentId, out _);
    }

    /// <summary>
    /// Returns the completed attachment and restarts its TTL; the entry stays cached, so a retried
    /// request can take it again until Discard or expiry.
    /// </summary>
    public FileAttachment TakeCompleted(string attachmentId)
    {
        if (string.IsNullOrEmpty(attachmentId))
            return null;

        if (!_completed.TryGetValue(attachmentId, out CompletedUpload upload))
            return null;

        // The consuming request runs a live model turn; its own eviction sweep
        // must not drop the file from under it.
        _completed[attachmentId] = upload with { CompletedAtUtc = _timeProvider.GetUtcNow().UtcDateTime };
        return upload.Attachment;
    }

    private void EvictExpired()
    {
        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;
        // Enumerating a ConcurrentDictionary while removing from it is permitted and does not
        // throw.
        foreach ((string id, PartialUpload partial) in _partials)
        {
            if (now - partial.LastActivityUtc > PartialTtl)
                _partials.TryRemove(id, out _);
        }
        foreach ((string id, CompletedUpload completed) in _completed)
        {
            if (now - completed.CompletedAtUtc > CompletedTtl)
                _completed.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Fields are mutated only under a lock on the instance.
    /// </summary>
    private sealed class PartialUpload
    {
        public required string FileName;
        public required string ContentType;
        public required int Total;
        public required long TotalBytes;
        public required string Sha256;
        public DateTime LastActivityUtc;
        public readonly Dictionary<int, string> Chunks = new();
    }

    private sealed record CompletedUpload(FileAttachment Attachment, DateTime CompletedAtUtc);

    /// <summary>
    /// Result of buffering one chunk. <see cref="Failed"/> means the chunk names an attachment
    /// the engine rejects: the caller fails that attachment and keeps the request running
    /// (per-document failure isolation). <see cref="Finished"/> is set when the upload has
    /// ended, successfully or not.
    /// </summary>
    public readonly record struct ChunkOutcome(bool Finished, bool Failed, string Error);
}
