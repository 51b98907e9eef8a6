/*
 * Reads a standard's sheet readings, downloads an artifact's bytes to disk, and uploads reference
 * files and artifacts for one standard. Every call first goes through AuthorizeAsync, so the
 * account lease decides whether a request is built at all, and then through SendAsync, which
 * cancels on either the caller's token or the lease's end. Both uploads check their inputs locally
 * before sending, including MaxReferenceUploadBytes, and send the whole file as an octet-stream
 * body. Backend answers are turned into small result values: a ReadingsOffer, a saved path, a
 * stored key, or an ArtifactUploadOutcome.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Learning;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The heaviest part of the standard's backend calls — readings, upload and download of
/// reference files and artifacts.
/// </summary>
public sealed partial class DrawingStandardClient
{
    /// <summary>GET /readings — the held sheet readings, or why there are none.</summary>
    async Task<ReadingsAnswer> IReferenceReadingClient.GetReadingsAsync(string standardId, CancellationToken ct)
    {
        using var request = await AuthedRequestAsync(
            HttpMethod.Get, VellafenRoutes.DrawingStandardReadings(standardId)).ConfigureAwait(false);
        // A null request means the lease refused it, so this is reported as unreadable rather than
        // as absent readings.
        if (request is null) return new ReadingsAnswer(ReadingsOffer.Unreadable, null);

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return new ReadingsAnswer(ReadingsOffer.Held, StandardReadings.FromJson(body));
        }

        // Any failure other than 404 says nothing about whether readings exist.
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            return new ReadingsAnswer(ReadingsOffer.Unreadable, null);
        }

        // Only a 404 whose body carries error "readings_not_found" means the standard simply has
        // no readings. A 404 with any other body, or with one ErrorCodeOf cannot parse, is taken
        // as the feature being off.
        return ErrorCodeOf(body) == "readings_not_found"
            ? new ReadingsAnswer(ReadingsOffer.None, null)
            : new ReadingsAnswer(ReadingsOffer.Off, null);
    }

    /// <summary>
    /// Download one artifact's bytes to <paramref name="directory"/>, keeping its name.
    /// Null on a refusal or network failure.
    /// </summary>
    public async Task<string?> DownloadArtifactAsync(
        string standardId,
        string artifactId,
        string fileName,
        string directory,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(standardId) || string.IsNullOrWhiteSpace(artifactId))
        {
            return null;
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            Base() + VellafenRoutes.DrawingStandardArtifact(standardId, artifactId) + "/content");
        // The lease refused the request, so nothing is sent.
        if (!await AuthorizeAsync(request).ConfigureAwait(false)) return null;

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed into the
        // file below instead of being buffered in memory first.
        using var response = await SendAsync(request, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;

        try
        {
            Directory.CreateDirectory(directory);
            // Path.GetFileName drops any directory part of the given name, so "x/y/plan.pdf" is
            // written as directory/plan.pdf. File.Create replaces an existing file of that name.
            var path = Path.Combine(directory, Path.GetFileName(fileName));
            using (var sink = File.Create(path))
            {
                await response.Content.CopyToAsync(sink, ct).ConfigureAwait(false);
            }
            return path;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; other failures while writing become
            // null.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn("[Standards] artifact download failed for '" + fileName + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Upload one reference file for the standard. Returns the stored object's key, or null on
    /// any refusal or failure.
    /// </summary>
    public async Task<string?> UploadReferenceFileAsync(
        string standardId,
        string fingerprint,
        string fileName,
        string localPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(standardId) || string.IsNullOrWhiteSpace(fingerprint)
            || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(localPath))
        {
            return null;
        }

        var info = new FileInfo(localPath);
        // A missing local file yields null; nothing is sent.
        if (!info.Exists) return null;

        // Backend rejects oversized raw bodies — refuse locally rather than send more than it keeps.
        if (info.Length > MaxReferenceUploadBytes)
        {
            Logger.Warn($"[RefLearn] reference '{fileName}' is {info.Length}B (> {MaxReferenceUploadBytes}); upload skipped.");
            return null;
        }

        // Both values are escaped, so the file name "a b.pdf" becomes fileName=a%20b.pdf.
        var url = Base() + VellafenRoutes.DrawingStandardReferences(standardId)
                  + "?fingerprint=" + Uri.EscapeDataString(fingerprint)
                  + "&fileName=" + Uri.EscapeDataString(fileName);

        // The body opens the file before authorization is checked. The request is held in a using,
        // so disposing it also disposes that content.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = UploadBodyOf(localPath),
        };

        if (!await AuthorizeAsync(request).ConfigureAwait(false))
        {
            // Unlike the artifact upload, a refused lease here throws instead of returning null.
            throw new InvalidOperationException("Not signed in.");
        }

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        try
        {
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // A success answer with no s3Key member returns null. Unparsable JSON, or a key that
            // is not a string, lands in the catch below and also yields null.
            return doc.RootElement.TryGetProperty("s3Key", out var key) ? key.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The whole file as an octet-stream body, opened through the shared reader.</summary>
    internal static StreamContent UploadBodyOf(string localPath) =>
        new(SharedFileRead.Open(localPath))
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") },
        };

    /// <param name="typing">
    /// What is already known about the artifact's part and status; sent as query parameters on
    /// the upload, or nothing when null.
    /// </param>
    public async Task<ArtifactUploadOutcome> UploadArtifactAsync(
        string standardId,
        string fileName,
        string localPath,
        CancellationToken ct = default,
        ArtifactTyping? typing = null)
    {
        // The checks run in this order and each returns its own reason. Blank arguments and a
        // missing file both report file_missing.
        if (string.IsNullOrWhiteSpace(standardId) || string.IsNullOrWhiteSpace(fileName)
            || string.IsNullOrWhiteSpace(localPath))
        {
            return ArtifactUploadOutcome.Failure("file_missing");
        }

        if (!DrawingReferenceKinds.IsAllowed(fileName))
        {
            return ArtifactUploadOutcome.Failure("unsupported_type");
        }

        var info = new FileInfo(localPath);
        if (!info.Exists)
        {
            return ArtifactUploadOutcome.Failure("file_missing");
        }

        if (info.Length > MaxReferenceUploadBytes)
        {
            Logger.Warn($"[Standards] artifact '{fileName}' is {info.Length}B (> {MaxReferenceUploadBytes}).");
            return ArtifactUploadOutcome.Failure("file_too_large");
        }

        // When typing is null, the null-conditional gives null, which concatenates as nothing, so
        // the URL ends at the file name.
        var url = Base() + VellafenRoutes.DrawingStandardArtifacts(standardId)
                  + "?fileName=" + Uri.EscapeDataString(fileName)
                  + typing?.Query();

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            { Content = UploadBodyOf(localPath) };
            if (!await AuthorizeAsync(request).ConfigureAwait(false))
            {
                return ArtifactUploadOutcome.Failure("not_signed_in");
            }

            using var response = await SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The backend's body and status are turned into a StandardRefusal, keeping the
                // backend's own reason.
                var refusal = StandardRefusal.Of(
                    await response.Content.ReadAsStringAsync().ConfigureAwait(false), (int)response.StatusCode);
                Logger.Warn($"[Standards] artifact '{fileName}' upload returned {(int)response.StatusCode} ({refusal.Reason}).");
                return ArtifactUploadOutcome.Refused(refusal);
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            // Missing members fall back: artifactId to "", displayName to the local file name,
            // artifactType to "other", and alreadyExisted to false.
            return ArtifactUploadOutcome.Success(new ArtifactUploadResult(
                root.TryGetProperty("artifactId", out var id) ? id.GetString() ?? "" : "",
                root.TryGetProperty("displayName", out var dn) ? dn.GetString() ?? fileName : fileName,
                root.TryGetProperty("artifactType", out var at) ? at.GetString() ?? "other" : "other",
                root.TryGetProperty("alreadyExisted", out var ae) && ae.GetBoolean()));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation that comes from the lease ending, while the caller's token is not
            // cancelled, fails this filter. It is caught below as a network failure.
            throw;
        }
        catch (JsonException ex)
        {
            Logger.Warn($"[Standards] artifact '{fileName}' upload response unreadable: {ex.Message}");
            // A success status whose body cannot be parsed is reported as server_error, not
            // network.
            return ArtifactUploadOutcome.Failure("server_error");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Standards] artifact '{fileName}' upload failed: {ex.Message}");
            return ArtifactUploadOutcome.Failure("network");
        }
    }

    /// <summary>The artifact the backend stored for an upload.</summary>
    public sealed record ArtifactUploadResult(string ArtifactId, string DisplayName, string ArtifactType, bool AlreadyExisted);

    /// <summary>An artifact upload: the stored artifact, or the refusal that stopped it.</summary>
    public sealed record ArtifactUploadOutcome(ArtifactUploadResult? Saved, StandardRefusal? Refusal)
    {
        /// <summary>
        /// Ok depends only on Saved being set. Every failing factory leaves Saved null.
        /// </summary>
        public bool Ok => Saved is not null;

        public string? FailureReason => Refusal?.Reason;

        /// <summary>
        /// Local failures use the same StandardRefusal shape as backend refusals, with null extra
        /// fields, so FailureReason reads them the same way.
        /// </summary>
        public static ArtifactUploadOutcome Failure(string reason) =>
            new(null, new StandardRefusal(reason, null, null));

        public static ArtifactUploadOutcome Refused(StandardRefusal refusal) => new(null, refusal);

        public static ArtifactUploadOutcome Success(ArtifactUploadResult result) => new(result, null);
    }
}
