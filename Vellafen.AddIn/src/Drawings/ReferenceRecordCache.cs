using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>A held record together with its own sheet formats, read from those files rather than the model alone.</summary>
internal sealed record HeldRecord(
    ReferenceRecord Record,
    DrawingDocumentModel Document,
    IReadOnlyDictionary<int, string> SheetFormats,
    string Directory)
{
    /// <summary>True when every sheet format the record lists was on the disk to read.</summary>
    public bool HoldsEverySheetFormat => SheetFormats.Count == Record.SheetFormats.Count;

    /// <summary>The record as a replica source, or nothing when its model cannot be identified from its files alone.</summary>
    public StoredReplica? AsReplica(ModelMeasure measure)
    {
        // No identity means the files alone cannot name the model, so the record cannot serve as a
        // replica.
        var identity = ReplicaIdentity.Of(Document, measure);
        return identity is null ? null : new StoredReplica(Document, identity, SheetFormats, Record.Fingerprint, Directory);
    }
}

/// <summary>
/// The reference records the add-in has downloaded, kept on this machine in folders named by the SHA-256 of their files.
/// </summary>
/// <remarks>
/// Client-local: the add-in mirrors the records it pulls down here, and <see cref="ReferenceRecordCache.OnThisMachine"/>
/// is shared by every session on the machine.
/// </remarks>
internal sealed class ReferenceRecordCache
{
    /// <summary>The drawing's own fingerprint beside its drawings, so the folder can be found from one a reference names.</summary>
    private const string ReferenceFingerprintFile = "reference.fingerprint";

    /// <summary>Parsed records by path: a record changes only when the server holds a newer one, and that copy has a new path.</summary>
    private static readonly ConcurrentDictionary<string, ReferenceRecord> Parsed = new(StringComparer.Ordinal);

    private readonly string _root;

    public ReferenceRecordCache(string root)
    {
        // Blank roots are refused here, so every path built later sits under a real folder.
        _root = string.IsNullOrWhiteSpace(root) ? throw new ArgumentException("a cache needs a folder", nameof(root)) : root;
    }

    /// <summary>The folder on this machine, beside the drawings' caches, kept between sessions.</summary>
    public static ReferenceRecordCache OnThisMachine { get; } =
        new(Vellafen.Shared.VellafenFolders.Current.Local("reference-records"));

    /// <summary>A folder a download is written into before its contents' SHA-256 is known, to be moved to <see cref="Keep"/> once it is.</summary>
    public string Incoming() => Path.Combine(_root, "incoming-" + Guid.NewGuid().ToString("N"));

    /// <summary>The file held for the asset, if its folder is there and it is the same bytes the record says it is.</summary>
    /// <remarks>
    /// The SHA-256 carried in the relative path means a document already held is found again without downloading it.
    /// </remarks>
    public string? Find(string? sha, string fileName)
    {
        // The digest is the folder name, so anything that is not a SHA-256 hex string is never
        // looked up as a path.
        var digest = DrawingFingerprintKey.Bare(sha);
        if (!Sha256Hex.IsDigest(digest))
        {
            return null;
        }

        // GetFileName strips any directories from the supplied name, keeping the file inside its
        // digest folder.
        var path = Path.Combine(_root, digest, Path.GetFileName(fileName));
        return File.Exists(path) ? path : null;
    }

    /// <summary>Moves a downloaded document to where its SHA-256 says it belongs, or does nothing when a copy is already there.</summary>
    public string? Keep(string downloaded, string fileName, string? stated)
    {
        var digest = Sha256Hex.OfFile(downloaded);
        var declared = Supplied.Text(stated);
        // A stated digest that disagrees with the bytes rejects the download; with no stated
        // digest the file is kept under its own digest.
        if (declared is not null && !DrawingFingerprintKey.Matches(declared, digest))
        {
            Logger.Warn($"[ReferenceRecords] '{fileName}' downloaded with sha256 {digest}, but the standard lists {declared}; it was not used");
            return null;
        }

        var folder = Path.Combine(_root, digest);
        var path = Path.Combine(folder, Path.GetFileName(fileName));
        // When a copy already sits at the target, the downloaded file is not moved and remains
        // where it was downloaded.
        if (File.Exists(path))
        {
            return path;
        }

        Directory.CreateDirectory(folder);
        try
        {
            File.Move(downloaded, path);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another download of the same document got here first; both copies are identical, by the check above.
        }

        return path;
    }

    /// <summary>The record at a path the session has already watched, read once and left alone thereafter.</summary>
    public ReferenceRecord? RecordAt(string path)
    {
        var key = Path.GetFullPath(path);
        if (Parsed.TryGetValue(key, out var held))
        {
            return held;
        }

        try
        {
            // Records with no document, or marked refused, are not cached, so they are read again
            // each time they are asked for.
            var record = ReferenceRecordFiles.Deserialize(File.ReadAllText(key));
            if (record.Document is null || record.IsRefused)
            {
                return null;
            }

            // The marker beside the record lets its folder be found again from the drawing's fingerprint.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(key)!, ReferenceFingerprintFile),
                DrawingFingerprintKey.Bare(record.Fingerprint));

            // Paths are keyed by full path, so relative and absolute spellings of one file share
            // an entry.
            Parsed[key] = record;
            return record;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or InvalidOperationException)
        {
            Logger.Warn($"[ReferenceRecords] the stored record '{Path.GetFileName(path)}' could not be read: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The newest record held on this machine of the given drawing, with its sheet formats.</summary>
    public HeldRecord? Held(string fingerprint)
    {
        var path = Newest(fingerprint);
        var record = path is null ? null : RecordAt(path);
        // Newest returned a path whenever a record exists, so the null-forgiving operator holds
        // here.
        return record is null ? null : Holding(record, path!);
    }

    /// <summary>A record's own sheet formats, read from its files, held beside the record for the planning that follows.</summary>
    public HeldRecord Holding(ReferenceRecord record, string recordPath) => new(
        record, record.Document!, ReplicaSheetFormats.Of(record, FormatsOf(record)), Path.GetDirectoryName(recordPath)!);

    /// <summary>
    /// Sheet formats not found on disk are dropped, which is what HoldsEverySheetFormat then
    /// reports as a shortfall.
    /// </summary>
    private IEnumerable<string> FormatsOf(ReferenceRecord record) =>
        record.SheetFormats.Select(asset => Find(asset.Sha256, asset.FileName)).OfType<string>();

    /// <summary>The most recently written record of a drawing, across every folder whose marker names it.</summary>
    /// <remarks>
    /// The records in the marked folders are ordered by when they were last written, and the latest is taken.
    /// </remarks>
    private string? Newest(string fingerprint)
    {
        if (!Directory.Exists(_root))
        {
            return null;
        }

        var wanted = DrawingFingerprintKey.Bare(fingerprint);
        // Every marker under the root is read on each call; a fingerprint whose records sit in
        // several folders resolves to the most recently written record file among them.
        return Directory.EnumerateFiles(_root, ReferenceFingerprintFile, SearchOption.AllDirectories)
            .Where(marker => string.Equals(File.ReadAllText(marker).Trim(), wanted, StringComparison.Ordinal))
            .Select(marker => Path.GetDirectoryName(marker)!)
            .SelectMany(directory => Directory.EnumerateFiles(directory).Where(ReferenceRecordFiles.IsRecordFileName))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }
}
