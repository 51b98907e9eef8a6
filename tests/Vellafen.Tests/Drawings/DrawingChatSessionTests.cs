/*
 * Drives DrawingChatSessions through turn-to-chat binding, draft filing, renaming and rebinding. A
 * turn must be bound to a chat before a draft can be filed under it, and a draft follows its
 * drawing path on rename. Filing the same drawing from another chat removes it from the first, and
 * an open question moves with its chat on rebind and can be taken once.
 */
using Vellafen.Drawings.Session;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>
/// The drawing tool's per-conversation memory (<see cref="DrawingChatSessions"/>): a turn files its draft under its
/// chat, the draft follows its drawing to a new name, and one drawing belongs to one conversation.
/// </summary>
public class DrawingChatSessionTests
{
    private const string Drawing = @"C:\Work\Bracket.SLDDRW";
    private const string Model = @"C:\Work\Bracket.SLDPRT";

    [Fact]
    public void A_turns_draft_follows_its_drawing_to_a_new_name_and_leaves_another_chat_when_that_chat_draws_it()
    {
        var sessions = new DrawingChatSessions();
        sessions.BindTurnToChat("turn-1", "chat-a");
        sessions.RememberDraftOfTurn("turn-1", new SessionDraft(Drawing, Model, null!, ["Front"]));

        // The move is reported under the turn's id, yet it updates the draft filed for chat-a.
        sessions.DrawingOfTurnMoved("turn-1", Drawing, @"C:\Work\Bracket rev B.SLDDRW");

        Assert.True(sessions.DraftOf("chat-a").Draws(@"C:\Work\Bracket rev B.SLDDRW"));

        sessions.BindTurnToChat("turn-2", "chat-b");
        // chat-b now files a draft of the renamed drawing, which takes that drawing away from
        // chat-a.
        sessions.RememberDraftOfTurn("turn-2", new SessionDraft(@"C:\Work\Bracket rev B.SLDDRW", Model, null!, []));

        Assert.Null(sessions.DraftOf("chat-a"));
        Assert.True(sessions.DraftOf("chat-b").Draws(@"C:\Work\Bracket rev B.SLDDRW"));
    }

    [Fact]
    public void A_released_turn_files_no_draft()
    {
        var sessions = new DrawingChatSessions();
        sessions.BindTurnToChat("turn-1", "chat-a");
        // Once released, the turn has no chat, so filing a draft throws with the TurnWithoutAChat
        // message.
        sessions.ReleaseTurn("turn-1");

        var refused = Assert.Throws<InvalidOperationException>(
            () => sessions.RememberDraftOfTurn("turn-1", new SessionDraft(Drawing, Model, null!, [])));

        Assert.Equal(DrawingChatSessions.TurnWithoutAChat, refused.Message);
    }

    [Fact]
    public void An_answer_joins_the_words_it_answers_and_a_rebound_chat_keeps_its_open_question_once()
    {
        var sessions = new DrawingChatSessions();
        sessions.WordsOfTheRequest("chat-a", "draw the bracket", answersAQuestion: false);
        sessions.AskedTheUser("chat-a", "Which standard?");

        sessions.Rebind("chat-a", "chat-c");

        // Rebinding moves the open question to the new id, and taking it clears it, so a second
        // take returns null.
        Assert.Null(sessions.TakeOpenQuestion("chat-a"));
        Assert.Equal("Which standard?", sessions.TakeOpenQuestion("chat-c"));
        Assert.Null(sessions.TakeOpenQuestion("chat-c"));
        // Words that answer a question are joined to the request they answer on a new line.
        Assert.Equal("draw the bracket" + Environment.NewLine + "ISO",
            sessions.WordsOfTheRequest("chat-c", "ISO", answersAQuestion: true));
    }
}
