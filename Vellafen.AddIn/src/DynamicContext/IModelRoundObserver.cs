namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Hears how one model round streams: attempts, the stream opening, tool calls, text, reasoning and notices.</summary>
public interface IModelRoundObserver
{
    void AttemptStarted(int attempt);

    void Opened();

    void ToolCallStarted(string callId, string tool);

    void ToolCallWritten(string callId, string tool, string argumentsJson);

    void Text(string delta);

    void Reasoning(string delta);

    void ReasoningTitled(int part, string title);

    void Notice(RoundNotice notice);
}
