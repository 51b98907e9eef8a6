using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Chat;

/// <summary>
///     Builds the chat-list payload the Recents panel renders: each chat row plus the documents it is associated with,
///     so the panel needs no document knowledge of its own.
/// </summary>
internal static class ChatListEnrichment
{
    /// <summary>
    ///     Build the payload for <paramref name="chats"/>. When <paramref name="activeDoc"/> is a saved document, its
    ///     id and name are added as the active document.
    /// </summary>
    public static JObject BuildPayload(
        IReadOnlyList<ChatRecord> chats,
        DocHandle? activeDoc,
        bool hasMore = false,
        bool append = false,
        int pendingWrites = 0,
        bool writesFailed = false)
    {
        var rows = new JArray();
        foreach (var chat in chats)
        {
            var row = new JObject
            {
                ["chatId"] = chat.ChatId,
                ["title"] = chat.Title,
                ["updatedAt"] = chat.UpdatedAt
            };
            var touched = new JArray();
            foreach (var doc in ChatDocumentAssociations.Lookup(chat.ChatId))
            {
                var entry = new JObject { ["documentName"] = doc.DocName };
                // Unsaved documents carry no documentId key at all rather than an empty string.
                if (!string.IsNullOrEmpty(doc.DocId))
                    entry["documentId"] = doc.DocId;
                touched.Add(entry);
            }

            // A chat with no associations has no "documents" property instead of an empty array.
            if (touched.Count > 0)
                row["documents"] = touched;

            rows.Add(row);
        }

        var payload = new JObject
        {
            ["chats"] = rows,
            ["hasMore"] = hasMore,
            ["append"] = append,
            ["pendingWrites"] = pendingWrites,
            ["writesFailed"] = writesFailed
        };
        // An unsaved active document has an empty id, so it is left out; only saved documents can
        // be matched against rows by id.
        if (ChatDocumentAssociations.Describe(activeDoc) is { } active && !string.IsNullOrEmpty(active.DocId))
        {
            payload["activeDocumentId"] = active.DocId;
            payload["activeDocumentName"] = active.DocName;
        }

        return payload;
    }
}
