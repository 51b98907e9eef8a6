// Stand-in for the hosted VELLAFEN API: chats and their messages, and the attachments the model
// stream saved for a chat (read back through a download link this server serves).
using System.Text.Json.Nodes;

namespace VellafenCloud;

public sealed partial class CloudServer
{
    private const int TitleChars = 60;
    private readonly Dictionary<string, StoredFile> _links = new(StringComparer.Ordinal);

    private void MapChats()
    {
        On("GET", "/api/v1/chats", ListChats);
        On("POST", "/api/v1/chats", CreateChat);
        On("GET", "/api/v1/chats/{chatId}", call =>
        {
            var chat = ChatOf(call);
            if (chat == null) return;
            lock (_gate)
            {
                var body = chat.Row();
                body["initialQuery"] = chat.InitialQuery;
                body["messages"] = new JsonArray(chat.Messages.Select(m => m.DeepClone()).ToArray());
                call.Reply(body);
            }
        });
        On("POST", "/api/v1/chats/{chatId}/messages", AppendMessage);
        On("PATCH", "/api/v1/chats/{chatId}/title", call =>
        {
            var chat = ChatOf(call);
            if (chat == null) return;
            lock (_gate)
            {
                chat.Title = ((string?)call.Json()["title"] ?? "").Trim();
                chat.UpdatedAt = NowMs();
            }
            call.Reply(new JsonObject { ["success"] = true, ["title"] = chat.Title });
        });
        On("POST", "/api/v1/chats/{chatId}/edit-user-message", EditUserMessage);
        On("GET", "/api/v1/attachments/{**key}", call =>
        {
            StoredFile? file;
            lock (_gate) call.Me.Attachments.TryGetValue(call.Args["key"], out file);
            if (file == null) { call.Error(404, "not_found", "No attachment " + call.Args["key"] + "."); return; }
            var secret = NewToken();
            lock (_gate) _links[secret] = file;
            call.Reply(new JsonObject { ["url"] = BaseUrl + "/files/" + secret, ["fileName"] = file.FileName });
        });
        On("POST", "/api/v1/attachments/delete", call =>
        {
            int deleted = 0;
            lock (_gate)
                foreach (var key in call.Json()["s3Keys"] as JsonArray ?? new JsonArray())
                    if (key != null && call.Me.Attachments.Remove((string)key!)) deleted++;
            call.Reply(new JsonObject { ["deletedCount"] = deleted });
        });
        On("GET", "/files/{secret}", call =>
        {
            StoredFile? file;
            lock (_gate) _links.TryGetValue(call.Args["secret"], out file);
            if (file == null) call.Error(404, "not_found");
            else call.Bytes(file.Bytes, file.ContentType, file.FileName);
        }, authed: false);
    }

    private Chat? ChatOf(Call call)
    {
        lock (_gate)
            if (call.Me.Chats.TryGetValue(call.Args["chatId"], out var chat))
                return chat;
        call.Error(404, "chat_not_found", "No chat " + call.Args["chatId"] + ".");
        return null;
    }

    private void ListChats(Call call)
    {
        long before = long.TryParse(call.Query("before"), out var b) ? b : long.MaxValue;
        int limit = int.TryParse(call.Query("limit"), out var l) && l > 0 ? l : int.MaxValue;
        lock (_gate)
        {
            var rows = call.Me.Chats.Values
                .Where(chat => chat.UpdatedAt < before)
                .OrderByDescending(chat => chat.UpdatedAt)
                .Take(limit)
                .Select(chat => (JsonNode)chat.Row());
            call.Reply(new JsonArray(rows.ToArray()));
        }
    }

    private void CreateChat(Call call)
    {
        var query = ((string?)call.Json()["initialQuery"] ?? "").Trim();
        var chat = new Chat
        {
            ChatId = "chat-" + NewToken().Substring(0, 20),
            InitialQuery = query,
            Title = query.Length == 0 ? "New chat" : query.Length <= TitleChars ? query : query.Substring(0, TitleChars).TrimEnd() + "…",
            UpdatedAt = NowMs(),
        };
        lock (_gate) call.Me.Chats[chat.ChatId] = chat;
        call.Reply(new JsonObject { ["chatId"] = chat.ChatId, ["title"] = chat.Title, ["success"] = true, ["retained"] = true });
    }

    private void AppendMessage(Call call)
    {
        var chat = ChatOf(call);
        if (chat == null) return;
        var message = call.Json();
        if (string.IsNullOrWhiteSpace((string?)message["role"]))
        {
            call.Error(400, "invalid_message", "A message needs a role.");
            return;
        }
        lock (_gate)
        {
            // A write sent again (same writeId) is stored once.
            var writeId = (string?)message["writeId"];
            if (writeId == null || !chat.Messages.Any(m => (string?)m["writeId"] == writeId))
                chat.Messages.Add(message);
            chat.UpdatedAt = NowMs();
        }
        call.Reply(new JsonObject { ["success"] = true, ["retained"] = true, ["count"] = chat.Messages.Count });
    }

    private void EditUserMessage(Call call)
    {
        var chat = ChatOf(call);
        if (chat == null) return;
        var body = call.Json();
        int index = (int?)body["messageIndex"] ?? -1;
        lock (_gate)
        {
            if (index < 0 || index >= chat.Messages.Count || (string?)chat.Messages[index]["role"] != "user")
            {
                call.Reply(new JsonObject { ["success"] = false, ["error"] = "not_a_user_message" }, 400);
                return;
            }
            chat.Messages[index]["text"] = (string?)body["newText"] ?? "";
            int removed = chat.Messages.Count - index - 1;
            chat.Messages.RemoveRange(index + 1, removed);
            chat.UpdatedAt = NowMs();
            call.Reply(new JsonObject
            {
                ["success"] = true,
                ["removedCount"] = removed,
                ["messages"] = new JsonArray(chat.Messages.Select(m => m.DeepClone()).ToArray()),
            });
        }
    }
}
