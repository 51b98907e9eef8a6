using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vellafen.Drawings.Session;

/// <summary>
/// Every piece of memory the drawing tool keeps per conversation. Each record is keyed by the client's own
/// id for the chat, so one conversation's dialogue, drafts, targets, folders and questions never reach
/// another. A document is what a conversation is <i>about</i>: <i>this drawing</i> resolves through
/// <see cref="DraftOf"/> and the model behind it through <see cref="TargetBehind"/>.
/// </summary>
public sealed class DrawingChatSessions
{
    /// <summary>The message thrown when a turn's draft is remembered but no chat is bound to that turn.</summary>
    public const string TurnWithoutAChat = "A drawing turn runs in the chat its entry ensured.";

    /// <summary>Forgets every conversation and removes the folders the add-in made for them.</summary>
    public void ForgetEveryChat()
    {
        _transcripts.Clear();
        _chatByTurn.Clear();
        _partPickLists.Clear();
        _drafts.Clear();
        _groups.Clear();
        _targets.Clear();
        _assemblies.Clear();
        // Folders are removed before the scopes are cleared, since the scopes are the only record
        // of which folders were made.
        foreach (DrawingChatScope scope in _scopes.Values)
            RemoveFolderOf(scope);
        _scopes.Clear();
        _instructions.Clear();
        _openQuestions.Clear();
        _requestWords.Clear();
    }

    /// <summary>The conversation a record is kept under: the client's own id for the chat, which must be
    /// given.</summary>
    static string KeyFor(string chatId)
    {
        if (!string.IsNullOrWhiteSpace(chatId))
            return chatId;
        throw new ArgumentException("A drawing conversation belongs to one chat.", nameof(chatId));
    }

    /// <summary>
    /// The dialogue of this conversation, created on first use.
    /// </summary>
    public DrawingChatTranscript TranscriptFor(string chatId) =>
        _transcripts.GetOrAdd(KeyFor(chatId), _ => new());

    /// <summary>
    /// The symbols each sheet was handed, for the conversation that ran it, created on first use.
    /// </summary>
    public DrawingGroupLedger GroupsOf(string chatId) =>
        _groups.GetOrAdd(KeyFor(chatId), _ => new());

    /// <summary>
    /// Remembers the part list a conversation offered, so that the answer which follows it is resolved
    /// against the same choices the question presented.
    /// </summary>
    public void RememberPartPickList(string chatId, IReadOnlyList<string> offeredParts)
    {
        ArgumentNullException.ThrowIfNull(offeredParts);
        _partPickLists[KeyFor(chatId)] = offeredParts;
    }

    /// <summary>The part list the conversation's most recent question offered, or null.</summary>
    public IReadOnlyList<string> LastPartPickList(string chatId)
    {
        if (!_partPickLists.TryGetValue(KeyFor(chatId), out var parts))
            return null;
        return parts;
    }

    /// <summary>
    /// Remembers the draft of the conversation a turn runs in. The turn must already be bound to a chat.
    /// </summary>
    public void RememberDraftOfTurn(string requestId, SessionDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // A turn that was never bound, or was already released, cannot file a draft; the throw
        // keeps a draft from landing under no conversation.
        var chatId = ChatForTurn(requestId)
            ?? throw new InvalidOperationException(TurnWithoutAChat);
        // A drawing belongs to exactly one conversation, so any other conversation's draft of the same
        // drawing is dropped; otherwise a lookup by drawing path could resolve to the wrong chat.
        foreach (var entry in _drafts)
            if (entry.Key != chatId && entry.Value.Draws(draft.DrawingPath))
                _drafts.TryRemove(entry.Key, out _);
        _drafts[chatId] = draft;
    }

    /// <summary>A document was saved under another name while its turn ran. The conversation's draft
    /// follows it to the new path when it was drawing the old one.</summary>
    public void DrawingOfTurnMoved(string requestId, string from, string to)
    {
        // An unbound or released turn has no draft to move, so the rename is ignored rather than
        // thrown on.
        var chatId = ChatForTurn(requestId);
        if (chatId == null)
            return;
        var draft = DraftOf(chatId);
        if (draft != null && draft.Draws(from))
            RememberDraftOfTurn(requestId, draft.SavedAs(to));
    }

    /// <summary>The drawing this conversation is drawing, or null.</summary>
    public SessionDraft DraftOf(string chatId)
    {
        if (!_drafts.TryGetValue(KeyFor(chatId), out var draft))
            return null;
        return draft;
    }

