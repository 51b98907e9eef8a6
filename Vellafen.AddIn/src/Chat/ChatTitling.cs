using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
#nullable enable
namespace Vellafen.AddIn.Core.Chat;

/// <summary>
/// The latest user/assistant exchange a title may be derived from.
/// </summary>
/// <param name="User">The latest user question, trimmed.</param>
/// <param name="Assistant">
/// The verified answer it drew, trimmed - empty while the exchange has no verified answer yet,
/// so <see cref="HasASuccessfulExchange"/> doubles as the settled-a-real-answer test.
/// </param>
internal readonly record struct ChatTitleSource(string User, string Assistant)
{
    /// <summary>True once the assistant has actually answered.</summary>
    public bool HasASuccessfulExchange => Assistant.Length > 0;
}

/// <summary>
/// Decides whether a conversation's name should be (re-)derived this turn. A chat is named
/// when it holds no title, or one still equal to its opening question. A chat titled from a
/// question alone is remembered as provisional, so it is revisited on the next opening turn.
/// </summary>
internal sealed class ChatTitling
{
    /// <summary>
    /// Keys are chat ids compared ordinally; the byte value is ignored, so the dictionary serves as
    /// a thread-safe set. Entries live only in this instance's memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _provisional = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

    /// <summary>What to derive the name from this turn, or null to keep what the chat already has.</summary>
    /// <param name="chat">The newest persisted copy of the conversation.</param>
    /// <param name="moment">
    /// When the caller means to derive the name: at <see cref="TitleMoment.AfterASuccessfulExchange"/> a chat whose
    /// title was derived provisionally (without a verified answer) is named again.
    /// </param>
    public ChatTitleSource? SourceFor(Shared.ChatWithMessages chat, TitleMoment moment)
    {
        // A provisional mark only forces a rename after a successful exchange; at any other moment a
        // provisional title whose text differs from the opening question is kept.
        var reopening = moment == TitleMoment.AfterASuccessfulExchange && _provisional.ContainsKey(chat.ChatId);
        if (!NeedsGeneratedTitle(chat) && !reopening)
        {
            return null;
        }
        // Can still return null when the chat holds no non-blank user turn, even though a title is
        // wanted.
        return LatestExchange(chat.Messages);
    }

    /// <summary>
    /// The derivation produced a name: it is settled when its exchange had already answered,
    /// and left provisional otherwise.
    /// </summary>
    public void Titled(string chatId, ChatTitleSource source)
    {
        // An answered exchange settles the name, so the chat stops being revisited; a
        // question-only source marks it for another pass. Assigning twice is harmless.
        if (source.HasASuccessfulExchange)
        {
            _provisional.TryRemove(chatId, out _);
        }
        else
        {
            _provisional[chatId] = 0;
        }
    }

    internal static bool NeedsGeneratedTitle(Shared.ChatWithMessages chat)
    {
        var title = chat.Title?.Trim() ?? "";
        // Null, empty and whitespace-only titles all count as missing.
        if (title.Length == 0) return true;

        // A title equal to the opening query is a placeholder, the same unfinished business as
        // no title at all. Any title the user typed differs and is left alone.
        var initial = chat.InitialQuery?.Trim() ?? "";
        // An empty or whitespace opening query never matches, so such a chat keeps any non-blank
        // title. Trimmed, ordinal comparison: "Bolt " equals "Bolt", but "bolt" does not.
        return initial.Length > 0 && string.Equals(title, initial, StringComparison.Ordinal);
    }

    /// <summary>
    /// The most recent verified user/assistant exchange: the assistant's reply paired with the
    /// user turn before it, skipping unverified replies. Without one, the latest user question
    /// alone; null when there is no user turn at all.
    /// </summary>
    internal static ChatTitleSource? LatestExchange(IReadOnlyList<Shared.ChatMessage> messages)
    {
        // Scans newest first, so the answer returned is the latest verified one; with verified
        // replies at 2 and 5, index 5 wins.
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (!Is(messages[i], "assistant"))
            {
                continue;
            }
            if (messages[i].Verified != true)
            {
                continue; // a failure/refusal bubble mustn't title a chat onto its own error text
            }
            // Pairs the reply with the nearest earlier user turn, not necessarily the message just
            // before it. A verified reply with no user turn before it falls through to older
            // replies.
            for (var j = i - 1; j >= 0; j--)
            {
                if (Is(messages[j], "user"))
                {
                    return new ChatTitleSource(messages[j].Text.Trim(), messages[i].Text.Trim());
                }
            }
        }

        // No verified reply yet: keep the question as the whole source so the caller can tell
        // this state apart from a settled exchange.
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (Is(messages[i], "user"))
            {
                return new ChatTitleSource(messages[i].Text.Trim(), string.Empty);
            }
        }
        return null;
    }

    /// <summary>
    /// Role match ignores case and surrounding spaces, and blank-text messages never count, so an
    /// empty bubble is skipped.
    /// </summary>
    private static bool Is(Shared.ChatMessage message, string role) =>
        string.Equals(message.Role?.Trim(), role, StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(message.Text);
}
