/*
 * Converts Bedrock Converse request pieces (system blocks, messages, tool specifications and SDK
 * Document trees) into System.Text.Json nodes shaped for OpenAI Chat Completions.
 * BuildOpenAiMessages walks the messages in order and hands each one by role to a user or
 * assistant appender that adds entries to one shared array. A user message can become a user entry
 * followed by one tool entry per tool result. An assistant message becomes a single entry that
 * carries tool_calls when it contains tool uses. Tool schemas, tool inputs and tool results all
 * pass through the recursive DocumentToJsonNode conversion, and no state is kept between calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Amazon.BedrockRuntime.Model;
using Amazon.Runtime.Documents;
using Document = Amazon.Runtime.Documents.Document;

namespace Vellafen.AddIn.Core.Llm;

/// <summary>
/// Converts Bedrock Converse-style messages to OpenAI Chat Completions JSON.
/// </summary>
public static class OpenAiBedrockMessageConverter
{
    /// <summary>Concatenates string parts from Bedrock <see cref="SystemContentBlock"/> entries (guardrail blocks have empty text).</summary>
    public static string ConcatenateSystemBlocks(IReadOnlyList<SystemContentBlock> system)
    {
        // Joining skips empty texts, so blocks "a", "" and "b" give "a\nb" rather than "a\n\nb"; a
        // null or empty list gives "".
        if (system == null || system.Count == 0)
            return "";

        var parts = new List<string>();
        foreach (var block in system)
        {
            if (!string.IsNullOrEmpty(block.Text))
                parts.Add(block.Text);
        }

        return string.Join("\n", parts);
    }

    /// <summary>
    /// Builds the messages array for POST /chat/completions. Prepends a system message when <paramref name="systemPrompt"/> is non-empty.
    /// </summary>
    public static JsonArray BuildOpenAiMessages(string? systemPrompt, IReadOnlyList<Message> bedrockMessages)
    {
        var arr = new JsonArray();

        // A null, empty or whitespace-only prompt adds no system entry, so the array starts with
        // the first converted message.
        if (!string.IsNullOrWhiteSpace(systemPrompt))
        {
            arr.Add(new JsonObject
            {
                ["role"] = "system",
                ["content"] = systemPrompt
            });
        }

        if (bedrockMessages == null)
            return arr;

        foreach (var m in bedrockMessages)
        {
            // The comparison ignores case, so "user" and "User" both match; a null role becomes ""
            // and, like any other role, the message is dropped.
            var role = (m.Role ?? "").ToString();
            if (string.Equals(role, "User", StringComparison.OrdinalIgnoreCase))
                AppendUserMessage(arr, m);
            else if (string.Equals(role, "Assistant", StringComparison.OrdinalIgnoreCase))
                AppendAssistantMessage(arr, m);
        }

        return arr;
    }

    private static void AppendUserMessage(JsonArray arr, Message m)
    {
        var contentParts = new JsonArray();
        var toolResults = new List<ContentBlock>();

        // Null Content counts as empty, and one block can supply text, an image and a tool result
        // at once.
        foreach (var cb in m.Content ?? Enumerable.Empty<ContentBlock>())
        {
            if (!string.IsNullOrEmpty(cb.Text))
            {
                contentParts.Add(new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = cb.Text
                });
            }

            if (cb.Image != null)
            {
                // A missing format defaults to png, so an image with no format becomes a data URL
                // starting "data:image/png;base64,".
                var fmt = cb.Image.Format?.ToString() ?? "png";
                var mime = "image/" + fmt;
                if (fmt == "jpeg")
                    mime = "image/jpeg";
                var ms = cb.Image.Source?.Bytes;
                if (ms != null)
                {
                    // Rewinding includes bytes already read from the source stream, which must
                    // therefore be seekable; the copy leaves that stream positioned at its end.
                    ms.Position = 0;
                    using var ms2 = new MemoryStream();
                    ms.CopyTo(ms2);
                    var b64 = Convert.ToBase64String(ms2.ToArray());
                    contentParts.Add(new JsonObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject { ["url"] = $"data:{mime};base64,{b64}" }
                    });
                }
            }

            if (cb.ToolResult != null)
                toolResults.Add(cb);
        }

        // A message that holds only tool results adds no user entry, only the tool entries below.
        if (contentParts.Count > 0)
        {
            arr.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = contentParts
            });
        }

        // Tool entries go after the user entry, in block order; a missing ToolUseId becomes "".
        foreach (var tr in toolResults)
        {
            var trBlock = tr.ToolResult!;
            var id = trBlock.ToolUseId ?? "";
            var contentStr = ToolResultToJsonString(trBlock);
            arr.Add(new JsonObject
            {
                ["role"] = "tool",
                ["tool_call_id"] = id,
                ["content"] = contentStr
            });
        }
    }

    private static void AppendAssistantMessage(JsonArray arr, Message m)
    {
        var textParts = new List<string>();
        var toolUses = new List<ToolUseBlock>();

        foreach (var cb in m.Content ?? Enumerable.Empty<ContentBlock>())
        {
            if (!string.IsNullOrEmpty(cb.Text))
                textParts.Add(cb.Text);
            if (cb.ToolUse != null)
                toolUses.Add(cb.ToolUse);
        }

        // Without tool uses, content is always a string, with text parts joined without separator
        // and "" when there is no text.
        if (toolUses.Count == 0)
        {
            arr.Add(new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = textParts.Count > 0 ? string.Join("", textParts) : ""
            });
            return;
        }

        var obj = new JsonObject
        {
            ["role"] = "assistant"
        };
        // With tool calls present, content is JSON null instead of "" when the message has no
        // text.
        if (textParts.Count > 0)
            obj["content"] = string.Join("", textParts);
        else
            obj["content"] = null;

        var calls = new JsonArray();
        foreach (var tu in toolUses)
        {
            // Arguments are sent as a JSON string, not an object, and fall back to "{}" when the
            // input is null or cannot be converted.
            var argsStr = ToolUseInputToJsonString(tu.Input);
            calls.Add(new JsonObject
            {
                ["id"] = tu.ToolUseId ?? "",
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tu.Name ?? "",
                    ["arguments"] = argsStr
                }
            });
        }

        obj["tool_calls"] = calls;
        arr.Add(obj);
    }

    public static string ToolUseInputToJsonString(Document? input)
    {
        if (input == null)
            return "{}";

        // Any failure, such as the NotSupportedException for an unhandled Document kind, yields
        // "{}" instead of propagating.
        try
        {
            var node = DocumentToJsonNode(input);
            return node?.ToJsonString() ?? "{}";
        }
        catch
        {
            return "{}";
        }
    }

    public static string ToolResultToJsonString(ToolResultBlock tr)
    {
        if (tr.Content == null)
            return "{}";

        // The first sub-block that converts without throwing wins, with text preferred over Json.
        // A block with neither yields "{}" immediately, because a null Json converts to an empty
        // object, so only an exception moves on: for example, a throwing Json block followed by
        // text "ok" yields "ok".
        foreach (var sub in tr.Content)
        {
            try
            {
                if (!string.IsNullOrEmpty(sub.Text))
                    return sub.Text;
                var node = DocumentToJsonNode(sub.Json);
                return node?.ToJsonString() ?? "{}";
            }
            catch
            {
                // Try next sub-block
            }
        }

        // Reached only when the content list is empty or every sub-block threw.
        return "{}";
    }

    public static JsonArray BuildToolsArray(IReadOnlyList<ToolSpecification> specs)
    {
        var tools = new JsonArray();
        foreach (var spec in specs)
        {
            // A missing schema, or one that does not convert to an object (for example, a list),
            // becomes an empty parameters object.
            var fn = new JsonObject
            {
                ["name"] = spec.Name ?? "",
                ["description"] = spec.Description ?? "",
                ["parameters"] = spec.InputSchema?.Json is { } inputDoc
                    ? DocumentToJsonNode(inputDoc) as JsonObject ?? new JsonObject()
                    : new JsonObject()
            };
            tools.Add(new JsonObject
            {
                ["type"] = "function",
                ["function"] = fn
            });
        }

        return tools;
    }

    /// <summary>Converts an SDK <see cref="Document"/> tree to JSON (Bedrock tool schemas, tool inputs/results).</summary>
    internal static JsonNode? DocumentToJsonNode(Document? doc)
    {
        // A missing document becomes an empty object, whereas a Document that holds null becomes
        // JSON null in the core method.
        if (doc == null)
            return new JsonObject();
        return DocumentToJsonNodeCore(doc.Value);
    }

    private static JsonNode? DocumentToJsonNodeCore(Document doc)
    {
        if (doc.IsNull())
            return null;
        if (doc.IsBool())
            return JsonValue.Create(doc.AsBool());
        if (doc.IsString())
            return JsonValue.Create(doc.AsString());
        if (doc.IsInt())
            return JsonValue.Create(doc.AsInt());
        if (doc.IsLong())
            return JsonValue.Create(doc.AsLong());
        if (doc.IsDouble())
            return JsonValue.Create(doc.AsDouble());
        if (doc.IsList())
        {
            var arr = new JsonArray();
            // Elements and dictionary values recurse through DocumentToJsonNode, so nesting depth
            // is limited only by the call stack.
            foreach (var e in doc.AsList())
                arr.Add(DocumentToJsonNode(e));
            return arr;
        }

        if (doc.IsDictionary())
        {
            var obj = new JsonObject();
            foreach (var kv in doc.AsDictionary())
                obj[kv.Key] = DocumentToJsonNode(kv.Value);
            return obj;
        }

        // BuildToolsArray does not catch this, so an unsupported schema value aborts building the
        // whole tools array.
        throw new NotSupportedException($"Unsupported Document type: {doc.Type}");
    }
}
