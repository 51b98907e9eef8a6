/*
 * Holds one generation attempt's outcome as a record that Newtonsoft.Json serializes with
 * snake_case keys: the request, active document type, success or error, duration, user and
 * generated code length.
 */
using System;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Feedback
{
    internal class GenerationLogEntry
    {
        [JsonProperty("timestamp")] public DateTime Timestamp { get; set; }
        /// <summary>
        /// Get-only with an initializer, so every serialized entry carries "generation" as its
        /// type.
        /// </summary>
        [JsonProperty("type")] public string Type { get; } = "generation";
        [JsonProperty("user_request")] public string UserRequest { get; set; }
        [JsonProperty("active_doc_type")] public string ActiveDocType { get; set; }
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("error_message")] public string ErrorMessage { get; set; }
        [JsonProperty("duration_ms")] public double DurationMs { get; set; }
        [JsonProperty("user_name")] public string UserName { get; set; }
        [JsonProperty("generated_code_length")] public int GeneratedCodeLength { get; set; }
    }
}
