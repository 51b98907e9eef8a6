/*
 * Converts a model turn between the in-memory request, response and message types and a JSON wire
 * built with Newtonsoft JObjects. Writing walks request, messages, parts and tools, and emits a
 * cache point as a separate block right after the part or tool spec that carries it. Reading
 * reverses this and folds each cache-point block back onto the entry before it. Request keys are
 * camelCase. Response keys are PascalCase, and the response reuses the message writer with
 * capitalized member names. Because lookups ignore case, one reader serves both casings. Request
 * reads turn any failure into a rejected ModelTurnRead, while response reads let exceptions
 * escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.Shared;

// Translates a model turn to and from the Converse-style wire. Every dialect detail — the key names, the part unions,
// the content-block cache points, the base64 encoding of bytes and the TTL spelling — lives here: the type is the only
// thing that names a part.
public static class ModelTurnWire
{
    /// <summary>
    /// RequestObject fills additionalModelRequestFields from the anthropicMessages options and
    /// writes the other three keys as empty containers that carry no request content.
    /// </summary>
    const string AdditionalRequestFields = "additionalModelRequestFields";
    const string AdditionalResponseFieldPaths = "additionalModelResponseFieldPaths";
    const string PromptVariables = "promptVariables";
    const string RequestMetadata = "requestMetadata";

    const string ModelIdKey = "modelId";
    const string SystemKey = "system";
    const string MessagesKey = "messages";
    const string InferenceKey = "inferenceConfig";
    const string ToolConfigKey = "toolConfig";

    /// <summary>
    /// Part, block and role keys are kept in camelCase; on the response side Key raises their first
    /// letter, so content becomes Content.
    /// </summary>
    const string ContentKey = "content";
    const string RoleKey = "role";
    const string TextKey = "text";
    const string JsonKey = "json";
    const string ImageKey = "image";
    const string DocumentKey = "document";
    const string FormatKey = "format";
    const string NameKey = "name";
    const string SourceKey = "source";
    const string BytesKey = "bytes";
    const string ReasoningKey = "reasoningContent";
    const string ReasoningTextKey = "reasoningText";
    const string SignatureKey = "signature";
    const string ToolUseKey = "toolUse";
    const string ToolUseIdKey = "toolUseId";
    const string InputKey = "input";
    const string ToolResultKey = "toolResult";
    const string ToolSearchKey = "toolSearch";
    const string SearchPathsKey = "paths";
    const string SearchLoadedKey = "loaded";
    const string StatusKey = "status";
    const string CachePointKey = "cachePoint";
    const string TtlKey = "ttl";
    const string TypeKey = "type";
    /// <summary>
    /// Every written cache point carries type default. ReadCachePoint ignores the type and looks
    /// only at ttl.
    /// </summary>
    const string CachePointDefaultType = "default";

    const string ToolsKey = "tools";
    const string ToolSpecKey = "toolSpec";
    const string DescriptionKey = "description";
    const string InputSchemaKey = "inputSchema";
    const string ToolChoiceKey = "toolChoice";
    const string AnyChoiceKey = "any";
    const string AutoChoiceKey = "auto";
    const string SpecificChoiceKey = "tool";

    /// <summary>
    /// Only the inference values that InferenceObject chooses to send are written under these keys;
    /// the rest are left out.
    /// </summary>
    const string MaxTokensKey = "maxTokens";
    const string StopSequencesKey = "stopSequences";
    const string TemperatureKey = "temperature";
    const string TopPKey = "topP";

    // The response keys are PascalCase.
    const string ResponseAdditionalFields = "AdditionalModelResponseFields";
    const string ResponseMetrics = "Metrics";
    const string ResponseLatency = "LatencyMs";
    const string ResponseOutput = "Output";
    const string ResponseMessage = "Message";
    const string ResponseContent = "Content";
    const string ResponseRole = "Role";
    const string ResponseStopReason = "StopReason";
    const string ResponseUsage = "Usage";
    const string ResponseCacheDetails = "CacheDetails";
    const string ResponseCacheRead = "CacheReadInputTokens";
    const string ResponseCacheWrite = "CacheWriteInputTokens";
    const string ResponseInputTokens = "InputTokens";
    const string ResponseOutputTokens = "OutputTokens";
    const string ResponseTotalTokens = "TotalTokens";
    const string ResponseReasoningTokens = "ReasoningTokens";
    const string ResponseCacheRetention = "CacheRetention";
    const string ResponseContentLength = "ContentLength";
    const string ResponseHttpStatus = "HttpStatusCode";
    const string ResponseTtl = "Ttl";
    const string ResponseDetailTokens = "InputTokens"; // per-TTL write detail entries spell their own inputTokens

    // The wire names the five-minute retention `5m`; `1h` is the one long TTL.
    const string OneHourTtl = "1h";
    /// <summary>
    /// Only response cache details use this value. A request cache point whose TTL is not one hour
    /// carries no ttl key at all.
    /// </summary>
    const string FiveMinuteTtl = "5m";

    const string UserRole = "user";
    const string AssistantRole = "assistant";
    const string SuccessStatus = "success";
    const string ErrorStatus = "error";

    /// <summary>
    /// This is the rejection used when the body parses as JSON but its root is not an object, for
    /// example an array or a bare number.
    /// </summary>
    const string EmptyBody = "the body carried no request.";
    const string LeadingCachePoint = "a cache point arrived with nothing in front of it; a cache boundary marks the end of what it caches.";

    // ----- writing the request -----

    public static string WriteRequest(ModelTurnRequest request) =>
        RequestObject(request).ToString(Formatting.None);

    /// <summary>
    /// Keys are added in a fixed order. additionalModelResponseFieldPaths is always an empty array,
    /// and system is always present because PartsArray turns a null list into an empty array.
    /// modelId, inferenceConfig and toolConfig are left out when their source is null. A misplaced
    /// part makes PartObject throw, and the exception escapes from here.
    /// </summary>
    public static JObject RequestObject(ModelTurnRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var wire = new JObject();

        // Only options declared for the anthropicMessages protocol reach the wire. FromToken
        // declares them back under the same protocol, so a write followed by a read keeps them.
        var options = request.OptionsFor(ModelProtocol.AnthropicMessages);
        if (options is not null) wire[AdditionalRequestFields] = ToToken(options);
        wire[AdditionalResponseFieldPaths] = new JArray();
        if (request.Inference is { } inference) wire[InferenceKey] = InferenceObject(inference);
        wire[MessagesKey] = MessagesArray(request.Messages);

        if (request.ModelId is not null) wire[ModelIdKey] = request.ModelId;

        // Prompt overrides and request metadata are always written as empty objects.
        wire[PromptVariables] = new JObject();
        wire[RequestMetadata] = new JObject();
        wire[SystemKey] = SystemArray(request.System);

        if (request.Tools is { } tools) wire[ToolConfigKey] = ToolConfigObject(tools);
        return wire;
    }

    static JObject InferenceObject(ModelInference inference)
    {
        var obj = new JObject();
        // A zero or negative MaxTokens counts as unset. Stop sequences are always written, as an
        // empty array when null. At most one sampling value is sent, and temperature takes
        // precedence. For example, temperature 0.7 with topP 0.9 writes only temperature 0.7,
        // while temperature 0 with topP 0.9 writes topP 0.9. A zero temperature is therefore never
        // sent and reads back as null.
        if (inference.MaxTokens is { } maxTokens && maxTokens > 0) obj[MaxTokensKey] = maxTokens;
        obj[StopSequencesKey] = new JArray(inference.StopSequences ?? new List<string>());
        if (inference.Temperature is { } temperature && temperature != 0) obj[TemperatureKey] = temperature;
        else if (inference.TopP is { } topP && topP != 0) obj[TopPKey] = topP;
        return obj;
    }

    /// <summary>
    /// Null list entries are skipped. The style lets the response writer reuse this path with
    /// PascalCase member names.
    /// </summary>
    static JArray MessagesArray(IReadOnlyList<ModelMessage> messages, WireCase style = WireCase.Camel)
    {
        var arr = new JArray();
        foreach (var message in messages ?? Array.Empty<ModelMessage>())
            if (message is not null) arr.Add(MessageObject(message, style));
        return arr;
    }

    enum WireCase { Camel, Pascal }

    // The response spells the message's two members PascalCase. Only the member casing moves — role strings, parts
    // and cache points are otherwise byte-identical.
    static JObject MessageObject(ModelMessage message, WireCase style) => new()
    {
        [Key(ContentKey, style)] = PartsArray(message.Parts, ModelPartPlace.Message, style),
        [Key(RoleKey, style)] = RoleToken(message.Role),
    };

    static JArray SystemArray(IReadOnlyList<ModelPart> system) =>
        PartsArray(system, ModelPartPlace.System, WireCase.Camel);

    /// <summary>
    /// Only member names pass through here; values such as role strings, TTLs and base64 text keep
    /// their spelling.
    /// </summary>
    static string Key(string camelKey, WireCase style) =>
        style == WireCase.Pascal ? Capitalized(camelKey) : camelKey;

    // Where a part rides.
    enum ModelPartPlace { System, Message, ToolResult }

    /// <summary>
    /// A part's cache point becomes its own block after the part. For example, parts [A with cache
    /// point, B] become [A, {cachePoint}, B]. Cache points on parts inside a tool result are not
    /// written, so reading the result back cannot restore them.
    /// </summary>
    static JArray PartsArray(IReadOnlyList<ModelPart> parts, ModelPartPlace place, WireCase style)
    {
        var arr = new JArray();
        foreach (var part in parts ?? Array.Empty<ModelPart>())
        {
            if (part is null) continue;
            arr.Add(PartObject(part, place, style));

            // Cache placement rides on the part: a content-block cache point closes the cacheable prefix through this part.
            if (part.Metadata?.CachePoint is { } point && place != ModelPartPlace.ToolResult)
                arr.Add(new JObject { [Key(CachePointKey, style)] = CachePointObject(point, style) });
        }
        return arr;
    }

    /// <summary>
    /// Each present member of the part adds its own key to the same block, so a part holding both
    /// text and a tool call yields one block with both keys. Placement rules: a file anywhere but
    /// system, json only inside a tool result, and reasoning, tool results, tool calls and tool
    /// search only in a message. Text is allowed everywhere.
    /// </summary>
    static JObject PartObject(ModelPart part, ModelPartPlace place, WireCase style)
    {
        var obj = new JObject();
        if (part.File is { } file)
        {
            RefuseUnless(place != ModelPartPlace.System, "a file", SystemKey);
            if (file.IsImage) obj[Key(ImageKey, style)] = ImageObject(file, style);
            else obj[Key(DocumentKey, style)] = DocumentObject(file, style);
        }
        // The error names the place by its enum name. For example, json in a message reports "a
        // json payload cannot ride in Message".
        if (part.Json is not null) { RefuseUnless(place == ModelPartPlace.ToolResult, "a json payload", place.ToString()); obj[Key(JsonKey, style)] = ToToken(part.Json); }
        if (part.Reasoning is { } reasoning)
        {
            RefuseUnless(place == ModelPartPlace.Message, "reasoning", place.ToString());
            obj[Key(ReasoningKey, style)] = ReasoningObject(reasoning, part.Metadata?.ReasoningSignature, style);
        }
        if (part.Text is not null) obj[Key(TextKey, style)] = part.Text;
        if (part.ToolResult is { } result) { RefuseUnless(place == ModelPartPlace.Message, "a tool result", place.ToString()); obj[Key(ToolResultKey, style)] = ToolResultObject(result, style); }
        if (part.ToolCall is { } call) { RefuseUnless(place == ModelPartPlace.Message, "a tool call", place.ToString()); obj[Key(ToolUseKey, style)] = ToolCallObject(call, style); }
        if (part.ToolSearch is { } search)
        {
            RefuseUnless(place == ModelPartPlace.Message, "a tool search", place.ToString());
            obj[Key(ToolSearchKey, style)] = new JObject
            {
                [Key(SearchPathsKey, style)] = new JArray(search.Paths),
                [Key(SearchLoadedKey, style)] = new JArray(search.Loaded),
            };
        }
        return obj;
    }

    /// <summary>
    /// The InvalidOperationException is not caught in the writers, so one misplaced part aborts the
    /// whole request, response or size calculation.
    /// </summary>
    static void RefuseUnless(bool allowed, string what, string where)
    {
        if (!allowed)
            throw new InvalidOperationException($"{what} cannot ride in {where}: the turn wire carries it only where the model can read it.");
    }

    /// <summary>
    /// file.Bytes must not be null, because Convert.ToBase64String throws on null.
    /// </summary>
    static JObject ImageObject(ModelFile file, WireCase style)
    {
        var obj = new JObject();
        if (file.Format is not null) obj[Key(FormatKey, style)] = file.Format;
        obj[Key(SourceKey, style)] = new JObject { [Key(BytesKey, style)] = Convert.ToBase64String(file.Bytes) };
        return obj;
    }

    /// <summary>
    /// Besides the bytes, the document source carries an empty content array, which ReadBytes never
    /// looks at.
    /// </summary>
    static JObject DocumentObject(ModelFile file, WireCase style)
    {
        var obj = new JObject();
        if (file.Format is not null) obj[Key(FormatKey, style)] = file.Format;
        if (file.Name is not null) obj[Key(NameKey, style)] = file.Name;
        obj[Key(SourceKey, style)] = new JObject
        {
            [Key(BytesKey, style)] = Convert.ToBase64String(file.Bytes),
            [Key(ContentKey, style)] = new JArray(),
        };
        return obj;
    }

    /// <summary>
    /// The signature comes from the part's metadata rather than from the reasoning itself. With
    /// neither signature nor text, the result is reasoningText with an empty object.
    /// </summary>
    static JObject ReasoningObject(ModelReasoning reasoning, string? signature, WireCase style)
    {
        var inner = new JObject();
        if (signature is not null) inner[Key(SignatureKey, style)] = signature;
        if (reasoning.Text is not null) inner[Key(TextKey, style)] = reasoning.Text;
        return new JObject { [Key(ReasoningTextKey, style)] = inner };
    }

    /// <summary>
    /// Name and tool-use id are written unconditionally. On reading, a missing or null one becomes
    /// an empty string.
    /// </summary>
    static JObject ToolCallObject(ModelToolCall call, WireCase style)
    {
        var obj = new JObject();
        if (call.Input is not null) obj[Key(InputKey, style)] = ToToken(call.Input);
        obj[Key(NameKey, style)] = call.Name;
        obj[Key(ToolUseIdKey, style)] = call.ToolCallId;
        return obj;
    }

    /// <summary>
    /// Nested parts use the ToolResult place, so they may hold text, json and files but no
    /// reasoning, calls, tool search or nested results.
    /// </summary>
    static JObject ToolResultObject(ModelToolResult result, WireCase style)
    {
        var obj = new JObject { [Key(ContentKey, style)] = PartsArray(result.Parts, ModelPartPlace.ToolResult, style) };
        if (result.Status is { } status) obj[Key(StatusKey, style)] = StatusToken(status);
        obj[Key(ToolUseIdKey, style)] = result.ToolCallId;
        return obj;
    }

    /// <summary>
    /// Only OneHour gets a ttl. Any other TTL writes just the type, which ReadCachePoint reads back
    /// as TurnLocal, while 1h reads back as StablePrefix.
    /// </summary>
    static JObject CachePointObject(ModelCachePoint point, WireCase style)
    {
        var obj = new JObject();
        if (point.Ttl == ModelCacheTtl.OneHour) obj[Key(TtlKey, style)] = OneHourTtl;
        obj[Key(TypeKey, style)] = CachePointDefaultType;
        return obj;
    }

    /// <summary>
    /// This follows the same trailing cache-point scheme as PartsArray, applied to tool specs. The
    /// tools array is written even when empty, and toolChoice is left out when null. Keys stay
    /// camelCase because tool config appears only in requests and in PromptChars.
    /// </summary>
    static JObject ToolConfigObject(ModelTools tools)
    {
        var obj = new JObject();
        if (tools.Choice is { } choice) obj[ToolChoiceKey] = ToolChoiceObject(choice);

        var specs = new JArray();
        foreach (var spec in tools.Specs ?? new List<ModelToolSpec>())
        {
            if (spec is null) continue;
            specs.Add(new JObject { [ToolSpecKey] = ToolSpecObject(spec) });

            // A per-tool cache point closes the cacheable prefix through that tool.
            if (spec.Metadata?.CachePoint is { } point)
                specs.Add(new JObject { [CachePointKey] = CachePointObject(point, WireCase.Camel) });
        }
        obj[ToolsKey] = specs;
        return obj;
    }

    /// <summary>
    /// A null schema is replaced by ModelJson.EmptyObject(), so inputSchema always holds an object.
    /// </summary>
    static JObject ToolSpecObject(ModelToolSpec spec) => new()
    {
        [DescriptionKey] = spec.Description,
        [InputSchemaKey] = new JObject { [JsonKey] = ToToken(spec.Schema ?? ModelJson.EmptyObject()) },
        [NameKey] = spec.Name,
    };

    /// <summary>
    /// Only Any and Tool are mapped explicitly; every other kind falls to auto. A Tool choice with
    /// a null name writes an empty name.
    /// </summary>
    static JObject ToolChoiceObject(ModelToolChoice choice) => choice.Kind switch
    {
        ModelToolChoiceKind.Any => new JObject { [AnyChoiceKey] = new JObject() },
        ModelToolChoiceKind.Tool => new JObject { [SpecificChoiceKey] = new JObject { [NameKey] = choice.ToolName ?? "" } },
        _ => new JObject { [AutoChoiceKey] = new JObject() },
    };

    /// <summary>
    /// Every role other than Assistant is written as user.
    /// </summary>
    static string RoleToken(ModelRole role) => role == ModelRole.Assistant ? AssistantRole : UserRole;

    static string StatusToken(ModelToolResultStatus status) =>
        status == ModelToolResultStatus.Error ? ErrorStatus : SuccessStatus;

    // A part's JSON rides the wire as its JSON.
    static JToken ToToken(JsonNode node) => JToken.Parse(node.ToJsonString());

    // ----- reading the request -----

    // A key looked up whatever its casing.
    static JToken Field(JObject entry, string camelKey) =>
        entry?.GetValue(camelKey, StringComparison.OrdinalIgnoreCase);

    // A wire token back as a JsonNode; a missing or null token reads as null.
    static JsonNode ToNode(JToken token) =>
        token is null || token.Type == JTokenType.Null
            ? null
            : JsonNode.Parse(token.ToString(Formatting.None));

    /// <summary>
    /// Any exception except cancellation becomes a rejection carrying its message, including
    /// malformed JSON. Disposing the JsonTextReader also closes the StreamReader and the body
    /// stream, because CloseInput defaults to true.
    /// </summary>
    public static ModelTurnRead ReadRequest(Stream body)
    {
        ArgumentNullException.ThrowIfNull(body);
        try
        {
            using var reader = new JsonTextReader(new StreamReader(body));
            return FromToken(JToken.ReadFrom(reader) as JObject);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return ModelTurnRead.Rejected(e.Message);
        }
    }

    // The same read over an already read document.
    public static ModelTurnRead ReadRequest(string json)
    {
        // A null or malformed string is rejected through the catch rather than thrown.
        try { return FromToken(JToken.Parse(json) as JObject); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return ModelTurnRead.Rejected(e.Message);
        }
    }

    /// <summary>
    /// Missing sections degrade quietly: a missing system or messages array gives an empty list,
    /// and a missing toolConfig or inferenceConfig leaves Tools or Inference null. Errors raised
    /// while building parts, such as a leading cache point, bad base64 or a failed cast, become a
    /// rejected read.
    /// </summary>
    static ModelTurnRead FromToken(JObject root)
    {
        if (root is null) return ModelTurnRead.Rejected(EmptyBody);
        try
        {
            var request = new ModelTurnRequest
            {
                ModelId = (string)Field(root, ModelIdKey),
                System = ReadParts(Field(root, SystemKey) as JArray),
                Messages = ReadMessages(Field(root, MessagesKey) as JArray),
                Tools = ReadTools(Field(root, ToolConfigKey) as JObject),
                Inference = ReadInference(Field(root, InferenceKey) as JObject),
            };

            // The additional request fields are declared as the anthropicMessages options.
            request.Declare(ModelProtocol.AnthropicMessages, ToNode(Field(root, AdditionalRequestFields)) as JsonObject);
            return new ModelTurnRead(request, null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return ModelTurnRead.Rejected(e.Message);
        }
    }

    /// <summary>
    /// Entries that are not objects are skipped. A missing or unknown role becomes User through
    /// RoleOf.
    /// </summary>
    static List<ModelMessage> ReadMessages(JArray messages)
    {
        var result = new List<ModelMessage>();
        foreach (var entry in messages ?? new JArray())
        {
            if (entry is not JObject obj) continue;
            result.Add(new ModelMessage
            {
                Role = RoleOf((string)Field(obj, RoleKey)),
                Parts = ReadParts(Field(obj, ContentKey) as JArray),
            });
        }
        return result;
    }

    // A cache point is a block that carries no content of its own; it closes the parts it follows. One that arrives
    // with nothing in front of it is no cache boundary at all, and is refused.
    static List<ModelPart> ReadParts(JArray parts)
    {
        // A cache-point block is not added as a part. Instead it replaces the previous part with
        // that part's CachedAfter copy. For example, [text A, {cachePoint ttl 1h}, text B] yields
        // two parts, with A carrying StablePrefix.
        var result = new List<ModelPart>();
        foreach (var entry in parts ?? new JArray())
        {
            if (entry is not JObject obj) continue;

            // The cache-point test comes first, so a block that also has text or other keys is
            // treated purely as a cache point.
            if (Field(obj, CachePointKey) is JObject point)
            {
                if (result.Count == 0) throw new InvalidOperationException(LeadingCachePoint);
                result[result.Count - 1] = result[result.Count - 1].CachedAfter(ReadCachePoint(point));
                continue;
            }
            result.Add(ReadPart(obj));
        }
        return result;
    }

    /// <summary>
    /// Each recognized key fills its member. A block with none of them yields a part whose members
    /// are all null.
    /// </summary>
    static ModelPart ReadPart(JObject entry)
    {
        var part = new ModelPart { Text = (string)Field(entry, TextKey) };
        if (Field(entry, JsonKey) is { } json) part.Json = ToNode(json);

        if (Field(entry, ImageKey) is JObject image)
        {
            part.File = new ModelFile
            {
                Kind = ModelFileKind.Image,
                Format = (string)Field(image, FormatKey),
                Bytes = ReadBytes(Field(image, SourceKey) as JObject),
            };
        }
        // If a block carries both image and document, the document wins because it is assigned
        // later.
        if (Field(entry, DocumentKey) is JObject document)
        {
            part.File = new ModelFile
            {
                Kind = ModelFileKind.Document,
                Format = (string)Field(document, FormatKey),
                Name = (string)Field(document, NameKey),
                Bytes = ReadBytes(Field(document, SourceKey) as JObject),
            };
        }
        // Field tolerates a null entry, so a missing reasoningContent makes the inner lookup
        // return null instead of throwing.
        if (Field(Field(entry, ReasoningKey) as JObject, ReasoningTextKey) is JObject reasoning)
        {
            part.Reasoning = new ModelReasoning { Text = (string)Field(reasoning, TextKey) };
            // Metadata is created only when a signature is present, and an existing metadata
            // object is reused.
            if ((string)Field(reasoning, SignatureKey) is { } signature)
                (part.Metadata ??= new ModelProviderMetadata()).ReasoningSignature = signature;
        }
        if (Field(entry, ToolUseKey) is JObject toolUse)
        {
            part.ToolCall = new ModelToolCall
            {
                ToolCallId = (string)Field(toolUse, ToolUseIdKey) ?? "",
                Name = (string)Field(toolUse, NameKey) ?? "",
                Input = ToNode(Field(toolUse, InputKey)),
            };
        }
        if (Field(entry, ToolSearchKey) is JObject search)
        {
            part.ToolSearch = new ModelToolSearch
            {
                Paths = Field(search, SearchPathsKey)?.ToObject<List<string>>() ?? new List<string>(),
                Loaded = Field(search, SearchLoadedKey)?.ToObject<List<string>>() ?? new List<string>(),
            };
        }
        // Nested content is read by the same ReadParts, so a tool result may itself contain cache
        // points and tool results; the writer would refuse the latter.
        if (Field(entry, ToolResultKey) is JObject result)
        {
            part.ToolResult = new ModelToolResult
            {
                ToolCallId = (string)Field(result, ToolUseIdKey) ?? "",
                Status = StatusOf((string)Field(result, StatusKey)),
                Parts = ReadParts(Field(result, ContentKey) as JArray),
            };
        }
        return part;
    }

    // The bytes ride base64; missing bytes read as none.
    static byte[] ReadBytes(JObject source)
    {
        var base64 = (string)Field(source, BytesKey);
        return base64 is null ? Array.Empty<byte>() : Convert.FromBase64String(base64);
    }

    /// <summary>
    /// The comparison is exact and case-sensitive. Any ttl other than "1h", including "5m", "1H" or
    /// none, gives TurnLocal.
    /// </summary>
    static ModelCachePoint ReadCachePoint(JObject point) =>
        (string)Field(point, TtlKey) == OneHourTtl ? ModelCachePoint.StablePrefix : ModelCachePoint.TurnLocal;

    /// <summary>
    /// With no toolConfig the result is null. Otherwise a ModelTools is always returned, even with
    /// no specs. Entries that have neither a cache point nor a toolSpec are skipped, so a cache
    /// point after such an entry attaches to the last real spec.
    /// </summary>
    static ModelTools ReadTools(JObject toolConfig)
    {
        if (toolConfig is null) return null;

        var specs = new List<ModelToolSpec>();
        foreach (var entry in Field(toolConfig, ToolsKey) as JArray ?? new JArray())
        {
            if (entry is not JObject obj) continue;

            if (Field(obj, CachePointKey) is JObject point)
            {
                if (specs.Count == 0) throw new InvalidOperationException(LeadingCachePoint);
                specs[specs.Count - 1] = specs[specs.Count - 1].CachedAfter(ReadCachePoint(point));
                continue;
            }
            if (Field(obj, ToolSpecKey) is not JObject spec) continue;

            specs.Add(new ModelToolSpec
            {
                Name = (string)Field(spec, NameKey) ?? "",
                Description = (string)Field(spec, DescriptionKey) ?? "",
                Schema = ToNode(Field(Field(spec, InputSchemaKey) as JObject, JsonKey)) as JsonObject,
            });
        }
        return new ModelTools { Specs = specs, Choice = ReadToolChoice(Field(toolConfig, ToolChoiceKey) as JObject) };
    }

    /// <summary>
    /// A specific tool is checked before any. The any key counts when present even if its value is
    /// JSON null. Any other shape, or an empty object, reads as Auto.
    /// </summary>
    static ModelToolChoice? ReadToolChoice(JObject choice)
    {
        if (choice is null) return null;
        if (Field(choice, SpecificChoiceKey) is JObject specific) return ModelToolChoice.Of((string)Field(specific, NameKey) ?? "");
        if (Field(choice, AnyChoiceKey) is not null) return ModelToolChoice.Any;
        return ModelToolChoice.Auto;
    }

    /// <summary>
    /// Nullable casts turn missing or JSON-null values into null.
    /// </summary>
    static ModelInference ReadInference(JObject inference)
    {
        if (inference is null) return null;
        return new ModelInference
        {
            MaxTokens = (int?)Field(inference, MaxTokensKey),
            Temperature = (float?)Field(inference, TemperatureKey),
            TopP = (float?)Field(inference, TopPKey),
            StopSequences = ReadStrings(Field(inference, StopSequencesKey) as JArray),
        };
    }

    /// <summary>
    /// A missing array returns null rather than an empty list, so absence stays distinguishable.
    /// Null entries inside it are dropped.
    /// </summary>
    static List<string> ReadStrings(JArray values)
    {
        if (values is null) return null;
        var result = new List<string>(values.Count);
        foreach (var value in values)
            if ((string)value is { } text) result.Add(text);
        return result;
    }

    /// <summary>
    /// The role match ignores case, so "Assistant" and "ASSISTANT" both read as Assistant.
    /// </summary>
    static ModelRole RoleOf(string role) =>
        string.Equals(role, AssistantRole, StringComparison.OrdinalIgnoreCase) ? ModelRole.Assistant : ModelRole.User;

    /// <summary>
    /// Unlike roles, status matching is case-sensitive. "Error" or any other spelling reads as no
    /// status.
    /// </summary>
    static ModelToolResultStatus? StatusOf(string status) => status switch
    {
        ErrorStatus => ModelToolResultStatus.Error,
        SuccessStatus => ModelToolResultStatus.Success,
        _ => null,
    };

    // ----- the response channel -----

    // No present token count is zero, and an unused part member is simply not named.
    public static string WriteResponse(ModelTurnResponse response)
    {
        // The shape is fixed: AdditionalModelResponseFields null, Metrics with the latency, and
        // Output.Message null when there is no message. ContentLength and HttpStatusCode are
        // always 0. StopReason and Usage are left out when null. The message members are written
        // PascalCase through Key.
        ArgumentNullException.ThrowIfNull(response);
        var wire = new JObject
        {
            [ResponseAdditionalFields] = JValue.CreateNull(),
            [ResponseMetrics] = new JObject { [ResponseLatency] = response.LatencyMs },
            [ResponseOutput] = new JObject
            {
                [ResponseMessage] = response.Message is { } message ? ResponseMessageObject(message) : JValue.CreateNull(),
            },
        };
        if (response.StopReason is not null) wire[ResponseStopReason] = response.StopReason;
        if (response.Usage is { } usage) wire[ResponseUsage] = ResponseUsageObject(usage);
        wire[ResponseContentLength] = 0;
        wire[ResponseHttpStatus] = 0;
        return wire.ToString(Formatting.None);
    }

    static JObject ResponseMessageObject(ModelMessage message) => MessageObject(message, WireCase.Pascal);

    static JObject ResponseUsageObject(ModelUsage usage)
    {
        // A detail entry is written only for a positive count, the 1h entry before the 5m entry.
        // For example, 1h = 100 and 5m = 0 produce only {InputTokens: 100, Ttl: "1h"}. The
        // CacheWriteInputTokens total comes from usage.CacheWriteTokens and is not recomputed from
        // the details.
        var details = new JArray();

        // Only a present cache write earns its detail.
        if (usage.CacheWrite1hTokens > 0)
            details.Add(new JObject { [ResponseDetailTokens] = usage.CacheWrite1hTokens, [ResponseTtl] = OneHourTtl });
        if (usage.CacheWrite5mTokens > 0)
            details.Add(new JObject { [ResponseDetailTokens] = usage.CacheWrite5mTokens, [ResponseTtl] = FiveMinuteTtl });

        var obj = new JObject
        {
            [ResponseCacheDetails] = details,
            [ResponseCacheRead] = usage.CachedInputTokens,
            [ResponseCacheWrite] = usage.CacheWriteTokens,
            [ResponseInputTokens] = usage.InputTokens,
            [ResponseOutputTokens] = usage.OutputTokens,
            [ResponseTotalTokens] = usage.TotalTokens,
        };

        // ReasoningTokens and CacheRetention are written only when present.
        if (usage.ReasoningTokens > 0) obj[ResponseReasoningTokens] = usage.ReasoningTokens;
        // An empty retention string is left out, the same as null.
        if (usage.CacheRetention is { Length: > 0 } retention) obj[ResponseCacheRetention] = retention;
        return obj;
    }

    // The PascalCase spelling of a camelCase key.
    static string Capitalized(string name) => name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name.Substring(1);

    /// <summary>
    /// Nothing here catches exceptions, so malformed JSON throws, and so does a leading cache point
    /// found by ReadParts. A root that is not an object returns null. A missing Output or Message
    /// gives a null message, and a missing latency gives 0.
    /// </summary>
    public static ModelTurnResponse ReadResponse(string json)
    {
        var root = JToken.Parse(json) as JObject;
        if (root is null) return null;
        var message = Field(Field(root, ResponseOutput) as JObject, ResponseMessage) as JObject;
        return new ModelTurnResponse
        {
            Message = message is null
                ? null
                : new ModelMessage { Role = RoleOf((string)Field(message, ResponseRole)), Parts = ReadParts(Field(message, ResponseContent) as JArray) },
            StopReason = (string)Field(root, ResponseStopReason),
            Usage = ReadResponseUsage(Field(root, ResponseUsage) as JObject),
            LatencyMs = (long?)Field(Field(root, ResponseMetrics) as JObject, ResponseLatency) ?? 0,
        };
    }

    /// <summary>
    /// Only 1h entries are summed; 5m entries are ignored, and CacheWriteSplit.Of gets the reported
    /// total along with the 1h sum. For example, details [{100, 1h}, {40, 5m}] with a total of 140
    /// call Of(140, 100).
    /// </summary>
    static ModelUsage ReadResponseUsage(JObject usage)
    {
        if (usage is null) return null;

        // The 1h share of a cache write is the sum of the write entries reported under the 1h TTL.
        int write1h = 0;
        foreach (var detail in Field(usage, ResponseCacheDetails) as JArray ?? new JArray())
        {
            if (detail is JObject d && (string)Field(d, ResponseTtl) == OneHourTtl)
                write1h += (int?)Field(d, ResponseDetailTokens) ?? 0;
        }
        var split = CacheWriteSplit.Of((int?)Field(usage, ResponseCacheWrite) ?? 0, write1h);

        return new ModelUsage
        {
            InputTokens = (int?)Field(usage, ResponseInputTokens) ?? 0,
            OutputTokens = (int?)Field(usage, ResponseOutputTokens) ?? 0,
            CachedInputTokens = (int?)Field(usage, ResponseCacheRead) ?? 0,
            CacheWrite5mTokens = split.Tokens5m,
            CacheWrite1hTokens = split.Tokens1h,
            TotalTokens = (int?)Field(usage, ResponseTotalTokens) ?? 0,
            ReasoningTokens = (int?)Field(usage, ResponseReasoningTokens) ?? 0,
            CacheRetention = (string)Field(usage, ResponseCacheRetention),
        };
    }

    // ----- sizing -----

    // The prompt as written: the messages that ride the request, the system prompt beside them, and the tools they
    // were offered.
    public static long PromptChars(ModelTurnRequest request)
    {
        // The count covers a three-element wrapper array, so its brackets and commas are included,
        // plus "null" when there are no tools. Model id, inference settings and additional fields
        // are not counted. Misplaced parts throw here just as they do when writing.
        ArgumentNullException.ThrowIfNull(request);
        var prompt = new JArray
        {
            MessagesArray(request.Messages),
            SystemArray(request.System),
            request.Tools is { } tools ? (JToken)ToolConfigObject(tools) : JValue.CreateNull(),
        };
        return CharCount(prompt);
    }

    // What the model wrote back — the message and nothing else.
    public static long OutputChars(ModelMessage message) =>
        CharCount(new JObject { [ResponseMessage] = message is not null ? ResponseMessageObject(message) : JValue.CreateNull() });

    // The length of a document's JSON encoding, counted as it is written rather than as a string built to be measured.
    static long CharCount(JToken token)
    {
        // The count is UTF-16 characters as JsonTextWriter emits them, escapes included, not bytes
        // in the reported encoding. Flush pushes any buffered output into the counter before Count
        // is read.
        var counter = new CharCountingWriter();
        using (var writer = new JsonTextWriter(counter) { Formatting = Formatting.None })
        {
            token.WriteTo(writer);
            writer.Flush();
            return counter.Count;
        }
    }

    // A text sink that only keeps the length of what is written through it.
    sealed class CharCountingWriter : TextWriter
    {
        /// <summary>
        /// The count grows only through the Write overrides below and is never reset, so each
        /// counter measures exactly one document.
        /// </summary>
        public long Count { get; private set; }
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        /// <summary>
        /// Each override adds the number of characters it was handed; a null string adds nothing.
        /// </summary>
        public override void Write(char value) => Count += 1;
        public override void Write(string value) => Count += value?.Length ?? 0;
        public override void Write(char[] buffer, int index, int count) => Count += count;
    }
}
