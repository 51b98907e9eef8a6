using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Shared;

namespace Vellafen.Drawings.Session;

// The dialogue is held per client conversation; see DrawingChatTranscript and DrawingChatSessions.
/// <summary>
/// Which turn of a dialogue an entry is, counted within the conversation it belongs to rather than within
/// the whole application.
/// </summary>
public readonly record struct DrawingChatEntry(long Sequence);

/// <summary>
/// The last few exchanges of one conversation, shortened per turn. <see cref="RenderLeavingOut"/> lets a
/// turn leave out its own entry when it renders the dialogue.
/// </summary>
public sealed class DrawingChatTranscript
{
    public const int MaxTurns = 12;
    public const int MaxCharsPerTurn = 400;
    const string LineBreak = "\n";

    readonly object _gate = new();
    readonly LinkedList<(DrawingChatEntry Entry, string Role, string Text)> _turns = new();
    long _appended;

    /// <summary>Files one turn of dialogue and returns its identity, or nothing when the prose is empty.</summary>
    public DrawingChatEntry? Append(string role, string text)
    {
        // Null text counts as empty, so it files nothing and returns null instead of throwing.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return null;
        if (trimmed.Length > MaxCharsPerTurn)
            trimmed = trimmed[..MaxCharsPerTurn] + " …";

        lock (_gate)
        {
            // Sequence numbers keep rising after old turns are dropped, so an entry id is never
            // reused within this transcript.
            var entry = new DrawingChatEntry(++_appended);
            _turns.AddLast((entry, role, trimmed));
            // Only the newest MaxTurns remain; appending the thirteenth turn drops the first.
            while (_turns.Count > MaxTurns)
                _turns.RemoveFirst();
            return entry;
        }
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _turns.Count;
            }
        }
    }

    /// <summary>Every turn as "Role: text", one per line.</summary>
    public string RenderForPrompt() => RenderLeavingOut(null);

    /// <summary>
    /// Renders every turn but <paramref name="leftOut"/>, each as "Role: text" on one line, so a turn that
    /// has already filed its own prose does not see it twice.
    /// </summary>
    public string RenderLeavingOut(DrawingChatEntry? leftOut)
    {
        lock (_gate)
        {
            return string.Join(LineBreak,
                _turns.Where(turn => turn.Entry != leftOut)
                    .Select(turn => turn.Role + ": " + turn.Text.Replace("\r", " ").Replace("\n", " ")));
        }
    }
}

/// <summary>What a drawing document's bytes were when a turn began: a cheap stamp and the file's hash.</summary>
public sealed record DrawingFileState(long Length, DateTime LastWriteUtc, string Sha256)
{
    public static DrawingFileState Of(string path)
    {
        var info = new FileInfo(path);
        // Length and write time are read before the hash; a write in between gives a stamp that
        // StillAt later rejects.
        return new DrawingFileState(info.Length, info.LastWriteTimeUtc, Sha256Hex.OfFile(path));
    }

    /// <summary>True when the file still exists with the length and write time it had.</summary>
    public bool StillAt(string path)
    {
        var info = new FileInfo(path);
        // Only the cheap stamp is compared, not the hash, so an edit that keeps both length and
        // write time passes as unchanged.
        return info.Exists && info.Length == Length && info.LastWriteTimeUtc == LastWriteUtc;
    }
}

/// <summary>A document's state taken so it can be restored: whether it was unsaved, and its file's state.</summary>
public sealed record DrawingDocumentState(bool Unsaved, DrawingFileState File);

/// <summary>
/// One restorable state of the open drawing: an id and the path of the snapshot taken before a change.
/// </summary>
public sealed record DrawingCheckpoint(string Id, string SnapshotPath);
