using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What a store listing holds for the block the panel draws about each drawing: the rows that are that block's own assets, and which
/// drawings a listing no longer holds. The caller reads the listing off the store and passes it in, so this touches no file and no store.
/// </summary>
internal static class RecordedArtifacts
{
    /// <summary>
    /// Whether a row is one of a drawing block's own assets: a sheet capture or a sheet format.
    /// </summary>
    public static bool IsRecordedAsset(ListedArtifact row) =>
        row.ArtifactType is "sheet_capture" or "sheet_format";

    /// <summary>The given drawings the listing no longer holds, in the order the caller gave them; all of them when there is no listing.</summary>
    public static IReadOnlyList<string> NoLongerDrawn(IReadOnlyCollection<string> removedDrawings, IReadOnlyList<ListedArtifact>? listed) =>
        removedDrawings.Where(drawing => listed is null || !StillDrawn(listed, drawing)).ToList();

    /// <summary>
    /// The listing rows to remove with the given drawings: the row of each removed drawing's record that the listing no longer
    /// holds as a stored reference, and the capture and format rows whose assets no kept record still holds.
    /// </summary>
    /// <remarks>
    /// When a kept record could not be read, only the records' own rows are returned, since any asset might still be held by it.
    /// </remarks>
    public static IReadOnlyList<ListedArtifact> LeftByRemoved(IReadOnlyCollection<string> removedDrawings, IReadOnlyList<ListedArtifact> listed, IReadOnlyList<ReadRecord> records)
    {
        // A record goes only when it matches a removed drawing and no stored reference row for its
        // fingerprint remains, so a drawing stored again is kept.
        var goneRecords = records
            .Where(read => read.Record is { } record
                && removedDrawings.Any(drawing => DrawingFingerprintKey.Matches(record.Fingerprint, drawing))
                && !StillDrawn(listed, record.Fingerprint))
            .ToList();
        var keptRecords = records.Except(goneRecords).ToList();
        var rows = goneRecords.Select(read => read.Row).ToList();
        // An unreadable kept record might hold any asset, so no asset rows are removed, only the
        // gone records' rows.
        if (keptRecords.Any(read => read.Record is null))
            return rows;
        // Every gone or kept record here has been read, so the null-forgiving access cannot fail.
        var keptAssets = keptRecords.SelectMany(read => AssetsOf(read.Record!)).ToList();
        var orphaned = goneRecords
            .SelectMany(read => AssetsOf(read.Record!))
            .Where(asset => !keptAssets.Any(held => DrawingFingerprintKey.Matches(held, asset)))
            .ToList();
        // Only capture and format rows are removed as assets, so a reference row whose fingerprint
        // matches an asset is left.
        rows.AddRange(listed.Where(row => IsRecordedAsset(row) && orphaned.Any(asset => DrawingFingerprintKey.Matches(row.Fingerprint, asset))));
        return rows;
    }

    /// <summary>
    /// Whether the listing still holds a stored reference row under the given fingerprint.
    /// </summary>
    private static bool StillDrawn(IReadOnlyList<ListedArtifact> listed, string fingerprint) =>
        listed.Any(row => DrawingReferenceKinds.IsStoredReferenceType(row.ArtifactType) && DrawingFingerprintKey.Matches(row.Fingerprint, fingerprint));

    private static IEnumerable<string> AssetsOf(ReferenceRecord record) =>
        record.Renders.Concat(record.SheetFormats).Select(asset => asset.Sha256);
}
