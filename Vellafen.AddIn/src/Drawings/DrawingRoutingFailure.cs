using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Why a drawing model turn gave no usable answer, told from its stop reason.</summary>
internal static class DrawingRoutingFailure
{
    /// <summary>True when the model was cut off by its output limit, so any tool call it carries may be partial.</summary>
    public static bool IsTruncated(string? stopReason) =>
        ModelStopReason.Classify(stopReason) == ModelTurnEnding.Truncated;

    /// <summary>The reason in words, for the log and for the person.</summary>
    public static string Describe(string? stopReason) => ModelStopReason.Classify(stopReason) switch
    {
        ModelTurnEnding.Truncated => "The model's answer was cut off before it finished.",
        ModelTurnEnding.Filtered => "The model's answer was withheld by its content filter.",
        ModelTurnEnding.Completed => "The model answered without the call it was asked to make.",
        ModelTurnEnding.ToolCall => "The model's call could not be read.",
        _ => string.IsNullOrWhiteSpace(stopReason)
            ? "The model gave no answer."
            : $"The model stopped ({stopReason}) without an answer.",
    };
}

/// <summary>Thrown when the drawing router's model turn carried no routing decision.</summary>
internal sealed class DrawingRoutingException : Exception
{
    public DrawingRoutingException(string message) : base(message)
    {
    }
}
