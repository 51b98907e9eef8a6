using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What <see cref="DrawingWriter.Snapshot"/> did: the path of the copy it left, or why no copy was taken.
/// </summary>
public sealed record SnapshotResult(string? Path, string? Failure)
{
    /// <summary>A copy landed at <see cref="Path"/>.</summary>
    public bool Taken => Path is not null;

    /// <summary>The snapshot as a tool receipt for the operation journal: the copy as its created id, or the failure.</summary>
    public ToolReceipt ToReceipt(long elapsedMs) => Path is { } copy
        ? ToolReceipt.Ok(copy, $"kept a copy of the drawing at '{copy}'", elapsedMs)
        : ToolReceipt.Failed(Failure ?? "no copy of the drawing was taken", elapsedMs);
}
