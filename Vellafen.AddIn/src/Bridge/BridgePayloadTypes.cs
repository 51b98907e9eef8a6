using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Both members are nullable, so absent values can be emitted as nulls.
/// </summary>
internal sealed record AgentAnswerPayload(bool? Success, string? Text);
internal sealed record BuildModeCompletionPayload(string? Text, bool? Success);
internal sealed record ChatTextPayload(string Text);

internal sealed record DrawingErrorPayload(string Text, string Error);
internal sealed record AgentApprovalRequestPayload(string RequestId, string Summary);
internal sealed record AgentReviewPendingPayload(string Plan);
/// <summary>
/// Serialized as current_step rather than the default property name, so the receiving side must
/// read that key.
/// </summary>
internal sealed record DrawingProgressPayload([property: JsonPropertyName("current_step")] string? CurrentStep);
internal sealed record DrawingLogPayload(string Message, string Level);

/// <summary>
/// The pane came back after a reload: the chat it had open (null when that chat cannot be
/// restored) and whether a turn was interrupted by the reload.
/// </summary>
internal sealed class PaneRecoveredPayload
{
    public PaneRecoveredPayload(string? chatId, bool interrupted)
    {
        ChatId = chatId;
        Interrupted = interrupted;
    }

    public string? ChatId { get; }
    public bool Interrupted { get; }
}

/// <summary>
/// A drawing batch an earlier session left unfinished: its id (which a continue answer quotes as
/// <c>continueBatch</c>) and the assembly it was drawing.
/// </summary>
internal sealed record DrawingBatchUnfinishedPayload(string Id, string AssemblyName);
