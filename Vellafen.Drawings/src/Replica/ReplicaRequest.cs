using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Replica;

/// <summary>What a <c>replica</c> run works from: the reference's DDM, the document it has to become,
/// the <see cref="DrawingWriter"/> that shapes it there, and the options for the run.</summary>
public sealed record ReplicaRequest
{
    /// <inheritdoc cref="ReplicaRequest"/>
    public required DrawingDocumentModel Reference { get; init; }
    /// <summary>The drawing the replica is written to.</summary>
    public required DrawingWriteTarget.Generated Target { get; init; }
    /// <summary>
    /// The writer that shapes the replica in its target document; the run uses this one rather than
    /// choosing its own.
    /// </summary>
    public required DrawingWriter Writer { get; init; }
    /// <summary>The drawing template the replica is built from.</summary>
    public string? TemplatePath { get; init; }
    /// <summary>Each sheet's format by sheet number; none unless given.</summary>
    public IReadOnlyDictionary<int, string> SheetFormats { get; init; } = ReplicaSheetFormats.None;
    /// <summary>Where the run's lines go, one at a time.</summary>
    public Action<string>? Sink { get; init; }
}
