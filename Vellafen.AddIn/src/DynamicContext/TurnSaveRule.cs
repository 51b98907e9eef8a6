namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Whether the user may save a document while the turn is in flight: one rule combining what
/// was unsaved when the turn began with the documents the turn's ledger recorded as changed.
/// </summary>
internal sealed class TurnSaveRule
{
    /// <summary>
    /// This holds the documents the ledger recorded as changed when the rule was read; later
    /// changes in the turn are not seen.
    /// </summary>
    private readonly IReadOnlyList<string> _changedThisTurn;

    private TurnSaveRule(
        UnsavedWhenTheTurnBegan before,
        IReadOnlyList<string> changedThisTurn)
    {
        Before = before;
        _changedThisTurn = changedThisTurn;
    }

    /// <summary>
    /// Read from the loop's execution context, or an unread rule with no changes when there is none.
    /// </summary>
    internal static TurnSaveRule Of(LoopExecutionContext? ctx)
        => ctx is null
            ? new TurnSaveRule(UnsavedWhenTheTurnBegan.Unread, new List<string>())
            : new TurnSaveRule(
                ctx.UnsavedWhenTheTurnBegan,
                ctx.Ledger.ModelChanges.DocumentsChanged());

    /// <summary>
    /// What the user had already left unsaved in the document when the turn BEGAN.
    /// See <see cref="UnsavedWhenTheTurnBegan"/>.
    /// </summary>
    internal UnsavedWhenTheTurnBegan Before { get; }

    /// <summary>
    /// The reason the user may not save <paramref name="document"/> right now, or null when the
    /// user may: earlier unsaved work in the document answers first; otherwise a document the
    /// turn recorded as changed is not blocked, and any other is blocked as unreported.
    /// </summary>
    internal SaveBlock? Blocks(string document)
    {
        // Earlier unsaved work wins even when the turn also changed the same document.
        if (Before.EarlierWorkIn(document) is { } before)
            return before;
        // Names are compared through BuildDocument so that different spellings of one document
        // still match.
        var turnChangedTheModel = _changedThisTurn
            .Any(changed => BuildDocument.Named(changed)
                .NamesTheSameDocumentAs(BuildDocument.Named(document)));
        // With no execution context the change list is empty, so every document without earlier
        // work is blocked as unreported.
        return turnChangedTheModel ? null : SaveBlock.Unreported;
    }
}
