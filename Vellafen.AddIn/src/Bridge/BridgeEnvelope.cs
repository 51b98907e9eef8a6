/*
 * Plain data carriers: a bridge message with its JSON payload, and a named, typed file attachment.
 */
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    public class BridgeEnvelope
    {
        public string Type { get; set; }
        public string RequestId { get; set; }
        public JObject Payload { get; set; }
    }

    public class FileAttachment
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// Base64 text; reassembled chunked uploads store it re-encoded from the verified decoded
        /// bytes.
        /// </summary>
        public string Data { get; set; }
    }
}
