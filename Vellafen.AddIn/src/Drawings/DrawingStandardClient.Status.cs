using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The standard's readiness, its active template choice, and the template's download.
/// </summary>
public sealed partial class DrawingStandardClient
{
    /// <summary>GET the standard's readiness body, or null when refused.</summary>
    public async Task<string?> GetReadinessJsonAsync(string standardId, CancellationToken ct = default)
    {
        // An inactive lease throws here; GetReadinessAsync catches that and returns null.
        using var request = new HttpRequestMessage(HttpMethod.Get, Base() + VellafenRoutes.DrawingStandardReadiness(standardId));
        if (!await AuthorizeAsync(request).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Not signed in.");
        }

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        // Any refusal gives null, with no status kept.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
            : null;
    }

    /// <summary>The standard's readiness, or null when it could not be read.</summary>
    public async Task<StandardReadiness?> GetReadinessAsync(string standardId, CancellationToken ct = default)
    {
        try
        {
            // Every failure below, including an unauthorized lease, is logged and turned into
            // null; only the caller's cancellation escapes.
            var json = await GetReadinessJsonAsync(standardId, ct).ConfigureAwait(false);
            if (json is null)
            {
                Logger.Warn("[Standards] readiness fetch for '" + standardId + "' returned nothing.");
                return null;
            }

            return StandardReadiness.Parse(json);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn("[Standards] readiness read for '" + standardId + "' failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The template choice the readiness reports; "learned" (not from the backend) when it
    /// reports none.
    /// </summary>
    public static ActiveTemplateChoice TemplateChoiceOf(StandardReadiness? readiness)
    {
        // With no template reported, "learned" is returned with FromBackend false, so callers can
        // tell a default from a stated choice.
        var template = readiness?.ActiveTemplate;
        if (template is null)
        {
            return new ActiveTemplateChoice("learned", null, false);
        }

        return new ActiveTemplateChoice(template.Chosen, template.ArtifactId, true);
    }

    /// <summary>
    /// Download the standard's active company template into the transient templates folder.
    /// Null on a refusal or failure.
    /// </summary>
    public async Task<string?> DownloadActiveTemplateAsync(string standardId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, Base() + VellafenRoutes.DrawingStandardActiveTemplateContent(standardId));
        if (!await AuthorizeAsync(request).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Not signed in.");
        }

        // The body streams to disk, and the headers are read before it arrives.
        using var response = await SendAsync(request, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        try
        {
            var disposition = response.Content.Headers.ContentDisposition;
            // The RFC 5987 name wins over the plain one; the plain name's quotes are trimmed, and
            // with neither a fixed default is used.
            var fileName = disposition?.FileNameStar
                           ?? disposition?.FileName?.Trim('"')
                           ?? "company-template.drwdot";
            var folder = VellafenFolders.Current.Transient(TemplatesFolder);
            Directory.CreateDirectory(folder);
            // Only the last segment of the server's name is used, keeping the file inside the
            // templates folder; an existing file of that name is overwritten.
            var path = Path.Combine(folder, Path.GetFileName(fileName));
            using (var sink = File.Create(path))
            {
                await response.Content.CopyToAsync(sink, ct).ConfigureAwait(false);
            }
            return path;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, the lease's end included, is logged and returns null.
            Logger.Warn("[Standards] active template download failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>The standard's template choice, and whether the backend stated it.</summary>
    public sealed record ActiveTemplateChoice(string Choice, string? ArtifactId, bool FromBackend);
}
