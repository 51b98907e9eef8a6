/*
 * Keeps one feature tree snapshot per document path as compact camelCase JSON in a folder chosen
 * at construction and created immediately. Every per-document method turns the path into a file
 * name through GetSnapshotFileName, so saving, loading, checking and deleting all address the same
 * file for the same path. LoadSnapshot returns null for an empty path, a missing file, a schema
 * version other than 2 or a read that throws, and in that last case it deletes the file.
 * ValidateSnapshot checks only the stored path, and CleanupOldSnapshots removes any .json file in
 * the folder older than the given age.
 */
using System;
using System.IO;
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Processing;
using Microsoft.Extensions.Logging;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Storage
{
    /// <summary>
    /// Manages persistence and loading of feature tree snapshots.
    /// 
    /// Snapshots are stored in %LOCALAPPDATA%\Vellafen\ContextPipeline\Snapshots\
    /// using file names derived from the document path.
    /// </summary>
    public sealed class SnapshotManager : IDisposable
    {
        private readonly string _snapshotDirectory;
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly ILogger<SnapshotManager> _logger;
        
        /// <summary>
        /// Both arguments are optional. A null directory selects the per-user default, and a null
        /// logger turns every log call into a no-op.
        /// </summary>
        public SnapshotManager(string snapshotDirectory = null, ILogger<SnapshotManager> logger = null)
        {
            // The default location is the per-user LocalApplicationData folder under
            // Vellafen\ContextPipeline\Snapshots.
            _snapshotDirectory = snapshotDirectory ?? 
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Vellafen",
                    "ContextPipeline",
                    "Snapshots");
            _logger = logger;
            _logger?.LogDebug("SnapshotManager initialized. Snapshot directory: {SnapshotDirectory}", _snapshotDirectory);
            
            // Ensure directory exists
            Directory.CreateDirectory(_snapshotDirectory);
            _logger?.LogDebug("Snapshot directory ensured: {SnapshotDirectory}", _snapshotDirectory);
            
            // The same options object is used for serializing and deserializing, so the camelCase
            // names written by SaveSnapshot are the ones LoadSnapshot expects.
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = false, // Compact for large snapshots
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }
        
        /// <summary>
        /// Saves a snapshot to disk.
        /// </summary>
        public void SaveSnapshot(FeatureTreeSnapshot snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));
            // The document path is the only input to the snapshot file name, so a snapshot without
            // it has nowhere to go.
            if (string.IsNullOrEmpty(snapshot.DocumentPath))
                throw new ArgumentException("DocumentPath is required", nameof(snapshot));
            
            var fileName = GetSnapshotFileName(snapshot.DocumentPath);
            var fullPath = Path.Combine(_snapshotDirectory, fileName);
            
            _logger?.LogDebug("Saving snapshot: {FileName} (document: {DocumentPath})", fileName, snapshot.DocumentPath);
            // With a logger present, these arguments require snapshot.Tree, its FeatureTree and
            // Level1Hashes to be non-null. Without a logger the ?. skips the whole call, arguments
            // included.
            _logger?.LogDebug("Snapshot contains {SegmentCount} segments, {HashCount} Level 1 hashes", 
                snapshot.Tree.FeatureTree.Count, snapshot.Level1Hashes.Count);
            
            try
            {
                var json = JsonSerializer.Serialize(snapshot, _jsonOptions);
                // The byte count is only used for the log message. File.WriteAllText replaces any
                // earlier snapshot for the same document path.
                var jsonSize = System.Text.Encoding.UTF8.GetByteCount(json);
                File.WriteAllText(fullPath, json);
                
                _logger?.LogInformation("Snapshot saved successfully: {FilePath} ({FileSize} bytes)", fullPath, jsonSize);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to save snapshot to {FilePath}: {ErrorMessage}", fullPath, ex.Message);
                // The exception is rethrown after logging, so callers still see a failed save.
                throw;
            }
        }
        
        /// <summary>
        /// Loads a snapshot from disk.
        /// </summary>
        public FeatureTreeSnapshot LoadSnapshot(string documentPath)
        {
            if (string.IsNullOrEmpty(documentPath))
            {
                _logger?.LogDebug("LoadSnapshot: documentPath is null or empty");
                return null;
            }
            
            var fileName = GetSnapshotFileName(documentPath);
            var fullPath = Path.Combine(_snapshotDirectory, fileName);
            
            _logger?.LogDebug("Loading snapshot: {FileName} (document: {DocumentPath})", fileName, documentPath);
            
            // A missing file is the normal case for a document that has never been snapshotted, so
            // it is logged at debug level and yields null.
            if (!File.Exists(fullPath))
            {
                _logger?.LogDebug("Snapshot file not found: {FilePath}", fullPath);
                return null;
            }
            
            try
            {
                var json = File.ReadAllText(fullPath);
                var jsonSize = System.Text.Encoding.UTF8.GetByteCount(json);
                var snapshot = JsonSerializer.Deserialize<FeatureTreeSnapshot>(json, _jsonOptions);
                
                if (snapshot != null)
                {
                    // A snapshot with a schema version other than 2 is ignored but left on disk,
                    // unlike an unreadable file, which the catch below deletes.
                    if (snapshot.SchemaVersion != 2)
                    {
                        _logger?.LogWarning(
                            "Snapshot schema mismatch (expected {Expected}, got {Actual}). Ignoring snapshot: {FilePath}",
                            2, snapshot.SchemaVersion, fullPath);
                        return null;
                    }
                    // With a logger present, a snapshot lacking Tree or FeatureTree throws here
                    // and ends in the catch below, which deletes the file.
                    _logger?.LogInformation("Snapshot loaded successfully: {FilePath} ({FileSize} bytes, {SegmentCount} segments)", 
                        fullPath, jsonSize, snapshot.Tree.FeatureTree.Count);
                }
                else
                {
                    _logger?.LogWarning("Snapshot deserialized to null: {FilePath}", fullPath);
                }
                
                // When the file holds the JSON literal null, deserialization yields null, which is
                // logged and returned as is.
                return snapshot;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to deserialize snapshot from {FilePath}, deleting invalid file: {ErrorMessage}", fullPath, ex.Message);
                
                // Delete corrupted snapshot file
                try
                {
                    // Removing the unreadable file means the next load reports it as missing
                    // instead of failing again. A failed delete is logged and swallowed, and null
                    // is still returned.
                    File.Delete(fullPath);
                }
                catch (Exception deleteEx)
                {
                    _logger?.LogError(deleteEx, "Failed to delete invalid snapshot file: {FilePath}", fullPath);
                }
                
                return null;
            }
        }
        
        /// <summary>
        /// Checks if a snapshot exists for a document.
        /// </summary>
        public bool SnapshotExists(string documentPath)
        {
            if (string.IsNullOrEmpty(documentPath))
            {
                return false;
            }
            var fileName = GetSnapshotFileName(documentPath);
            var fullPath = Path.Combine(_snapshotDirectory, fileName);
            // Only the file's presence is checked; its contents, schema version and parseability
            // are not.
            var exists = File.Exists(fullPath);
            _logger?.LogDebug("SnapshotExists({DocumentPath}): {Exists}", documentPath, exists);
            return exists;
        }
        
        /// <summary>
        /// Deletes a snapshot.
        /// </summary>
        public void DeleteSnapshot(string documentPath)
        {
            if (string.IsNullOrEmpty(documentPath))
                return;
            
            var fileName = GetSnapshotFileName(documentPath);
            var fullPath = Path.Combine(_snapshotDirectory, fileName);
            
            try
            {
                // An absent file is a no-op, and any deletion error is logged rather than thrown.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                    _logger?.LogInformation("Snapshot deleted: {FilePath}", fullPath);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to delete snapshot: {FilePath}", fullPath);
            }
        }
        
        /// <summary>
        /// Validates that a snapshot is still usable (basic checks).
        /// </summary>
        public bool ValidateSnapshot(FeatureTreeSnapshot snapshot, string documentPath, DateTime? documentModifiedTime)
        {
            if (snapshot == null)
            {
                _logger?.LogWarning("ValidateSnapshot: snapshot is null");
                return false;
            }
            
            // Check file path
            if (!snapshot.DocumentPath.Equals(documentPath, StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogWarning("ValidateSnapshot: document path mismatch. Snapshot: {SnapshotPath}, Current: {CurrentPath}", 
                    snapshot.DocumentPath, documentPath);
                return false;
            }
            
            // A path match alone is enough for the snapshot to count as valid.
            _logger?.LogDebug("ValidateSnapshot: snapshot is valid for {DocumentPath} (path match only)", documentPath);
            return true;
        }
        
        /// <summary>
        /// Cleans up old snapshots (optional, for disk space management).
        /// </summary>
        public void CleanupOldSnapshots(int daysOld = 30)
        {
            if (!Directory.Exists(_snapshotDirectory))
                return;
            
            // For example, with daysOld 30, every .json file whose last write is more than 30 days
            // before now is removed. A negative value puts the cutoff in the future and removes
            // every .json file.
            var cutoffDate = DateTime.Now.AddDays(-daysOld);
            // The pattern matches every .json file in the folder, not only ones named by
            // GetSnapshotFileName.
            var files = Directory.GetFiles(_snapshotDirectory, "*.json");
            
            foreach (var file in files)
            {
                // Errors are caught per file, so one file that cannot be read or deleted does not
                // stop the rest of the loop.
                try
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Ignore errors
                }
            }
        }
        
        /// <summary>
        /// For example, "C:\Parts\Bracket.SLDPRT" becomes "Bracket_" plus 12 hex characters plus
        /// ".json". The hash covers the full path, so same-named parts in different folders get
        /// different files.
        /// </summary>
        private string GetSnapshotFileName(string documentPath)
        {
            // Use stable hash (SHA256) for filename generation
            // GetHashCode is not stable across .NET runtimes and AppDomains
            var hashPrefix = ComputeStableHashPrefix(documentPath);
            
            // Also sanitize the base filename for readability
            var fileName = Path.GetFileNameWithoutExtension(documentPath);
            // Splitting on invalid file name characters and rejoining with "_" replaces each such
            // character with an underscore.
            var sanitized = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
            
            // Format: {sanitizedName}_{hash}.json
            return $"{sanitized}_{hashPrefix}.json";
        }
        
        /// <summary>
        /// Computes a stable hash prefix (first 12 hex chars of SHA256).
        /// This is stable across .NET runtimes, processes, and AppDomains.
        /// </summary>
        private static string ComputeStableHashPrefix(string input)
        {
            // The hash is taken over the exact UTF-8 bytes of the path, so paths that differ only
            // in letter case map to different snapshot files.
            var bytes = System.Text.Encoding.UTF8.GetBytes(input);
            var hashBytes = System.Security.Cryptography.SHA256.HashData(bytes);
            // Take first 6 bytes (12 hex chars) for filename
            return Convert.ToHexString(hashBytes).ToLowerInvariant().Substring(0, 12);
        }
        
        /// <summary>
        /// The class holds no handles or streams, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
