/*
 * Converts provider-neutral ModelMessage lists into the JSON shapes of OpenAI Chat Completions:
 * the messages array, the tool_choice value and the tools array. BuildOpenAiMessages places the
 * system prompt first, then sends each message to AppendUserMessage or AppendAssistantMessage by
 * role. Both paths turn attachments through FileToJson, which routes images to ImageToJson and
 * documents to DocumentToJson, and skips any file whose payload cannot be extracted. The class
 * holds no state beyond constants, so every method depends only on its arguments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Vellafen.Shared;

public static class OpenAiModelMessageConverter
{
    private const string RoleKey = "role";
    private const string ContentKey = "content";
    private const string TypeKey = "type";
    private const string SystemRole = "system";
    private const string UserRole = "user";
    private const string AssistantRole = "assistant";
    private const string ToolRole = "tool";
    private const string FunctionType = "function";
    private const string TextPartType = "text";
    private const string ImagePartType = "image_url";
    private const string FilePartType = "file";
    private const string ToolChoiceAuto = "auto";
    private const string ToolChoiceRequired = "required";

    public static JsonArray BuildOpenAiMessages(string systemPrompt, IReadOnlyList<ModelMessage> messages)
    {
        // OpenAI keeps the system prompt inline in the messages array.
        var arr = new JsonArray();
        // A null, empty or whitespace prompt adds no system entry, so the array can start with a
        // user or assistant message.
        if (!string.IsNullOrWhiteSpace(systemPrompt))
        {
            var sys = new JsonObject();
            sys[RoleKey] = SystemRole;
            sys[ContentKey] = systemPrompt;
            arr.Add(sys);
        }

        // Null messages still return the array, holding the system entry or nothing.
        if (messages == null)
        {
            return arr;
        }

        foreach (var m in messages)
        {
            // Every role other than User takes the assistant path, so the array never gets a
            // second system message from this loop.
            if (m.Role == ModelRole.User)
            {
                AppendUserMessage(arr, m);
            }
            else
            {
                AppendAssistantMessage(arr, m);
            }
        }

        return arr;
    }

    /// <summary>
    /// Emits one of two shapes. With tool results: one tool message per result, in order, then at
    /// most one user message holding the results' files followed by this message's own text and
    /// files. Without them: a single user message of text and file blocks. For example, two tool
    /// results plus one text part give two tool messages and a user message with one text block.
    /// </summary>
    private static void AppendUserMessage(JsonArray arr, ModelMessage message)
    {
        var parts = message.Parts ?? new List<ModelPart>();

        // Tool results are emitted as separate `tool` messages, then any
        // user-side attachments on the same ModelMessage are emitted as a
        // standalone follow-up user message (OpenAI's tool message doesn't
        // understand image or document content blocks).
        var toolResults = parts
            .Where(p => p.ToolResult != null)
            .Select(p => p.ToolResult!)
            .ToList();

        foreach (var r in toolResults)
        {
            var toolMsg = new JsonObject();
            toolMsg[RoleKey] = ToolRole;
            // A missing call id is written as an empty string rather than omitted.
            toolMsg["tool_call_id"] = r.ToolCallId ?? "";
            // A failed tool result must be visible to the model, so errors are marked.
            toolMsg[ContentKey] = r.Status == ModelToolResultStatus.Error
                ? "[tool_error] " + ToolResultToJsonString(r)
                : ToolResultToJsonString(r);
            arr.Add(toolMsg);
        }

        if (toolResults.Count > 0)
        {
            // Any companion file/image attached to a tool result must become a
            // standalone user message; Chat Completions only carries text on the
            // tool message itself.
            var companionParts = new JsonArray();
            foreach (var r in toolResults)
            {
                foreach (var toolPart in r.Parts ?? new List<ModelPart>())
                {
                    // Only the File of each tool-result part is read here; a part's text is not
                    // added to this companion message.
                    var companion = FileToJson(toolPart.File);
                    if (companion != null)
                    {
                        companionParts.Add(companion);
                    }
                }
            }

            // A part holding both text and a file yields two blocks, text first.
            foreach (var part in parts)
            {
                if (!string.IsNullOrEmpty(part.Text))
                {
                    var t = new JsonObject();
                    t[TypeKey] = TextPartType;
                    t[TextPartType] = part.Text;
                    companionParts.Add(t);
                }

                var image = FileToJson(part.File);
                if (image != null)
                {
                    companionParts.Add(image);
                }
            }

            if (companionParts.Count > 0)
            {
                var companion = new JsonObject();
                companion[RoleKey] = UserRole;
                companion[ContentKey] = companionParts;
                arr.Add(companion);
            }

            // Returning here keeps the plain user path below from emitting the same text and files
            // a second time.
            return;
        }

        var contentParts = new JsonArray();
        foreach (var part in parts)
        {
            if (!string.IsNullOrEmpty(part.Text))
            {
                var t = new JsonObject();
                t[TypeKey] = TextPartType;
                t[TextPartType] = part.Text;
                contentParts.Add(t);
            }

            var image = FileToJson(part.File);
            if (image != null)
            {
                contentParts.Add(image);
            }
        }

        // A user message with no text and no convertible file adds nothing, so it disappears from
        // the output.
        if (contentParts.Count > 0)
        {
            var userMsg = new JsonObject();
            userMsg[RoleKey] = UserRole;
            userMsg[ContentKey] = contentParts;
            arr.Add(userMsg);
        }
    }

    /// <summary>
    /// Returns null for a missing file and also when the image or document helper cannot extract a
    /// payload; callers skip null results.
    /// </summary>
    private static JsonObject FileToJson(ModelFile file)
    {
        if (file == null)
        {
            return null;
        }

        if (!file.IsImage)
        {
            return DocumentToJson(file);
        }

        return ImageToJson(file);
    }

    private static JsonObject ImageToJson(ModelFile image)
    {
        if (!ImageBlockPayload.TryExtract(image, out var mediaType, out var base64))
        {
            return null;
        }

        var url = new JsonObject();
        // For a media type image/png and base64 AAA this yields data:image/png;base64,AAA.
        url["url"] = $"data:{mediaType};base64,{base64}";

        var obj = new JsonObject();
        obj[TypeKey] = ImagePartType;
        obj[ImagePartType] = url;
        return obj;
    }

    private static JsonObject DocumentToJson(ModelFile document)
    {
        if (!DocumentBlockPayload.TryClassify(document, out var payload))
        {
            return null;
        }

        // Every delivery kind other than Pdf is sent as a text block built from payload.Text.
        if (payload.Kind != DocumentBlockPayload.Delivery.Pdf)
        {
            // Non-PDF documents are folded in as a regular text block.
            var t = new JsonObject();
            t[TypeKey] = TextPartType;
            t[TextPartType] = payload.Text!;
            return t;
        }

        // A PDF becomes a file block whose file_data is a data URL in the same form as images,
        // with the name passed through PdfFileName.
        var inner = new JsonObject();
        inner["filename"] = DocumentBlockPayload.PdfFileName(payload.FileName);
        inner["file_data"] = $"data:{payload.MediaType};base64,{payload.Base64}";

        var obj = new JsonObject();
        obj[TypeKey] = FilePartType;
        obj[FilePartType] = inner;
        return obj;
    }

    /// <summary>
    /// A null tools object or null Choice maps to auto. The Tool kind with a name becomes a
    /// function object; the Tool kind without a name falls through to auto. Any maps to required,
    /// and every other kind maps to auto.
    /// </summary>
    public static JsonNode MapToolChoice(ModelTools? tools)
    {
        var choice = tools?.Choice;
        if (choice == null)
        {
            return JsonValue.Create(ToolChoiceAuto);
        }

        if (choice.Value.Kind == ModelToolChoiceKind.Tool
            && !string.IsNullOrEmpty(choice.Value.ToolName))
        {
            var fn = new JsonObject();
            fn["name"] = choice.Value.ToolName;
            var node = new JsonObject();
            node[TypeKey] = FunctionType;
            node[FunctionType] = fn;
            return node;
        }

        if (choice.Value.Kind == ModelToolChoiceKind.Any)
        {
            return JsonValue.Create(ToolChoiceRequired);
        }

        return JsonValue.Create(ToolChoiceAuto);
    }

    /// <summary>
    /// Text from all parts is joined with no separator, and a single part may supply both text and
    /// a tool call.
    /// </summary>
    private static void AppendAssistantMessage(JsonArray arr, ModelMessage message)
    {
        var textBuilder = new List<string>();
        var toolCalls = new List<ModelToolCall>();

        foreach (var part in message.Parts ?? new List<ModelPart>())
        {
            if (!string.IsNullOrEmpty(part.Text))
            {
                textBuilder.Add(part.Text);
            }

            if (part.ToolCall != null)
            {
                toolCalls.Add(part.ToolCall);
            }
        }

        // Without tool calls the content is an empty string when there is no text, never null.
        if (toolCalls.Count == 0)
        {
            var assistant = new JsonObject();
            assistant[RoleKey] = AssistantRole;
            assistant[ContentKey] = textBuilder.Count > 0
                ? string.Join(string.Empty, textBuilder)
                : string.Empty;
            arr.Add(assistant);
            return;
        }

        var calls = new JsonObject();
        calls[RoleKey] = AssistantRole;
        // With tool calls, content becomes a JSON null when there is no text, and the calls keep
        // their part order.
        calls[ContentKey] = textBuilder.Count > 0 ? string.Join(string.Empty, textBuilder) : null;

        var toolCallsArr = new JsonArray();
        foreach (var tc in toolCalls)
        {
            var fn = new JsonObject();
            fn["name"] = tc.Name ?? "";
            fn["arguments"] = ToolCallArgumentsJson(tc.Input);

            var node = new JsonObject();
            node["id"] = tc.ToolCallId ?? "";
            node[TypeKey] = FunctionType;
            node[FunctionType] = fn;
            toolCallsArr.Add(node);
        }

        calls["tool_calls"] = toolCallsArr;
        arr.Add(calls);
    }

    /// <summary>
    /// Null input gives an empty object. A string value is handed to ModelJson.ArgumentsToNode,
    /// with an empty object if that returns null. Any other node is serialized unchanged.
    /// </summary>
    public static string ToolCallArgumentsJson(JsonNode? input)
    {
        if (input == null)
        {
            return "{}";
        }

        // Arguments stored as a JSON-encoded string are normalised to an
        // object before serializing back to the model.
        if (input is JsonValue jv && jv.TryGetValue<string>(out var s))
        {
            return ModelJson.ArgumentsToNode(JsonValue.Create(s))?.ToJsonString() ?? "{}";
        }

        return input.ToJsonString();
    }

    /// <summary>
    /// Errored results reach the model through this same string, with the tool_error prefix added
    /// by AppendUserMessage.
    /// </summary>
    public static string ToolResultToJsonString(ModelToolResult result) =>
        ModelFacingToolWire.ToolResult(ModelJson.ToolResultToJsonString(result.Parts));

    public static JsonObject ToolParameterSchema(ModelToolSpec spec, out bool deferLoading) =>
        ModelFacingToolWire.Schema(spec, out deferLoading);

    // Chat Completions tool object: {"type":"function","function":{name,description,parameters}}.
    public static JsonArray BuildToolsArray(
        IReadOnlyList<ModelToolSpec> specs,
        IEnumerable<ModelMessage> messages,
        bool decodesUnderSchema = false)
    {
        // Null specs give null rather than an empty array.
        if (specs == null)
        {
            return null;
        }

        var arr = new JsonArray();
        // Only the specs that LoadedForWire returns for these messages are sent; the deferLoading
        // flag is ignored here.
        foreach (var spec in ModelFacingToolWire.LoadedForWire(specs, messages))
        {
            var schema = ToolParameterSchema(spec, out _);
            var fn = new JsonObject
            {
                ["name"] = spec.Name ?? "",
                ["description"] = spec.Description ?? "",
                // The schema gets strict:true (OpenAI structured-outputs grammar
                // enforcement) when this run decodes under the schema.
                ["parameters"] = decodesUnderSchema
                    ? StrictToolSchema.Of(schema)
                    : schema,
            };
            // The strict flag is set only together with the strict form of the schema, so the two
            // always match.
            if (decodesUnderSchema)
            {
                fn["strict"] = true;
            }

            var tool = new JsonObject();
            tool[TypeKey] = FunctionType;
            tool[FunctionType] = fn;
            arr.Add(tool);
        }

        // An empty result is returned as null, so a caller can leave out the tools field entirely.
        return arr.Count > 0 ? arr : null;
    }
}
