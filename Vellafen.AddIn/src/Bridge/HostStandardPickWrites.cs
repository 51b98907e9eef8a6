/*
 * Serves the add-time pick pipeline and the settings view from one object, so every operation
 * resolves its client from the same scope lease. The settings file writes are forwarded to a
 * HostStandardFileWrites built from the same client factory. Upload, learning, status reporting
 * and standard deletion run through delegates injected by the caller. Creating a standard and
 * deleting one resolve a client from the lease here.
 */
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Ddm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The add time binding's standard, carrying the settings writes plus the ones the rest of the pick pipeline owns, so every wrapper answers from the same lease.</summary>
internal sealed class HostStandardPickWrites : IStandardPickWrites, IStandardFileWrites
{
    private readonly Func<AccountLease, DrawingStandardClient> _standardsFor;
    private readonly PickedReferences _typing;
    /// <summary>
    /// Receives each file status the upload reports, with the upload's scope bound in by the
    /// closure at call time.
    /// </summary>
    private readonly Func<DrawingArtifactScope, PickFileStatus, Task> _report;
    private readonly Func<DrawingArtifactScope, IReadOnlyList<DrawingArtifactUpload>, Task<PickLearn>> _learn;
    /// <summary>
    /// Given the lease's client and the scope's standard id, so the caller decides how a whole
    /// standard is removed.
    /// </summary>
    private readonly Func<DrawingStandardClient, string, Task<bool>> _deleteStandard;
    private readonly HostStandardFileWrites _files;

    public HostStandardPickWrites(
        Func<AccountLease, DrawingStandardClient> standardsFor,
        PickedReferences typing,
        Func<DrawingArtifactScope, PickFileStatus, Task> report,
        Func<DrawingArtifactScope, IReadOnlyList<DrawingArtifactUpload>, Task<PickLearn>> learn,
        Func<DrawingStandardClient, string, Task<bool>> deleteStandard)
    {
        _standardsFor = standardsFor ?? throw new ArgumentNullException(nameof(standardsFor));
        _typing = typing ?? throw new ArgumentNullException(nameof(typing));
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _learn = learn ?? throw new ArgumentNullException(nameof(learn));
        _deleteStandard = deleteStandard ?? throw new ArgumentNullException(nameof(deleteStandard));
        // Built from the same factory, so the forwarded settings writes resolve clients exactly as
        // this class's own operations do.
        _files = new HostStandardFileWrites(standardsFor);
    }

    /// <summary>
    /// The upload runs against the lease's client, and the PickedReferences instance is handed over
    /// through a lambda rather than directly. Cancellation follows the lease's end.
    /// </summary>
    public Task<IReadOnlyList<DrawingArtifactUpload>> UploadAsync(DrawingArtifactScope scope, StandardReferencePick pick)
        => StandardPickUpload.Into(StandardsOf(scope), scope, status => _report(scope, status)).RunAsync(pick, () => _typing, scope.Lease.Ended);

    public Task<PickLearn> LearnAsync(DrawingArtifactScope scope, IReadOnlyList<DrawingArtifactUpload> uploads) => _learn(scope, uploads);

    public Task<bool> DeleteAsync(DrawingArtifactScope scope, string artifactId) => _files.DeleteAsync(scope, artifactId);

    public Task<IReadOnlyList<ListedArtifact>> ListAsync(DrawingArtifactScope scope) => _files.ListAsync(scope);

    public Task<ReferenceRecord?> RecordAsync(DrawingArtifactScope scope, ListedArtifact record) => _files.RecordAsync(scope, record);

    public Task<bool> RetypeAsync(DrawingArtifactScope scope, TypedPick typed) => _files.RetypeAsync(scope, typed);

    public Task RebuildAsync(DrawingArtifactScope scope, IReadOnlyList<string> removedDrawings) => _files.RebuildAsync(scope, removedDrawings);

    public Task MineAsync(DrawingArtifactScope scope) => _files.MineAsync(scope);

    /// <summary>
    /// The display name and idempotency key go straight to the client, with the lease's Ended token
    /// for cancellation.
    /// </summary>
    public Task<StandardCreation> CreateAsync(DrawingArtifactScope scope, string displayName, string idempotencyKey)
        => StandardsOf(scope).CreateNamedStandardAsync(displayName, false, idempotencyKey, scope.Lease.Ended);

    public Task<bool> DeleteStandardAsync(DrawingArtifactScope scope) => _deleteStandard(StandardsOf(scope), scope.StandardId);

    private DrawingStandardClient StandardsOf(DrawingArtifactScope scope) => _standardsFor(scope.Lease);
}