    /// <summary>Remembers the model a conversation drew, and additionally remembers it as the conversation's
    /// assembly when it is one.</summary>
    public void RememberTargetOf(string chatId, string modelPath)
    {
        _targets[KeyFor(chatId)] = modelPath;
        // Only an assembly is copied to the second record, so drawing a part later changes the
        // target but leaves the assembly in place.
        if (DrawingDocumentKinds.OfFile(modelPath) == "assembly")
            _assemblies[KeyFor(chatId)] = modelPath;
    }

    /// <summary>The assembly the conversation has drawn, whatever has since been drawn over it, or null.</summary>
    public string AssemblyOf(string chatId) =>
        _assemblies.TryGetValue(KeyFor(chatId), out var path) ? path : null;

    /// <summary>
    /// The model behind the drawing the conversation is drawing now, when the given document is that drawing;
    /// otherwise null.
    /// </summary>
    public string TargetBehind(string chatId, string frontDocumentPath)
    {
        var draft = DraftOf(chatId);
        if (draft == null || !draft.Draws(frontDocumentPath))
            return null;
        // The model is given only while the front document is this conversation's current draft,
        // so a stale target is not offered for some other drawing.
        return _targets.TryGetValue(KeyFor(chatId), out var target) ? target : null;
    }

    /// <summary>
    /// Remembers where a conversation's sheets live. Replacing the scope with one that points at another
    /// folder also removes the folder it replaced, because nothing else would ever remove it.
    /// </summary>
    public void RememberScope(string chatId, DrawingChatScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        if (_scopes.TryGetValue(KeyFor(chatId), out var replaced))
            DiscardUnlessShared(replaced, scope);
        _scopes[KeyFor(chatId)] = scope;
    }

    /// <summary>
    /// The folder the conversation's sheets are kept in, or null when none was set up.
    /// </summary>
    public DrawingChatScope ScopeOf(string chatId) =>
        _scopes.TryGetValue(KeyFor(chatId), out var scope) ? scope : null;

    /// <summary>
    /// Gives up a folder a turn learned when that turn must not continue with it. The folder the conversation
    /// keeps is never removed here.
    /// </summary>
    public void Abandon(string chatId, DrawingChatScope learned)
    {
        ArgumentNullException.ThrowIfNull(learned);
        var kept = ScopeOf(chatId);
        // A turn that learned the very folder the conversation keeps must not delete it out from
        // under the conversation.
        if (kept != null && SameFolder(kept, learned))
            return;
        RemoveFolderOf(learned);
    }

    /// <summary>
    /// Removes the replaced scope's folder unless it is the same folder the kept scope points at.
    /// </summary>
    static void DiscardUnlessShared(DrawingChatScope replaced, DrawingChatScope kept)
    {
        if (!SameFolder(replaced, kept))
            RemoveFolderOf(replaced);
    }

