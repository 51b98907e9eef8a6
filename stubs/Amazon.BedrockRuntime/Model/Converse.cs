// Stand-in for the AWS SDK's Bedrock runtime model (package AWSSDK.BedrockRuntime, not served): the Converse
// request and response classes the project builds, reads and serializes (Json.NET, with the project's own
// converters for Document, MemoryStream and ConstantClass). Written from the project's callers; called members only.
namespace Amazon.BedrockRuntime.Model;

/// <summary>One Converse call: the model, the system prompt, the conversation and the sampling settings.</summary>
public class ConverseRequest
{
    public string? ModelId { get; set; }
    public List<SystemContentBlock>? System { get; set; }
    public List<Message>? Messages { get; set; }
    public InferenceConfiguration? InferenceConfig { get; set; }
}

/// <summary>The streamed form of a Converse call; it carries the same request as <see cref="ConverseRequest"/>.</summary>
public class ConverseStreamRequest
{
    public string? ModelId { get; set; }
    public List<SystemContentBlock>? System { get; set; }
    public List<Message>? Messages { get; set; }
    public InferenceConfiguration? InferenceConfig { get; set; }
}

/// <summary>Sampling settings; unset values stay null and are left out of the serialized request.</summary>
public class InferenceConfiguration
{
    public int? MaxTokens { get; set; }
    public float? Temperature { get; set; }
}

/// <summary>The answer to a Converse call.</summary>
public class ConverseResponse
{
    public ConverseOutput? Output { get; set; }
}

/// <summary>What the model produced: the reply message.</summary>
public class ConverseOutput
{
    public Message? Message { get; set; }
}
