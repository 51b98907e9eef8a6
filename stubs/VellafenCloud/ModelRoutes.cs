// Stand-in for the hosted VELLAFEN API: the model endpoints, usage and plans. The "model" is a plain
// stand-in that computes its reply from the request: a newest user message naming "tool: NAME {json}"
// (the last one in it) gets that tool call back, a request carrying tool results gets a short text
// reporting them (one line each), and anything else gets text built from the request. Usage is counted
// per account; what a plan may do (modes) is the project's own plan table.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VellafenCloud;

public sealed partial class CloudServer
{
    private static readonly Regex ToolRequest = new(@"tool:\s*(?<name>[A-Za-z0-9_.\-]+)\s*(?<json>\{(?>[^{}]+|\{(?<d>)|\}(?<-d>))*(?(d)(?!))\})?", RegexOptions.Compiled);
    private static readonly Regex Measure = new(@"\d+(?:[.,]\d+)?\s*(?:mm|cm|m|in|kg|g|N|Nm|°|deg|rpm|bar)\b", RegexOptions.Compiled);

    private void MapModels()
    {
        On("POST", "/api/v1/model/turn", call => ModelCall(call, ReplyAsTurn));
        On("POST", "/api/v1/model/turn-stream", call => ModelCall(call, ReplyAsStream));
        On("POST", "/api/v1/model/turn-jobs/{jobId}", call => call.Error(400, "turn_not_pollable", "The stand-in answers turns attached, not as jobs."));
        On("GET", "/api/v1/model/turn-jobs/{jobId}", call => call.Error(404, "turn_job_lost", "The stand-in holds no turn jobs."));
        On("DELETE", "/api/v1/model/turn-jobs/{jobId}", call => call.Error(404, "turn_job_lost", "The stand-in holds no turn jobs."));
        On("POST", "/api/v1/bedrock/converse", call => ModelCall(call, ReplyAsConverse));
        On("POST", "/api/v1/bedrock/converse-stream", call => ModelCall(call, ReplyAsStream));
        On("POST", "/api/v1/openai/chat", call => ModelCall(call, ReplyAsChat));
        On("POST", "/api/v1/bedrock/invoke-model", call =>
        {
            var inner = JsonNode.Parse((string?)call.Json()["bodyJson"] ?? "{}") as JsonObject ?? new JsonObject();
            if (inner["inputText"] is { } text)
                call.Reply(new JsonObject { ["embedding"] = Vector(Embed((string?)text ?? "")) });
            else
                ModelCall(call, ReplyAsChat, inner);
        });
        On("GET", "/api/v1/models", call =>
        {
            if (_settings.LineupPath == null) call.Error(404, "model_unconfigured", "The stand-in was started without a lineup file.");
            else call.Reply(JsonNode.Parse(File.ReadAllText(_settings.LineupPath))!);
        });
        On("GET", "/api/v1/usage/limit", call => call.Reply(UsageOf(call.Me)));
        On("POST", "/api/v1/usage/report", call =>
        {
            var usage = call.Json()["usage"] as JsonObject ?? new JsonObject();
            long spent = Count(usage["input"]) + Count(usage["output"]) + Count(usage["cacheWrite"]);
            lock (_gate) call.Me.Used += spent;
            call.Reply(new JsonObject { ["recorded"] = spent, ["used"] = call.Me.Used });
        });
        On("POST", "/api/v1/concepts", Concepts);
        On("GET", "/api/v1/prompts/{name}", Prompt);
    }

    private static long Count(JsonNode? node) => node is JsonValue value && value.TryGetValue(out long n) && n > 0 ? n : 0;

