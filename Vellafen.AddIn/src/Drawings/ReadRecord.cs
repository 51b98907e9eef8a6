using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One drawing row the store lists, with the record read behind it; the record is null when it could not be read.
/// </summary>
internal sealed record ReadRecord(ListedArtifact Row, ReferenceRecord? Record);
