using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The writes into what a standard holds: deleting, listing and retyping its files, reading its rules
/// again, and removing references together with the models and records they leave behind. Each write
/// that fails is logged and answered with a fallback, so one failed file does not stop the others.
/// </summary>
internal sealed class StandardFiles
{
    private readonly IStandardFileWrites _writes;

    public StandardFiles(IStandardFileWrites writes)
    {
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
    }

    public Task<bool> DeletedAsync(DrawingArtifactScope scope, string artifactId)
        => AttemptAsync(scope, () => _writes.DeleteAsync(scope, artifactId), false,
            $"'{artifactId}' was not removed from standard '{scope.StandardId}'");

    public Task<IReadOnlyList<ListedArtifact>> ListedAsync(DrawingArtifactScope scope)
        => AttemptAsync(scope, () => _writes.ListAsync(scope), null,
            $"the files of standard '{scope.StandardId}' were not listed");

    public Task<bool> RetypedAsync(DrawingArtifactScope scope, TypedPick typed)
        => AttemptAsync(scope, () => _writes.RetypeAsync(scope, typed), false,
            $"'{typed.Pick.FileName}' was not typed {typed.PartType} in standard '{scope.StandardId}'");

    /// <summary>
    /// Reads the standard's rules again after its references changed.
    /// </summary>
    public Task MinedAsync(DrawingArtifactScope scope)
        => AttemptAsync(scope, async () =>
        {
            await _writes.MineAsync(scope).ConfigureAwait(false);
            return true;
        }, false, $"the rules of standard '{scope.StandardId}' were not read again after its references were typed");

    public async Task<bool> RemovedAsync(DrawingArtifactScope scope, string artifactId)
    {
        // If the files cannot be listed or the id is not among them, the artifact is deleted on
        // its own, without the cleanup of what a reference leaves behind.
        var listed = await ListedAsync(scope).ConfigureAwait(false);
        var row = listed?.FirstOrDefault(artifact => artifact.ArtifactId == artifactId);
        if (row is null || !DrawingReferenceKinds.IsStoredReferenceType(row.ArtifactType))
            return await DeletedAsync(scope, artifactId).ConfigureAwait(false);

        var held = new HeldReference(row.ArtifactId, row.DisplayName, row.PairId, row.Fingerprint);
        var removed = await RemovedAsync(scope, new[] { held }).ConfigureAwait(false);
        // True only when the single reference was deleted; the later cleanup steps never change
        // this answer.
        return removed.Count == 1;
    }

    /// <summary>
    /// Removes the named references, then the models and records only they left behind, rebuilds the
    /// standard from the references it still holds and reads its rules again. Answers the display names
    /// of the references that were removed.
    /// </summary>
    public async Task<IReadOnlyList<string>> RemovedAsync(
        DrawingArtifactScope scope,
        IReadOnlyList<HeldReference> held)
    {
        var removed = new List<HeldReference>();
        foreach (var reference in held)
        {
            if (await DeletedAsync(scope, reference.ArtifactId).ConfigureAwait(false))
                removed.Add(reference);
            else
                Logger.Warn($"[Settings] '{reference.DisplayName}' was not removed from standard '{scope.StandardId}'");
        }

        // Nothing was deleted, so the pairs, records and rules are left untouched and nothing is
        // rebuilt.
        if (removed.Count == 0)
            return Array.Empty<string>();

        // Listed after the deletions, so the removed references no longer count as drawings that
        // keep their models or records alive.
        var listed = await ListedAsync(scope).ConfigureAwait(false);
        if (listed is null)
            Logger.Warn($"[Settings] the models and records of the removed references stay in standard '{scope.StandardId}': its files could not be listed");
        else
        {
            await RemoveModelsLeftWithoutADrawingAsync(scope, removed, listed).ConfigureAwait(false);
            await RemoveWhatOnlyTheyRecordedAsync(scope, removed, listed).ConfigureAwait(false);
        }

        // Runs even when the listing failed; listed is then null, and NoLongerDrawn is passed it
        // as it stands.
        await RebuiltAsync(scope, RecordedArtifacts.NoLongerDrawn(DrawingsOf(removed), listed)).ConfigureAwait(false);
        await MinedAsync(scope).ConfigureAwait(false);
        return removed.Select(reference => reference.DisplayName).ToList();
    }