    private JsonObject UsageOf(Account account)
    {
        lock (_gate)
        {
            var budget = Plans.Budget(account.Plan);
            var now = DateTime.UtcNow;
            var reset = new DateTimeOffset(new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1));
            return new JsonObject
            {
                ["plan"] = account.Plan,
                ["used"] = account.Used,
                ["limit"] = budget,
                ["remaining"] = budget is { } b ? Math.Max(0, b - account.Used) : null,
                ["unlimited"] = budget == null,
                ["overLimit"] = budget is { } over && account.Used >= over,
                ["resetAt"] = reset.ToUnixTimeMilliseconds(),
                ["agentAllowed"] = Plans.Agent(account.Plan),
                ["drawingsAllowed"] = Plans.Drawings(account.Plan),
                ["encryptionChoiceAllowed"] = Plans.EncryptionChoice(account.Plan),
                ["zeroRetention"] = false,
                ["creditsPurchased"] = 0,
                ["creditsUsed"] = 0,
                ["creditsRemaining"] = 0,
            };
        }
    }

    /// <summary>Refuses a call the account's plan does not allow or whose budget is spent.</summary>
    private bool Allowed(Call call)
    {
        var mode = call.Header("X-Vellafen-Mode");
        string plan;
        long? budget;
        long used;
        lock (_gate) { plan = call.Me.Plan; budget = Plans.Budget(plan); used = call.Me.Used; }
        if (!Plans.AllowsMode(plan, mode))
        {
            call.Reply(new JsonObject
            {
                ["error"] = "plan_forbidden",
                ["failure"] = "unauthorized",
                ["message"] = "The " + plan + " plan does not include the " + mode + " mode.",
            }, 403);
            return false;
        }
        if (budget is { } limit && used >= limit)
        {
            call.Reply(new JsonObject { ["error"] = "limit_reached", ["message"] = "This month's usage is spent." }, 429);
            return false;
        }
        return true;
    }

    private void ModelCall(Call call, Action<Call, ModelAnswer> reply, JsonObject? request = null)
    {
        if (!Allowed(call)) return;
        request ??= call.Json();
        var answer = Answer(request);
        answer.InputTokens = Math.Max(1, request.ToJsonString().Length / 4);
        answer.OutputTokens = Math.Max(1, ((answer.Text ?? "") + (answer.ToolInput?.ToJsonString() ?? "")).Length / 4);
        lock (_gate) call.Me.Used += answer.InputTokens + answer.OutputTokens;
        reply(call, answer);
    }

    private sealed class ModelAnswer
    {
        public string? Text;
        public string? ToolName;
        public JsonNode? ToolInput;
        public string ToolUseId = "";
        public int InputTokens;
        public int OutputTokens;
        public readonly List<JsonObject> NewestFiles = new();
        public string StopReason => ToolName != null ? "tool_use" : "end_turn";
    }

    /// <summary>Reads a field whatever its case (the turn wire is camel case, replies are read either way).</summary>
    private static JsonNode? Field(JsonNode? node, string name)
    {
        if (node is not JsonObject obj) return null;
        foreach (var pair in obj)
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                return pair.Value;
        return null;
    }

    /// <summary>A message's parts; plain string content (chat completions) is one text part.</summary>
    private static List<JsonObject> Parts(JsonNode? message)
    {
        var content = Field(message, "content");
        if (content is JsonValue value && value.TryGetValue(out string? text))
            return new List<JsonObject> { new() { ["text"] = text } };
        return (content as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
    }

    private static string TextOf(IEnumerable<JsonObject> parts) =>
        string.Join("\n", parts.Select(p => (string?)Field(p, "text")).Where(t => !string.IsNullOrWhiteSpace(t)));

    private static string Short(string text, int chars) =>
        text.Length <= chars ? text : text.Substring(0, chars).TrimEnd() + "…";

    private static ModelAnswer Answer(JsonObject request)
    {
        var messages = (Field(request, "messages") as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var users = messages.Where(m => string.Equals((string?)Field(m, "role"), "user", StringComparison.OrdinalIgnoreCase)).ToList();
        var newest = users.Count > 0 ? Parts(users[users.Count - 1]) : new List<JsonObject>();
        var answer = new ModelAnswer();
        answer.NewestFiles.AddRange(newest.Where(p => Field(p, "image") != null || Field(p, "document") != null));

        var results = newest.Select(p => Field(p, "toolResult")).OfType<JsonObject>().ToList();
        if (results.Count > 0)
        {
            var reports = results.Select(result =>
            {
                var id = (string?)Field(result, "toolUseId");
                var name = messages.SelectMany(Parts).Select(p => Field(p, "toolUse")).OfType<JsonObject>()
                    .Where(use => (string?)Field(use, "toolUseId") == id)
                    .Select(use => (string?)Field(use, "name")).LastOrDefault() ?? id ?? "tool";
                var said = string.Join(" ", Parts(result).Select(p => (string?)Field(p, "text") ?? Field(p, "json")?.ToJsonString()).Where(s => s != null));
                return name + " (" + ((string?)Field(result, "status") ?? "success") + "): " + Short(said, 300);
            });
            answer.Text = "Tool results:\n" + string.Join("\n", reports.Select(report => "- " + report));
            return answer;
        }

        var asked = TextOf(newest);
        // The newest "tool:" is the user's own words (the host may quote them earlier, e.g. in a JSON context block).
        var match = ToolRequest.Match(asked, Math.Max(0, asked.LastIndexOf("tool:", StringComparison.Ordinal)));
        if (match.Success)
        {
            answer.ToolName = match.Groups["name"].Value;
            answer.ToolUseId = "tooluse_" + NewToken().Substring(0, 20);
            try
            {
                answer.ToolInput = match.Groups["json"].Success ? JsonNode.Parse(match.Groups["json"].Value) : new JsonObject();
                return answer;
            }
            catch (System.Text.Json.JsonException ex)
            {
                answer.ToolName = null;
                answer.Text = "The tool call '" + match.Groups["name"].Value + "' carried JSON that does not parse: " + ex.Message;
                return answer;
            }
        }

        int tools = (Field(Field(request, "toolConfig"), "tools") as JsonArray)?.Count ?? 0;
        var sb = new StringBuilder();
        sb.Append(asked.Length == 0 ? "The newest message carried no text." : "You wrote: \"" + Short(asked, 500) + "\".");
        sb.Append(" (").Append(messages.Count).Append(" message(s) in this turn, ").Append(tools).Append(" tool(s) offered");
        if (answer.NewestFiles.Count > 0) sb.Append(", ").Append(answer.NewestFiles.Count).Append(" file(s) attached");
        sb.Append(".)");
        answer.Text = sb.ToString();
        return answer;
    }

    private static JsonObject ContentOf(ModelAnswer answer) => answer.ToolName != null
        ? new JsonObject { ["toolUse"] = new JsonObject { ["toolUseId"] = answer.ToolUseId, ["name"] = answer.ToolName, ["input"] = answer.ToolInput?.DeepClone() } }
        : new JsonObject { ["text"] = answer.Text };

    private static void ReplyAsTurn(Call call, ModelAnswer answer) => call.Reply(new JsonObject
    {
        ["Output"] = new JsonObject { ["Message"] = new JsonObject { ["Role"] = "assistant", ["Content"] = new JsonArray(ContentOf(answer)) } },
        ["StopReason"] = answer.StopReason,
        ["Usage"] = new JsonObject
        {
            ["InputTokens"] = answer.InputTokens,
            ["OutputTokens"] = answer.OutputTokens,
            ["TotalTokens"] = answer.InputTokens + answer.OutputTokens,
        },
        ["Metrics"] = new JsonObject { ["LatencyMs"] = 0 },
    });

    /// <summary>
    /// This reply follows the camel-case Bedrock Converse response shape, but latencyMs is always 0
    /// and the usage figures are the estimates set in ModelCall. Bedrock instead reports the
    /// measured latency and real token counts.
    /// </summary>
    private static void ReplyAsConverse(Call call, ModelAnswer answer) => call.Reply(new JsonObject
    {
        ["output"] = new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = new JsonArray(ContentOf(answer)) } },
        ["stopReason"] = answer.StopReason,
        ["usage"] = new JsonObject
        {
            ["inputTokens"] = answer.InputTokens,
            ["outputTokens"] = answer.OutputTokens,
            ["totalTokens"] = answer.InputTokens + answer.OutputTokens,
        },
        ["metrics"] = new JsonObject { ["latencyMs"] = 0 },
    });

    private static void ReplyAsChat(Call call, ModelAnswer answer)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = answer.Text };
        if (answer.ToolName != null)
            message["tool_calls"] = new JsonArray(new JsonObject
            {
                ["id"] = answer.ToolUseId,
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = answer.ToolName, ["arguments"] = answer.ToolInput?.ToJsonString() ?? "{}" },
            });
        // Unlike OpenAI's chat completions response, this reply carries no id, object, created or
        // model field, and its usage has no total_tokens.
        call.Reply(new JsonObject
        {
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = answer.ToolName != null ? "tool_calls" : "stop" }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = answer.InputTokens, ["completion_tokens"] = answer.OutputTokens },
        });
    }

    /// <summary>The newline-delimited stream the add-in reads (turn-stream and converse-stream).</summary>
    private void ReplyAsStream(Call call, ModelAnswer answer)
    {
        var saved = SaveStreamedFiles(call, answer);
        var line = call.Lines();
        if (answer.ToolName != null)
        {
            line(new JsonObject { ["kind"] = "contentBlockStart", ["index"] = 0, ["toolUseId"] = answer.ToolUseId, ["toolUseName"] = answer.ToolName });
            line(new JsonObject { ["kind"] = "contentBlockDeltaToolUse", ["index"] = 0, ["toolInput"] = answer.ToolInput?.ToJsonString() ?? "{}" });
        }
        else
        {
            foreach (var chunk in Regex.Matches(answer.Text ?? "", @"[\s\S]{1,40}(?:\s+|$)|[\s\S]{1,40}").Cast<Match>().Select(m => m.Value))
                line(new JsonObject { ["kind"] = "contentBlockDeltaText", ["index"] = 0, ["text"] = chunk });
        }
        if (saved.Count > 0)
            line(new JsonObject { ["kind"] = "attachments", ["items"] = new JsonArray(saved.ToArray()) });
        line(new JsonObject { ["kind"] = "messageStop", ["stopReason"] = answer.StopReason });
        line(new JsonObject
        {
            ["kind"] = "metadata",
            ["inputTokens"] = answer.InputTokens,
            ["outputTokens"] = answer.OutputTokens,
            ["totalTokens"] = answer.InputTokens + answer.OutputTokens,
            ["cacheReadInputTokens"] = 0,
            ["cacheWriteInputTokens"] = 0,
        });
    }

    /// <summary>Keeps the files of the newest user message as the chat's attachments (when a chat is named).</summary>
    private List<JsonNode> SaveStreamedFiles(Call call, ModelAnswer answer)
    {
        var saved = new List<JsonNode>();
        var chatId = call.Header("X-Vellafen-Chat-Id");
        if (string.IsNullOrWhiteSpace(chatId)) return saved;
        int n = 0;
        foreach (var part in answer.NewestFiles)
        {
            n++;
            var image = Field(part, "image");
            var file = image ?? Field(part, "document");
            var format = (string?)Field(file, "format") ?? "bin";
            var bytes = Convert.FromBase64String((string?)Field(Field(file, "source"), "bytes") ?? "");
            var name = (string?)Field(file, "name") ?? (image != null ? "image-" + n : "document-" + n);
            if (!name.EndsWith("." + format, StringComparison.OrdinalIgnoreCase)) name += "." + format;
            var stored = new StoredFile
            {
                Id = "att-" + NewToken().Substring(0, 16),
                FileName = name,
                ContentType = (image != null ? "image/" : "application/") + format,
                Bytes = bytes,
                Sha256 = Sha256Hex(bytes),
                UploadedAt = NowMs(),
            };
            stored.Key = call.Me.Sub + "/" + chatId + "/" + stored.Id + "/" + name;
            lock (_gate) call.Me.Attachments[stored.Key] = stored;
            saved.Add(new JsonObject
            {
                ["attachmentId"] = stored.Id,
                ["s3Key"] = stored.Key,
                ["fileName"] = stored.FileName,
                ["contentType"] = stored.ContentType,
                ["sizeBytes"] = bytes.LongLength,
            });
        }
        return saved;
    }

    /// <summary>Design concepts computed from the brief: one card per requested concept, its specs taken from the brief's measures.</summary>
    private void Concepts(Call call)
    {
        if (!Allowed(call)) return;
        var body = call.Json();
        var brief = ((string?)body["brief"] ?? "").Trim();
        if (brief.Length == 0) { call.Error(400, "concepts_refused", "The brief is empty."); return; }
        int count = Math.Max(1, Math.Min((int?)body["count"] ?? 3, 6));
        var specs = Measure.Matches(brief).Cast<Match>().Select(m => (JsonNode)m.Value).ToArray();
        var refine = (string?)body["refineInstruction"];
        var head = Short(brief, 48);
        lock (_gate) call.Me.Used += brief.Length / 4 + count;
        var line = call.Lines();
        line(new JsonObject { ["event"] = "started", ["count"] = count });
        for (int i = 0; i < count; i++)
        {
            line(new JsonObject
            {
                ["event"] = "declared",
                ["index"] = i,
                ["concept"] = new JsonObject
                {
                    ["id"] = "concept-" + (i + 1),
                    ["title"] = "Concept " + (i + 1) + " of " + count + ": " + head,
                    ["summary"] = "Option " + (i + 1) + " for \"" + brief + "\"" + (refine == null ? "." : ", refined: " + refine + "."),
                    ["keySpecs"] = new JsonArray(specs.Select(s => s!.DeepClone()).ToArray()),
                    ["partCount"] = i + 1,
                    ["structure"] = i == 0 ? "part" : "assembly",
                },
            });
        }
        line(new JsonObject { ["event"] = "completed" });
    }

    private void Prompt(Call call)
    {
        var name = call.Args["name"];
        var folder = _settings.PromptsFolder;
        var path = folder == null || !Regex.IsMatch(name, @"^[A-Za-z0-9_.\-]+$") || name.Contains("..")
            ? null
            : new[] { ".md", ".txt", "" }.Select(ext => Path.Combine(folder, name + ext)).FirstOrDefault(File.Exists);
        if (path == null) { call.Error(404, "prompts_unavailable", "No prompt " + name + "."); return; }
        call.Reply(new JsonObject
        {
            ["name"] = name,
            ["version"] = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds(),
            ["content"] = File.ReadAllText(path),
            ["label"] = "stand-in",
        });
    }
}
