/*
 * Serializable shapes for stored chats: list entries, full chats with their messages and
 * attachments, and the result of editing a chat. Optional message fields are nullable and ignored
 * when null, so they are left out of the JSON instead of being written as null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Vellafen.Shared
{
    public sealed class ChatRecord
    {
        public string ChatId { get; set; } = "";

        public string Title { get; set; } = "";

        public long UpdatedAt { get; set; }
    }

    // One attachment a user message carried.
    public sealed class ChatAttachment
    {
        /// <summary>
        /// Explicit JSON names fix these keys in camelCase whatever the serializer's naming
        /// settings are.
        /// </summary>
        [JsonProperty("s3Key")]
        public string S3Key { get; set; } = "";

        [JsonProperty("fileName")]
        public string FileName { get; set; } = "";

        [JsonProperty("contentType")]
        public string ContentType { get; set; } = "";

        [JsonProperty("sizeBytes")]
        public long SizeBytes { get; set; }
    }

    public sealed class ChatMessage
    {
        public string Role { get; set; } = "";

        public string Text { get; set; } = "";

        /// <summary>
        /// A null list leaves the key out, while an empty list is still written as [].
        /// </summary>
        [JsonProperty("attachments", NullValueHandling = NullValueHandling.Ignore)]
        public List<ChatAttachment>? Attachments { get; set; }

        // The trace id of the streamed assistant reply; omitted when absent.
        [JsonProperty("traceId", NullValueHandling = NullValueHandling.Ignore)]
        public string? TraceId { get; set; }

        [JsonProperty("writeId", NullValueHandling = NullValueHandling.Ignore)]
        public string? WriteId { get; set; }

        // Omitted when absent, so messages without the marker are unaffected.
        [JsonProperty("verified", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Verified { get; set; }

        /// <summary>
        /// Kept as an untyped JObject, so whatever object is stored round-trips without a matching
        /// class.
        /// </summary>
        [JsonProperty("run", NullValueHandling = NullValueHandling.Ignore)]
        public JObject? Run { get; set; }
    }

    public sealed class ChatWithMessages
    {
        public string ChatId { get; set; } = "";

        public string Title { get; set; } = "";

        public long UpdatedAt { get; set; }

        public string InitialQuery { get; set; } = "";

        /// <summary>
        /// Starts as an empty list, so a chat with no messages serializes as [] instead of null.
        /// </summary>
        public List<ChatMessage> Messages { get; set; } = new();
    }

    public sealed class EditChatResult
    {
        public bool Success { get; set; }
        public int RemovedCount { get; set; }
        // Post-edit message list.
        public List<ChatMessage> Messages { get; set; } = new();
    }
}
