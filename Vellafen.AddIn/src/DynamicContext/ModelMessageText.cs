using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Surfaces what the model wrote in one Converse response. The loop ignores every text block except the
/// one that accompanied an action, so this is the only place the rest of a response gets inspected —
/// keeping it out of <see cref="AgentAgenticLoopService"/>.
/// </summary>
internal static class ModelMessageText
{
    /// <summary>
    /// The response's text as it streamed: every part's text, concatenated with nothing between.
    /// </summary>
    internal static string? AsStreamed(ModelMessage? message)
        => message?.Parts is { } parts ? string.Concat(parts.Select(b => b.Text)) : null;

    /// <summary>
    /// The response's non-empty text blocks, trimmed and joined by a blank line. A response with more than
    /// one block is logged.
    /// </summary>
    internal static string? Joined(ModelMessage? message)
    {
        if (message?.Parts is null) return null;
        // Null, whitespace-only and empty parts are dropped before joining, so a response of blank
        // parts yields null rather than an empty string.
        var pieces = message.Parts.Select(b => b.Text?.Trim()).OfType<string>().Where(t => t.Length > 0).ToList();
        if (pieces.Count > 1)
            Logger.Info($"[Agent] response carried {pieces.Count} text blocks: "
                      + string.Join(" | ", pieces.Select(t => TextTruncation.Ellipsize(t, TextBlockLogMaxChars))));
        // Parts are trimmed individually, then joined with a blank line, e.g. " a " and "b" become
        // "a\n\nb".
        var joined = string.Join("\n\n", pieces).Trim();
        return joined.Length > 0 ? joined : null;
    }

    private const int TextBlockLogMaxChars = 70;
}
