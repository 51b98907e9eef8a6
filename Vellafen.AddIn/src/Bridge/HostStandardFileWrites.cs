/*
 * Gives the settings view and the add-time pick pipeline the stored-standard file operations:
 * delete, list, read a removed reference's record, re-type, rebuild without dropped drawings, and
 * mine rules again. Every operation first turns the scope's lease into a DrawingStandardClient
 * through the injected factory. It then passes the scope's standard id, and the lease's Ended
 * token for cancellation. Re-type and mining report failure through the log rather than by
 * throwing.
 */
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Shared;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The delete, list and re-type edge the settings view reconciles a file change against, and the three the add time pick pipeline wraps.</summary>
internal sealed class HostStandardFileWrites : IStandardFileWrites
{
    /// <summary>A folder of its own under <see cref="VellafenFolders"/> rather than a direct child of the temp root; each fetch works in its own subfolder, deleted when the fetch ends.</summary>
    private const string RecordsFolder = "removed-reference-records";

    /// <summary>
    /// Called on every operation instead of being cached, so each call gets the client for the
    /// lease carried by that call's scope.
    /// </summary>
    private readonly Func<AccountLease, DrawingStandardClient> _standardsFor;

    public HostStandardFileWrites(Func<AccountLease, DrawingStandardClient> standardsFor)
        => _standardsFor = standardsFor ?? throw new ArgumentNullException(nameof(standardsFor));

    public Task<bool> DeleteAsync(DrawingArtifactScope scope, string artifactId)
        => StandardsOf(scope).DeleteArtifactAsync(scope.StandardId, artifactId, scope.Lease.Ended);

    public Task<System.Collections.Generic.IReadOnlyList<ListedArtifact>> ListAsync(DrawingArtifactScope scope)
        => StandardsOf(scope).ListArtifactsAsync(scope.StandardId, scope.Lease.Ended);

    public async Task<ReferenceRecord?> RecordAsync(DrawingArtifactScope scope, ListedArtifact record)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each fetch gets a fresh subfolder
        // and concurrent fetches never share files.
        var directory = Path.Combine(VellafenFolders.Current.Transient(RecordsFolder), Guid.NewGuid().ToString("N"));
        try
        {
            var mirrored = await StandardsOf(scope).DownloadArtifactAsync(scope.StandardId, record.ArtifactId, record.FileName, directory, scope.Lease.Ended).ConfigureAwait(false);
            // A null download result means no file arrived, and it yields a null record rather
            // than an exception; otherwise the mirrored file's text is read and deserialized.
            return mirrored is null ? null : ReferenceRecordFiles.Deserialize(await File.ReadAllTextAsync(mirrored, scope.Lease.Ended).ConfigureAwait(false));
        }
        finally
        {
            // Runs whether the download, the read or the deserialize succeeded or threw, so the
            // per-fetch subfolder is always handed off for removal.
            ReferencePatternLearner.DeleteWorkDirectory(directory);
        }
    }

    public async Task<bool> RetypeAsync(DrawingArtifactScope scope, TypedPick typed)
    {
        var standards = StandardsOf(scope);
        var pick = typed.Pick;
        // An engineer's choice re-types by the part type alone, while the other path also sends
        // the pick's model file name so the type comes from that model.
        var saved = typed.ByTheEngineer
            ? await standards.RetypeByTheEngineerAsync(scope.StandardId, pick.ArtifactId, typed.PartType, scope.Lease.Ended).ConfigureAwait(false)
            : await standards.RetypeFromItsModelAsync(scope.StandardId, pick.ArtifactId, typed.PartType, pick.ModelFileName, scope.Lease.Ended).ConfigureAwait(false);

        // A failed save is not thrown: the caller only sees false, and the failure reason reaches
        // only the log.
        if (!saved.Saved)
        {
            Logger.Warn($"[Settings] '{pick.FileName}' was not typed {typed.PartType}: {saved.FailureReason}");
        }
        return saved.Saved;
    }

    public Task RebuildAsync(DrawingArtifactScope scope, System.Collections.Generic.IReadOnlyList<string> removedDrawings)
        => new StoredStandards(StandardsOf(scope)).RebuildWithoutAsync(scope.StandardId, removedDrawings, scope.Lease.Ended);

    public async Task MineAsync(DrawingArtifactScope scope)
    {
        var mining = await StandardsOf(scope).MineRulesAsync(scope.StandardId, scope.Lease.Ended).ConfigureAwait(false);
        // A failed mining run is logged with its HTTP status and error, and the task still
        // completes normally, so callers cannot tell it failed.
        if (!mining.Mined)
        {
            Logger.Warn($"[Settings] the rules of standard '{scope.StandardId}' were not mined again (HTTP {mining.StatusCode}: {mining.Error})");
        }
    }

    private DrawingStandardClient StandardsOf(DrawingArtifactScope scope) => _standardsFor(scope.Lease);
}
