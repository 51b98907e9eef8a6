namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What a batch goes on to draw: the items of its queue, the notes on what it took in, and what it found.</summary>
internal sealed record BatchToDraw(IReadOnlyList<BatchItem> Queue, IReadOnlyList<BatchBlock> ScopeNotes, BatchFound? Found)
{
    /// <summary>Every item of the queue, in its order.</summary>
    public static BatchToDraw Every(IReadOnlyList<BatchItem> queue, IReadOnlyList<BatchBlock> scopeNotes, BatchFound? found) =>
        new(queue ?? throw new ArgumentNullException(nameof(queue)), scopeNotes ?? [], found);
}
