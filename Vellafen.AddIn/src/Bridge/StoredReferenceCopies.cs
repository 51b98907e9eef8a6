using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// A stored standard's reference files, downloaded again as local copies so they can be learned from again.
/// <see cref="Refusal"/> carries the reason when there is nothing to learn from. The reason is a code, never the
/// file's content.
/// </summary>
internal sealed class StoredReferenceCopies : IDisposable
{
    /// <summary>The copies' home under the transient area; one per fetch, removed when the learning is done.</summary>
    private const string Folder = "reference-retries";

    /// <summary>The N format, a 32-digit per-folder name.</summary>
    private const string FolderNameFormat = "N";

    private readonly string? _directory;

    private StoredReferenceCopies(string standardId, string? directory,
        IReadOnlyList<DrawingArtifactUpload> uploads, string? refusal)
    {
        StandardId = standardId;
        _directory = directory;
        Uploads = uploads;
        Refusal = refusal;
    }

    /// <summary>The standard the copies were asked for under.</summary>
    public string StandardId { get; }

    /// <summary>The files in their download order.</summary>
    public IReadOnlyList<DrawingArtifactUpload> Uploads { get; }

    /// <summary>When these are not the standard's copies, why not: "action_failed" or "network".</summary>
    public string? Refusal { get; }

    /// <summary>Fetches the stored reference's files for reconciling.</summary>
    public static Task<StoredReferenceCopies> FetchAsync(
        DrawingStandardClient client, string standardId, string artifactId,
        Func<string, Task> learningAgain)
    {
        ArgumentNullException.ThrowIfNull(client);
        return FetchAsync(new Store(
            standard => client.ListArtifactsAsync(standard),
            (standard, file, directory) => client.DownloadArtifactAsync(
                standard, file.ArtifactId, file.FileName, directory)),
            standardId, artifactId, learningAgain);
    }

    internal static async Task<StoredReferenceCopies> FetchAsync(
        Store store, string standardId, string artifactId, Func<string, Task> learningAgain)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(learningAgain);
        var standard = (standardId ?? "").Trim();
        var reference = (artifactId ?? "").Trim();
        // A blank standard or a reference id that fails the check is refused before any listing or
        // download is made.
        if (standard.Length == 0 || !ArtifactIds.IsSafe(reference))
            return Refused(standard, "action_failed");
        try
        {
            return await DownloadAsync(store, standard, reference, learningAgain).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            Logger.Warn($"[Settings] reference '{reference}' could not be fetched to learn it again: {e.Message}");
            return Refused(standard, "network");
        }
    }

    private static StoredReferenceCopies Refused(string standardId, string refusal)
        => new(standardId, null, Array.Empty<DrawingArtifactUpload>(), refusal);

    private static async Task<StoredReferenceCopies> DownloadAsync(
        Store store, string standardId, string artifactId, Func<string, Task> learningAgain)
    {
        // Each fetch gets a fresh folder named with a 32-digit Guid, so two fetches never share or
        // overwrite copies.
        var directory = Path.Combine(VellafenFolders.Current.Transient(Folder), Guid.NewGuid().ToString(FolderNameFormat));
        var listed = await store.List(standardId).ConfigureAwait(false) ?? new List<ListedArtifact>();
        var files = ListedArtifacts.DrawingWithItsModels(listed, artifactId).ToList();
        // The listing's first file names the reference, so the learning-again callback is told
        // about it before any download starts.
        if (files.Count > 0)
            await learningAgain(files[0].FileName).ConfigureAwait(false);
        var uploads = new List<DrawingArtifactUpload>();
        foreach (var file in files)
        {
            var downloadedTo = await store.Download(standardId, file, directory).ConfigureAwait(false);
            // Every copy is keyed to that first file's name without its extension, which pairs the
            // models with their drawing.
            uploads.Add(CopyOf(file, downloadedTo, files[0].FileName));
        }
        // An empty list means the reference was not found among the standard's files, so the
        // copies carry "action_failed".
        return new StoredReferenceCopies(standardId, directory, uploads, uploads.Count == 0 ? "action_failed" : null);
    }

    /// <summary>One listed file as the roll reads it; a file that was not downloaded carries the network failure.</summary>
    internal static DrawingArtifactUpload CopyOf(ListedArtifact file, string? downloadedTo, string drawingFileName)
    {
        var learnable = DrawingReferenceKinds.IsLearnable(file.FileName);
        // A file that was not downloaded keeps its bare file name as its path and has no artifact
        // id.
        return downloadedTo is { } path
            ? new DrawingArtifactUpload(path, file.FileName, file.ArtifactId, learnable, null)
            { AlreadyHeld = true, PairKeys = new[] { Path.GetFileNameWithoutExtension(drawingFileName) } }
            : new DrawingArtifactUpload(file.FileName, file.FileName, null, learnable,
                "network");
    }

    public void Dispose()
    {
        // A refused fetch has no folder, so there is nothing to remove.
        if (_directory is null || !Directory.Exists(_directory))
            return;
        try { Directory.Delete(_directory, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"[Settings] the copies downloaded to retry a reference were not removed: {e.Message}");
        }
    }

    /// <summary>
    /// The two calls the fetch makes: listing a standard's files and downloading one of them.
    /// </summary>
    internal sealed record Store(
        Func<string, Task<IReadOnlyList<ListedArtifact>>> List,
        Func<string, ListedArtifact, string, Task<string>> Download);
}