    /// <summary>
    /// Deletes the models paired with the removed references when no drawing of that pair is left.
    /// </summary>
    private async Task RemoveModelsLeftWithoutADrawingAsync(
        DrawingArtifactScope scope,
        IReadOnlyList<HeldReference> removed,
        IReadOnlyList<ListedArtifact> listed)
    {
        // References without a pair id are skipped, and each pair is checked once however many of
        // its references were removed.
        foreach (var pairId in removed.Select(reference => reference.PairId).OfType<string>().Distinct(StringComparer.Ordinal))
        {
            // A drawing still listed in the pair keeps its models, so they stay.
            var standsAlone = listed.Any(row => IsOfRole(row, "drawing") && row.PairId == pairId);
            if (standsAlone)
                continue;

            foreach (var model in listed.Where(row => IsOfRole(row, "model") && row.PairId == pairId))
                await DeletedAsync(scope, model.ArtifactId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads every reference record of the standard, then deletes the files that only the removed
    /// references left recorded.
    /// </summary>
    private async Task RemoveWhatOnlyTheyRecordedAsync(
        DrawingArtifactScope scope,
        IReadOnlyList<HeldReference> removed,
        IReadOnlyList<ListedArtifact> listed)
    {
        var records = new List<ReadRecord>();
        // A record that cannot be read comes back as null, and its files are kept.
        foreach (var record in listed.Where(row => row.ArtifactType == "reference_record"))
            records.Add(new ReadRecord(record, await RecordReadAsync(scope, record).ConfigureAwait(false)));

        foreach (var stale in RecordedArtifacts.LeftByRemoved(DrawingsOf(removed), listed, records))
        {
            if (!await DeletedAsync(scope, stale.ArtifactId).ConfigureAwait(false))
                Logger.Warn($"[Settings] '{stale.FileName}' of a removed reference stays in standard '{scope.StandardId}'");
        }
    }

    private Task RebuiltAsync(DrawingArtifactScope scope, IReadOnlyList<string> removedDrawings) =>
        AttemptAsync(scope, async () =>
        {
            await _writes.RebuildAsync(scope, removedDrawings).ConfigureAwait(false);
            return true;
        }, false,
            $"standard '{scope.StandardId}' was not rebuilt from the references it still holds, so its rules keep what the removed ones taught");

    /// <summary>
    /// References without a fingerprint are left out, so they never reach the rebuild or the record
    /// cleanup.
    /// </summary>
    private static IReadOnlyList<string> DrawingsOf(IReadOnlyList<HeldReference> removed) =>
        removed.Select(reference => reference.Fingerprint).OfType<string>().ToList();

    private Task<ReferenceRecord> RecordReadAsync(DrawingArtifactScope scope, ListedArtifact record) =>
        AttemptAsync(scope, () => _writes.RecordAsync(scope, record), null,
            $"the record '{record.FileName}' of standard '{scope.StandardId}' was not read, so its files are kept");

    public static bool IsOfRole(ListedArtifact row, string role) =>
        DrawingReferenceRoles.Of(row.ArtifactType) == role;

    /// <summary>
    /// Runs one write. A failure is logged and answered with <paramref name="otherwise"/>; only the end
    /// of the scope's lease cancels.
    /// </summary>
    public static async Task<T> AttemptAsync<T>(
        DrawingArtifactScope scope,
        Func<Task<T>> write,
        T otherwise,
        string failure)
    {
        // Checked before the write, so a scope whose lease already ended throws instead of
        // starting another write.
        scope.Lease.Ended.ThrowIfCancellationRequested();
        try
        {
            return await write().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (scope.Lease.Ended.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Settings] {failure}: {ex.GetType().Name}: {ex.Message}");
            return otherwise;
        }
    }
}
