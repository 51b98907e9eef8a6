using System.Text.Json.Nodes;

namespace Vellafen.AddIn.Core.Llm;

/// <summary>
/// Chat Completions espera <c>max_tokens</c> em modelos clássicos e <c>max_completion_tokens</c>
/// nos da geração gpt-5 / o1 / o3 / o4. Enviar o campo errado resulta em 400.
/// </summary>
public static class OpenAiChatCompletionLimits
{
    public static void ApplyMaxOutputTokens(JsonObject body, string? apiModel, int maxTokens)
    {
        // Only one of the two fields is set, because sending the wrong one for a model is
        // rejected.
        if (RequiresMaxCompletionTokens(apiModel))
            body["max_completion_tokens"] = maxTokens;
        else
            body["max_tokens"] = maxTokens;
    }

    public static bool RequiresMaxCompletionTokens(string? apiModel)
    {
        // A null or blank model falls back to the classic max_tokens field.
        if (string.IsNullOrWhiteSpace(apiModel))
            return false;
        // Matching is by prefix and ignores case, so "GPT-5-mini" and " o3-pro " both match, while
        // "gpt-4o" does not.
        var m = apiModel.Trim();
        if (m.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase))
            return true;
        // gpt-oss models are also given max_completion_tokens.
        if (m.StartsWith("gpt-oss", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.StartsWith("o1", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.StartsWith("o3", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.StartsWith("o4", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Temperature customizada não é suportada na geração gpt-5 (Official API / OpenRouter gpt-5*).
    /// </summary>
    public static bool ShouldOmitTemperature(string? apiModel)
    {
        // The prefix list matches RequiresMaxCompletionTokens, and both must change together to
        // stay in step.
        if (string.IsNullOrWhiteSpace(apiModel))
            return false;
        var m = apiModel.Trim();
        if (m.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.StartsWith("gpt-oss", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.StartsWith("o1", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.StartsWith("o3", StringComparison.OrdinalIgnoreCase))
            return true;
        if (m.StartsWith("o4", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }
}
