using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// A written reference record: the record, the path it was written to, and the
/// asset files captured beside it.
/// </summary>
public sealed record ReferenceRecordBundle(ReferenceRecord Record, string RecordPath, IReadOnlyList<string> AssetPaths)
{
    /// <summary>The record file followed by its assets.</summary>
    public IEnumerable<string> Files => new[] { RecordPath }.Concat(AssetPaths);
}
