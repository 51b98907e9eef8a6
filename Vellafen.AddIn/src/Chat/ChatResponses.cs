using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Chat
{
    /// <summary>
    /// Decodes the bodies a backend's own chat routes return, in the managed backend's camelCase shapes.
    /// </summary>
    public static class ChatResponses
    {
        /// <summary>
        /// Matches what the management API serialises — camelCase.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        };

        /// <summary>The listing is the JSON <em>array</em> the endpoint returns — not a wrapper object.</summary>
        public static List<ChatRecord> Listed(string body)
            => JsonConvert.DeserializeObject<List<ChatRecord>>(body, JsonSettings) ?? new List<ChatRecord>();

        /// <summary>
        /// Returns null for a literal "null" body. Malformed JSON throws, which the callers catch.
        /// </summary>
        public static ChatWithMessages? One(string body)
            => JsonConvert.DeserializeObject<ChatWithMessages>(body, JsonSettings);

        /// <summary>
        /// Returns null for a "null" body, which the caller replaces with its own failure result.
        /// </summary>
        public static EditChatResult? Edited(string body)
            => JsonConvert.DeserializeObject<EditChatResult>(body, JsonSettings);

        /// <summary>Reads the <c>url</c> member of the attachment endpoint's response.</summary>
        public static string? AttachmentUrl(string body)
            => JObject.Parse(body)["url"]?.ToString();
    }
}
