using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The model's structured interpretation of a drawing chat turn: intent, confidence,
/// the batch being asked for, and what it is asking back. Built in
/// <see cref="DrawingIntentClassifier"/>; the chat interpreter reads it.
/// </summary>
public sealed record DrawingIntentDecision
{
    /// <summary>What the user wants. <see cref="DrawingChatIntent.None"/> means "I'm not sure".</summary>
    public DrawingChatIntent Intent { get; init; }

    /// <summary>How sure the classifier is, 0..1. Used for logging and tuning.</summary>
    public double Confidence { get; init; }

    /// <summary>
    /// What Rex says back, and crucially <i>that</i> he says something: the model
    /// writes its reply from the schema anyway, and open-ended back-and-forth beats
    /// a fixed reply list. Null when the model didn't produce one. The interpreter
    /// prefers it; a null/empty value falls back to a canned line per intent.
    /// </summary>
    public string? AssistantReply { get; init; }

    /// <summary>Set when Rex needs something: there's nothing here to draw, or we don't understand yet.</summary>
    public string? ClarificationQuestion { get; init; }

    /// <summary>
    /// "Drawing <i>that one</i>" — the user indicated a part (by selection) without naming
    /// one. The grader pushed that case to the clarification question; it is the most useful
    /// clarification we can offer, because it points at something concrete.
    /// </summary>
    public bool NeedsPartPick { get; init; }

    /// <summary>The single drawing to produce, or <see cref="DrawingRequest.None"/>. Never set speculatively.</summary>
    public DrawingRequest Request { get; init; } = DrawingRequest.None;

    /// <summary>
    /// "Drawings of everything in this folder" — the whole-folder thin-slice request.
    /// <see cref="DrawingBatchRequest.None"/> unless the model actually said so.
    /// Orthogonal to <see cref="Intent"/>: a full-BOM batch is
    /// <see cref="DrawingChatIntent.DrawAssemblyDrawing"/> like any other request.
    /// </summary>
    public DrawingBatchRequest FolderBatch { get; init; } = DrawingBatchRequest.None;

    /// <summary>
    /// Which assembly's own folder the folder batch covers — "this assembly",
    /// never compare sets. Null for every path that resolves its scope
    /// differently; that includes the <b>name-less</b> assembly ask ("draw the
    /// assembly of this assembly"), whose scope is the open top-level assembly the
    /// user is working in, not a named component — so the executor uses
    /// <see cref="ManufacturedPartsOnly"/> to choose the family.
    /// </summary>
    public AssemblyBatchSelection? AssemblyScope { get; init; }

    /// <summary>
    /// Whether the assembly-family batch is manufactured parts only (the sharper
    /// cut): true for "manufactured parts only in this assembly" and "skip any
    /// bought parts" phrasings of EITHER the named or the name-less assembly ask;
    /// false for the plain <c>Assembly</c> ask. Read straight off
    /// <see cref="AssemblyScope"/> — null (the name-less ask) means false, so the
    /// executor consults it identically on both paths.
    /// </summary>
    public bool ManufacturedPartsOnly => AssemblyScope?.ManufacturedPartsOnly == true;

    /// <summary>
    /// What to do with the sheets this folder batch produces: open them,
    /// print them, or nothing — "Open all these drawings" / "Print all these drawings" /
    /// "Create all these drawings and open them". Null unless
    /// <see cref="FolderBatch"/> is set.
    /// </summary>
    public DrawingDocumentAction? DocumentAction { get; init; }

    /// <summary>Set when <see cref="Request"/> was filled in from what the live model already had on screen.</summary>
    public bool FromModel { get; init; }

    /// <summary>True when <see cref="AssistantReply"/> went out as the turn's streamed assistant reply.</summary>
    public bool ReplyStreamed { get; init; }

    /// <summary>Stage 9: one line of feature-editing intent forwarded to Vellafen so it can
    /// honor a drawing-relevant change (a fillet, a radius, a thread) on the pointed
    /// part. Null when the instruction is a pure drawing ask.</summary>
    public string? ChatInstruction { get; init; }

    /// <summary>Stamps <paramref name="userWords"/> onto <see cref="Request"/> so title-on-part can honor the verbatim title.</summary>
    public DrawingIntentDecision HeardIn(string userWords) =>
        this with { Request = Request.HeardIn(userWords) };
}
