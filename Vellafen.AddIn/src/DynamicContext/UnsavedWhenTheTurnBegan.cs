// -----------------------------------------------------------------------------
// What held work without a save when the turn began — the baseline a run compares
// its own changes against.
// -----------------------------------------------------------------------------
namespace Vellafen.AddIn.Core.DynamicContext;

using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.SolidWorksAutomation;

/// <summary>
/// What held work without a save when a turn began — the baseline every run compares
/// against. It comes from the walk over the open documents.
/// </summary>
public sealed class UnsavedWhenTheTurnBegan
{
    private readonly IReadOnlyList<UnsavedDocument> _documents;
    /// <summary>
    /// A null list marks a walk that was not read. It is different from an empty list, which
    /// asserts that nothing was unsaved.
    /// </summary>
    private UnsavedWhenTheTurnBegan(IReadOnlyList<UnsavedDocument> documents) => _documents = documents;

    /// The baseline of a walk that did not complete.
    public static UnsavedWhenTheTurnBegan Unread { get; } = new UnsavedWhenTheTurnBegan(null);

    /// <summary>
    /// What the model held without a save when a turn began. An unfinished walk yields
    /// <see cref="Unread"/> rather than an empty one: empty asserts nothing is unsaved.
    /// </summary>
    public static UnsavedWhenTheTurnBegan Of(OpenDocumentSaveState state) =>
        state.WalkCompleted ? new UnsavedWhenTheTurnBegan(state.Documents) : Unread;

    /// True once the walk has been read.
    public bool WasRead => _documents != null;

    /// Open models that already held work before the turn began.
    public int Count => _documents?.Count(document => document.HoldsItsOwnChanges) ?? 0;

    /// <summary>
    /// Whether an already-unsaved document is part of <paramref name="document"/>'s
    /// model, matched by <see cref="SaveBlocks.Names"/>.
    ///
    /// <para><see cref="SaveBlock.StartUnknown"/> when the walk was not read,
    /// <see cref="SaveBlock.EarlierChanges"/> when a matching document holds its own
    /// changes, <see cref="SaveBlock.MayHoldEarlierChanges"/> when one matches without,
    /// and <c>null</c> when none matches.</para>
    /// </summary>
    public SaveBlock? EarlierWorkIn(string document)
    {
        var documents = _documents;
        // An unknown start is answered before any matching, because an absent list cannot show
        // that no document matches.
        if (documents == null)
            return SaveBlock.StartUnknown;

        var earlier = documents.Where(entry => SaveBlocks.Names(entry, document)).ToList();
        // One matching entry with its own changes outweighs any number without. For example, two
        // matches with one holding changes gives EarlierChanges.
        if (earlier.Any(entry => entry.HoldsItsOwnChanges))
            return SaveBlock.EarlierChanges;      // a named document holds changes of its own
        // A null result means the walk was read and no unsaved document belongs to this model.
        // That is a stronger answer than StartUnknown.
        return earlier.Count > 0 ? SaveBlock.MayHoldEarlierChanges : null;
    }
}