    /// <summary>
    /// Paths are compared ignoring case, as Windows folders are; two scopes differing only in case
    /// share one folder and it is not removed.
    /// </summary>
    static bool SameFolder(DrawingChatScope one, DrawingChatScope other) =>
        string.Equals(one.ReplicaRoot, other.ReplicaRoot, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes a folder only when the add-in made it for the chat; any other folder is kept.
    /// </summary>
    public static void RemoveFolderOf(DrawingChatScope scope)
    {
        // A folder is removed only because the add-in made it for one chat; every other folder this scope
        // could name is somebody's work.
        if (!scope.FolderIsItsOwn)
        {
            DrawingTrace.Warn(
                $"[DrawingChat] '{scope.ReplicaRoot}' is not the folder of chat standard '{scope.StandardId}', so it is kept");
            return;
        }
        try
        {
            // A folder already gone is not an error; a second removal of the same scope does
            // nothing.
            if (Directory.Exists(scope.ReplicaRoot))
                Directory.Delete(scope.ReplicaRoot, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DrawingTrace.Warn(
                $"[DrawingChat] '{scope.ReplicaRoot}' could not be removed ({error.GetType().Name}); add-in start purges it");
        }
    }

    /// <summary>What the user asked last for this conversation; a blank instruction forgets it.</summary>
    public void RememberInstruction(string chatId, string instruction)
    {
        if (string.IsNullOrWhiteSpace(instruction))
        {
            // A blank instruction clears the record instead of storing whitespace; a missing chat
            // id still throws first.
            _instructions.TryRemove(KeyFor(chatId), out _);
            return;
        }
        _instructions[KeyFor(chatId)] = instruction;
    }

    /// <summary>
    /// Remembers that the tool has just asked this conversation a question it expects the user to answer.
    /// </summary>
    public void AskedTheUser(string chatId, string question)
    {
        // The throw sits inside the assignment, so a blank question leaves any earlier open
        // question in place.
        _openQuestions[KeyFor(chatId)] =
            string.IsNullOrWhiteSpace(question)
                ? throw new ArgumentException("A question the user answers has words.", nameof(question))
                : question;
    }

    /// <summary>What this conversation last asked the user, if it did and the user has not answered. Taking it
    /// forgets it, because a question can be answered only once.</summary>
    public string TakeOpenQuestion(string chatId) =>
        _openQuestions.TryRemove(KeyFor(chatId), out var question) ? question : null;

    /// <summary>
    /// The words of the request the conversation is currently serving. An answer to a question is appended to
    /// the earlier words; any other message replaces them.
    /// </summary>
    public string WordsOfTheRequest(string chatId, string userText, bool answersAQuestion) =>
        _requestWords.AddOrUpdate(
            KeyFor(chatId),
            userText,
            (_, earlier) => answersAQuestion ? earlier + Environment.NewLine + userText : userText);

    public string InstructionOf(string chatId) =>
        _instructions.TryGetValue(KeyFor(chatId), out var instruction) ? instruction : null;

    /// <summary>
    /// Moves everything remembered under one conversation id onto another, record by record.
    /// </summary>
    public void Rebind(string fromChatId, string toChatId)
    {
        Move(_transcripts, fromChatId, toChatId);
        Move(_partPickLists, fromChatId, toChatId);
        Move(_drafts, fromChatId, toChatId);
        Move(_groups, fromChatId, toChatId);
        Move(_targets, fromChatId, toChatId);
        Move(_assemblies, fromChatId, toChatId);
        MoveScope(fromChatId, toChatId);
        Move(_instructions, fromChatId, toChatId);
        Move(_openQuestions, fromChatId, toChatId);
        Move(_requestWords, fromChatId, toChatId);
    }

    void MoveScope(string fromChatId, string toChatId)
    {
        // The moved scope replaces the one the target conversation held, so that folder is removed unless
        // both point at the same place.
        var abandoned = ScopeOf(fromChatId);
        if (abandoned != null)
        {
            var ended = ScopeOf(toChatId);
            if (ended != null)
                DiscardUnlessShared(ended, abandoned);
        }
        // When the source has no scope, Move does nothing and the target keeps its own scope and
        // folder.
        Move(_scopes, fromChatId, toChatId);
    }

    static void Move<T>(ConcurrentDictionary<string, T> byChat, string fromChatId, string toChatId)
    {
        // Nothing held under the source id leaves the target's record untouched, so a rebind never
        // clears what the target already had.
        if (byChat.TryRemove(KeyFor(fromChatId), out var value))
            byChat[KeyFor(toChatId)] = value;
    }

    /// <summary>The chat each turn is bound to, held from its binding until it is released.</summary>
    readonly ConcurrentDictionary<string, string> _chatByTurn = new(StringComparer.Ordinal);

    /// <summary>Binds one drawing request to its conversation. A request without an id is not bound.</summary>
    public void BindTurnToChat(string requestId, string chatId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
            return;
        // The chat id is checked even though a blank request id is silently skipped, so a turn is
        // never bound to a blank chat.
        _chatByTurn[requestId] = KeyFor(chatId);
    }

    /// <summary>Releases a request's binding to its chat, so that a reused request id does not land in an
    /// earlier conversation.</summary>
    public void ReleaseTurn(string requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
            return;

        _chatByTurn.TryRemove(requestId, out _);
    }

    /// <summary>
    /// Returns null for a blank or unbound request instead of throwing, letting callers tell an
    /// unbound turn from a bad one.
    /// </summary>
    public string ChatForTurn(string requestId) =>
        !string.IsNullOrWhiteSpace(requestId) && _chatByTurn.TryGetValue(requestId, out var chatId)
            ? chatId
            : null;

    /// <summary>
    /// Ordinal comparison: chat ids differing only in case are separate conversations.
    /// </summary>
    readonly ConcurrentDictionary<string, DrawingChatTranscript> _transcripts = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, IReadOnlyList<string>> _partPickLists = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, SessionDraft> _drafts = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, DrawingGroupLedger> _groups = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, string> _targets = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, string> _assemblies = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, DrawingChatScope> _scopes = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, string> _instructions = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, string> _openQuestions = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, string> _requestWords = new(StringComparer.Ordinal);
}
