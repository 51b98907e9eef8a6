// Stand-in for the AWS SDK's Bedrock runtime model (package AWSSDK.BedrockRuntime, not served): messages and the
// content blocks they hold, as the project builds, reads and serializes them. Called members only.
using Amazon.Runtime.Documents;

namespace Amazon.BedrockRuntime.Model;

/// <summary>One turn of the conversation: who speaks and what the turn holds.</summary>
public class Message
{
    public ConversationRole? Role { get; set; }
    public List<ContentBlock>? Content { get; set; }
}

/// <summary>One piece of a message; exactly one of its members is set.</summary>
public class ContentBlock
{
    public string? Text { get; set; }
    public ImageBlock? Image { get; set; }
    public ToolUseBlock? ToolUse { get; set; }
    public ToolResultBlock? ToolResult { get; set; }
}

/// <summary>A piece of the system prompt.</summary>
public class SystemContentBlock
{
    public string? Text { get; set; }
}

/// <summary>An image sent to the model: its format ("png", "jpeg", ...) and its bytes.</summary>
public class ImageBlock
{
    public ImageFormat? Format { get; set; }
    public ImageSource? Source { get; set; }
}

public class ImageSource
{
    public MemoryStream? Bytes { get; set; }
}

/// <summary>A tool call the model asks for: its id, the tool's name and the arguments as a JSON document.</summary>
public class ToolUseBlock
{
    public string? ToolUseId { get; set; }
    public string? Name { get; set; }
    public Document Input { get; set; }
}

/// <summary>The answer to a tool call, matched to it by <see cref="ToolUseId"/>.</summary>
public class ToolResultBlock
{
    public string? ToolUseId { get; set; }
    public List<ToolResultContentBlock>? Content { get; set; }
}

public class ToolResultContentBlock
{
    public string? Text { get; set; }
    public Document Json { get; set; }
}

/// <summary>A tool offered to the model: name, description and the JSON schema of its input.</summary>
public class ToolSpecification
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public ToolInputSchema? InputSchema { get; set; }
}

public class ToolInputSchema
{
    public Document Json { get; set; }
}
