using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Chat
{
    /// <summary>
    /// The result of minting a chat: the chat's id, and whether the server kept it.
    /// </summary>
    /// <remarks>
    /// <see cref="ChatId"/> is always present on a successful mint. <see cref="Retained"/> is whether the
    /// server kept the <i>first message</i> — a legitimate answer of "no" on a chat that is not storing,
    /// and deliberately separate from "the mint itself failed", which returns no <see cref="ChatCreation"/>
    /// at all.
    /// </remarks>
    public sealed record ChatCreation(string ChatId, bool Retained)
    {
        /// <summary>
        /// Reads the mint body. <c>null</c> only when there is no id to use — the caller has nowhere to
        /// send the first message without one. A missing <c>retained</c> reads as kept.
        /// </summary>
        public static ChatCreation? FromResponse(JObject body)
        {
            // A non-string id is turned into its JSON text. Whitespace or a missing id yields
            // null, so callers never receive a blank chat id.
            var id = body?["chatId"]?.ToString();
            if (string.IsNullOrWhiteSpace(id))
                return null;
            // Only "retained" matters here. A "success": false in a 2xx mint body does not stop
            // the creation.
            return new ChatCreation(id, ChatWriteAck.Of(body).Retained);
        }
    }
}
