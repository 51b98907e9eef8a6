using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.Shared;

/// <summary>
/// Chat/Completions (`choices[0].message`) JSON → <see cref="ModelTurnResponse"/>.
/// </summary>
/// <remarks>
/// No `raw` payload is retained — callers of this decoder take content,
/// stop reason, and usage.
/// </remarks>
public static class OpenAiChatCompletionResponse
{
    public static ModelTurnResponse ToTurn(string openAiJson)
    {
        var root = JsonNode.Parse(openAiJson)?.AsObject() ?? new JsonObject();
        JsonObject? firstChoice = root["choices"]?.AsArray().FirstOrDefault()?.AsObject();
        JsonObject? message = firstChoice?["message"]?.AsObject();

        var parts = new List<ModelPart>();
        // Accept both the DeepSeek spelling (`reasoning_content`) and
        // the Gemini compatibility spelling (`reasoning`).
        var reasoningText = (message?["reasoning_content"] as JsonValue)?.GetValue<string>()
            ?? (message?["reasoning"] as JsonValue)?.GetValue<string>();
        if (!string.IsNullOrEmpty(reasoningText))
        {
            parts.Add(ModelPart.OfReasoning(reasoningText, null));
        }

        var content = (message?["content"] as JsonValue)?.GetValue<string>();
        if (!string.IsNullOrEmpty(content))
        {
            parts.Add(ModelPart.OfText(content));
        }
        // A refusal is shown only when there is no content, so the turn never carries both.
        var refusal = (message?["refusal"] as JsonValue)?.GetValue<string>();
        if (string.IsNullOrEmpty(content) && !string.IsNullOrEmpty(refusal))
        {
            parts.Add(ModelPart.OfText(refusal));
        }

        var truncatedToolCall = false;
        JsonArray? toolCalls = message?["tool_calls"]?.AsArray();
        if (toolCalls is not null)
        {
            foreach (JsonNode? node in toolCalls)
            {
                JsonObject? toolCall = node?.AsObject();
                JsonObject? function = toolCall?["function"]?.AsObject();
                var name = function?["name"]?.GetValue<string>() ?? "";
                if (string.IsNullOrEmpty(name))
                {
                    // A tool call with no name is dropped without any effect on the stop reason.
                    continue;
                }

                JsonNode input = ModelJson.ArgumentsToNode(function?["arguments"], out var argumentsFailure);
                if (argumentsFailure is not null)
                {
                    // The broken call is dropped, but the remaining calls are still read.
                    truncatedToolCall = true;
                    continue;
                }

                parts.Add(ModelPart.OfToolCall(
                    toolCall?["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N"),
                    name,
                    input));
            }
        }

        // A turn always holds at least one part; an empty reply becomes a single empty text part.
        if (parts.Count == 0)
        {
            parts.Add(ModelPart.OfText(""));
        }

        // Unparseable tool-call arguments mean the output was cut off, so the
        // turn is reported as stopped by the token limit.
        var stopReason = truncatedToolCall
            ? "max_tokens"
            : ModelStopReason.FromOpenAiFinishReason(
                firstChoice?["finish_reason"]?.GetValue<string>(),
                parts.Any(part => part.ToolCall is not null));
        return new ModelTurnResponse
        {
            Message = ModelMessage.From(ModelRole.Assistant, parts),
            StopReason = stopReason,
            Usage = ReadOpenAiUsage(root["usage"]?.AsObject()),
        };
    }

    /// <summary>
    /// Chat/Completions `usage` → canonical usage. Cached-prompt tokens nest
    /// under `prompt_tokens_details.cached_tokens` and are split out of
    /// `prompt_tokens` — they are a subset, recorded once.
    /// </summary>
    private static ModelUsage ReadOpenAiUsage(JsonObject? usage)
    {
        var cached = usage?["prompt_tokens_details"]?.AsObject()?["cached_tokens"]?.GetValue<int?>() ?? 0;
        // Cached tokens are subtracted from the prompt and then added back into the total, so they
        // count once; for example, prompt 100 with 30 cached gives input 70 and, with 20
        // completion tokens, a total of 120.
        var input = Math.Max(0, Int("prompt_tokens") - cached);
        var output = Int("completion_tokens");
        return new ModelUsage { InputTokens = input, OutputTokens = output, TotalTokens = input + output + cached, CachedInputTokens = cached };

        int Int(string key) => usage?[key]?.GetValue<int?>() ?? 0;
    }
}
