/*
 * Decides which operating mode, "ask", "agent" or "drawings", a user request belongs to by asking
 * a chat model. ClassifyAsync normalizes the current mode first and builds a prompt containing it
 * and the request text. It sends the prompt, then lets ParseMode pick a mode from the reply.
 * Cancellation, errors and ambiguous replies all return the normalized current mode, so the result
 * is always one of the three lowercase names.
 */
using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Uses a model call to classify the whole user request before VELLAFEN chooses a tool route.
/// </summary>
internal sealed class RequestModeIntentRouter
{
    /// <summary>
    /// Word boundaries stop longer words such as "ASKED" or "AGENTS" from counting as mode tokens.
    /// </summary>
    private static readonly Regex ModeToken = new(
        @"\b(ASK|AGENT|DRAWINGS)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IBedrockChatClient _client;

    internal RequestModeIntentRouter(IBedrockChatClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    internal async Task<string> ClassifyAsync(
        string userText,
        string currentMode,
        CancellationToken cancellationToken = default)
    {
        // The fallback is normalized before the call, so every failure path still returns a valid
        // mode.
        var fallback = NormalizeMode(currentMode);
        try
        {
            var prompt = BuildPrompt(userText, fallback);
            // The classifier model id can be overridden by the VELLAFEN_MODE_CLASSIFIER_MODEL
            // environment variable.
            var model = EnvLoader.GetEnv(
                "VELLAFEN_MODE_CLASSIFIER_MODEL",
                "global.anthropic.claude-sonnet-4-6");
            var response = await _client.SendChatAsync(prompt, cancellationToken, model).ConfigureAwait(false);
            return ParseMode(response, fallback);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is swallowed here and returns the current mode instead of propagating.
            return fallback;
        }
        catch (Exception ex)
        {
            Logger.Warn($"Mode intent classification failed: {ex.Message}");
            return fallback;
        }
    }

    internal static string ParseMode(string response, string fallbackMode)
    {
        var fallback = NormalizeMode(fallbackMode);
        // Duplicates collapse, so "AGENT ... agent" yields "agent". "ASK or AGENT" has two
        // distinct tokens and no token at all also falls back.
        var tokens = ModeToken.Matches(response ?? "")
            .Select(m => m.Groups[1].Value.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return tokens.Length == 1 ? tokens[0] : fallback;
    }

    internal static string NormalizeMode(string? mode)
    {
        // Null, blank or unrecognized modes, including "ask", normalize to "ask".
        return (mode ?? "").Trim().ToLowerInvariant() switch
        {
            "agent" => "agent",
            "drawings" => "drawings",
            _ => "ask"
        };
    }

    internal static string BuildPrompt(string userText, string currentMode)
    {
        // The $$ raw string makes single braces literal; only doubled braces interpolate, and
        // userText is inserted verbatim.
        return $$"""
Classify the latest VELLAFEN request into exactly one operating mode.
Reply with exactly one token: ASK, AGENT, or DRAWINGS. Do not explain.

ASK:
- Answer, explain, calculate, research, inspect, measure, list, compare, or read.
- The user wants information and does not ask VELLAFEN to change a model or drawing.
- Hypothetical or how-to questions stay ASK even when they mention editing.

AGENT:
- Perform any action that creates, changes, deletes, renames, suppresses, rebuilds,
  or otherwise mutates a 3D model, part, assembly, component, feature, sketch,
  dimension, material, appearance, selection, or SolidWorks document state.
- Polite wording and unusual verbs still count when the requested outcome changes the model.
- Creating or editing a SolidWorks sketch is AGENT, even if the user says "draw".

DRAWINGS:
- Create, generate, plan, edit, refine, or learn from a 2D engineering drawing.
- Drawing sheets, views, dimensions/callouts on drawings, title blocks, BOMs,
  balloons, templates, sheet formats, and company drawing standards are DRAWINGS.

For short contextual follow-ups such as "do that one too", use the current mode.
Current mode: {{NormalizeMode(currentMode).ToUpperInvariant()}}
Latest request: {{userText}}
""";
    }
}
