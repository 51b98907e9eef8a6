/*
 * Answers two kinds of sidebar request and replies to each through the bridge. Attachment chunks
 * are fed one at a time into the shared chunk reassembler, and a single result is sent only once
 * an upload finishes, whether it succeeded or failed. Chat-list requests return the signed-in
 * user's chats in pages of 50. The optional "before" cursor marks a request as paging. Only the
 * first page prunes document associations and starts title backfill.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.FeatureEngine.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad.SolidWorks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Processes incoming messages from the Chrome sidebar (WebView2).
/// Called by <see cref="WebViewBridge"/> when the React frontend posts a message.
/// </summary>
public sealed partial class BridgeMessageHandler :
    DynamicContext.IAgentMacroExecutor,
    Vellafen.AddIn.Core.Drawings.Agent.IDrawingsAgentBridge
{
    /// <summary>
    /// Missing fields fall back to defaults (empty id, index -1, total 0) and go to the reassembler
    /// unchecked here, so it alone decides whether a chunk is valid.
    /// </summary>
    private async Task HandleAttachmentChunkAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        var payload = envelope.Payload;
        var attachmentId = payload?["attachmentId"]?.ToString() ?? string.Empty;
        var fileName = payload?["fileName"]?.ToString() ?? "attachment";
        var contentType = payload?["contentType"]?.ToString() ?? "application/octet-stream";
        var index = payload?["index"]?.Value<int?>() ?? -1;
        var total = payload?["total"]?.Value<int?>() ?? 0;
        var totalBytes = payload?["totalBytes"]?.Value<long?>() ?? 0L;
        var sha256 = payload?["sha256"]?.ToString() ?? string.Empty;
        var data = payload?["data"]?.ToString() ?? string.Empty;

        var outcome = _attachmentChunkReassembler.AddChunk(
            attachmentId, fileName, contentType, index, total, totalBytes, sha256, data);
        // Intermediate chunks get no reply, so the frontend hears about an upload exactly once.
        if (!outcome.Finished)
            return;

        if (outcome.Failed)
            Logger.Warn($"[Bridge] attachment-chunk upload failed for '{fileName}' ({attachmentId}): {outcome.Error}");

        var result = new JObject
        {
            ["attachmentId"] = attachmentId,
            ["success"] = !outcome.Failed,
            ["error"] = outcome.Failed ? outcome.Error : null
        };

        // The over-budget check runs only on a successful upload and receives the result object
        // before it is sent.
        if (!outcome.Failed)
            RefuseTransferredDocumentOverBudget(attachmentId, result);

        // RequestId is null because the reply is matched by attachmentId rather than by the chunk
        // message that completed it.
        await bridge.SendAsync(new BridgeEnvelope
        {
            Type = "attachment-chunk-result",
            RequestId = null,
            Payload = result
        }).ConfigureAwait(false);
    }

    private async Task HandleChatListAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        var before = envelope.Payload?["before"]?.Value<long?>();
        var isPaging = before.HasValue;

        // Signed-out callers still get a chat-list-result carrying their request id and paging
        // flag.
        if (!UserAuthService.IsSignedIn)
        {
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-list-result",
                RequestId = envelope.RequestId,
                Payload = UndeliverableChatListPayload("signed-out", isPaging)
            });
            return;
        }

        try
        {
            var chats = await _chatPersistence.ListChatsAsync(before, 50);
            // A full page counts as "more", so exactly 50 chats reports hasMore and the next page
            // comes back empty.
            var hasMore = chats.Count >= 50;

            // Pruning is safe only when the first page holds every chat, meaning fewer than 50
            // came back; otherwise chats on later pages would lose their associations.
            if (!isPaging && !hasMore)
                ChatDocumentAssociations.RetainOnly(chats.Select(c => c.ChatId));

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-list-result",
                RequestId = envelope.RequestId,
                Payload = ChatListEnrichment.BuildPayload(
                    chats,
                    _contextPipelineManager?.GetActiveDocHandle(),
                    hasMore,
                    isPaging,
                    _chatPersistence.Outbox.PendingCount,
                    _chatPersistence.Outbox.HasFailures)
            });

            // Not awaited: titles are filled in after the list has been sent, and only for the
            // first page.
            if (!isPaging)
                BackfillChatTitlesAsync(chats, bridge);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Chat] list failed: " + ex.Message);
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-list-result",
                RequestId = envelope.RequestId,
                Payload = UndeliverableChatListPayload("unavailable", isPaging)
            });
        }
    }
}
