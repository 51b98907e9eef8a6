/*
 * Turns chat messages and their attachments into the JSON objects that pane chat and agent-run
 * requests send. CollectReferenceAttachments gathers the distinct attachments from user turns.
 * ToJArray turns a list of attachments into JSON objects, filling in a default name and content
 * type when they are missing. ToMessageWire builds one message object and reuses ToJArray for its
 * attachments. ResolveAttachmentKind maps the result of AttachmentFormats.Classify to a kind
 * string. Every member is static and no state is shared between calls.
 */
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Chat;

/// <summary>
/// Attachment wire used by pane chat and agent-run requests.
/// </summary>
public static class ChatAttachmentCatalog
{
    /// <summary>Reference attachments from the conversation wire (user turns only).</summary>
    public static List<ChatAttachment> CollectReferenceAttachments(IEnumerable<ChatMessage>? messages)
    {
        var list = new List<ChatAttachment>();
        // Keys are compared ordinally, so two keys that differ only in letter case count as
        // distinct attachments.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (messages is null) return list;

        foreach (var msg in messages)
        {
            // The role match ignores case, so "User" counts as a user turn; a null role fails the
            // comparison and the turn is skipped.
            if (!string.Equals(msg.Role, "user", StringComparison.OrdinalIgnoreCase))
                continue;
            if (msg.Attachments is null || msg.Attachments.Count == 0)
                continue;

            foreach (var att in msg.Attachments)
            {
                // An attachment with no S3 key is dropped, because that key is what identifies an
                // attachment here.
                if (att is null || string.IsNullOrWhiteSpace(att.S3Key)) continue;
                // Add returns false for a key already in the set, so the first occurrence wins: a
                // key that appears in turns 1 and 3 is kept only from turn 1.
                if (!seen.Add(att.S3Key)) continue;
                list.Add(att);
            }
        }

        return list;
    }

    public static JArray ToJArray(IReadOnlyList<ChatAttachment>? attachments)
    {
        var arr = new JArray();
        // A null or empty input gives an empty array, never null, so callers can test Count
        // directly.
        if (attachments is null || attachments.Count == 0) return arr;

        foreach (var att in attachments)
        {
            // Entries without a key are skipped, so the output can be shorter than the input; a
            // missing name or content type gets a fixed default.
            if (att is null || string.IsNullOrWhiteSpace(att.S3Key)) continue;
            arr.Add(new JObject
            {
                ["s3Key"] = att.S3Key,
                ["fileName"] = att.FileName ?? "attachment",
                ["contentType"] = att.ContentType ?? "application/octet-stream",
                ["sizeBytes"] = att.SizeBytes
            });
        }

        return arr;
    }

    public static JObject ToMessageWire(ChatMessage message)
    {
        var obj = new JObject
        {
            ["role"] = message.Role ?? "user",
            ["text"] = message.Text ?? ""
        };
        var attachments = ToJArray(message.Attachments);
        // The attachments property is left out when nothing survived ToJArray, including when
        // every attachment lacked a key.
        if (attachments.Count > 0) obj["attachments"] = attachments;
        if (!string.IsNullOrWhiteSpace(message.TraceId)) obj["traceId"] = message.TraceId;
        // Verified is written whenever it has a value, so an explicit false is sent while null is
        // left out.
        if (message.Verified is not null) obj["verified"] = message.Verified.Value;
        // Run is cast to JToken and sent only if it has child values, so an empty run object is
        // left out.
        if (message.Run is not null && ((JToken)message.Run).HasValues) obj["run"] = message.Run;
        return obj;
    }

    /// <summary>
    /// Any classification other than Document or SolidWorksDrawing, including the default branch,
    /// maps to "image".
    /// </summary>
    public static string ResolveAttachmentKind(ChatAttachment? metadata) =>
        AttachmentFormats.Classify(metadata?.ContentType, metadata?.FileName) switch
        {
            AttachmentKind.Document => "document",
            AttachmentKind.SolidWorksDrawing => "drawing",
            _ => "image"
        };
}
